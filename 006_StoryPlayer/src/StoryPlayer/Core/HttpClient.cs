/*
 * Wraps System.Net.Http.HttpClient for one fixed URL, with a HEAD query for the media type and
 * content length and byte-range GETs for pieces of the resource. When the server answers a range
 * request without a Content-Range header, Request throws NotSupportRange carrying the response
 * stream, so the caller can fall back to the whole body.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace StoryPlayer.Core
{
    /// <summary>
    /// Carries the body stream of a response that ignored the Range header.
    /// </summary>
    public class NotSupportRange : Exception
    {
        public readonly Stream Stream;

        public NotSupportRange(Stream stream)
        {
            Stream = stream;
        }
    }
    public class HttpClient:IDisposable
    {
        private readonly HttpClientHandler _clientHandler;
        private readonly System.Net.Http.HttpClient _client;
        public bool IsEncrypt { get; private set; }
        public string ContentType { get; private set; }
        public long? Length { get; private set; }

        public HttpClient(string url)
        {
            _clientHandler = new HttpClientHandler();
            _client = new System.Net.Http.HttpClient(_clientHandler) {BaseAddress = new Uri(url)};            
        }

        public void Dispose()
        {
            _clientHandler.Dispose();
            _client.Dispose();
        }

        /// <summary>
        /// Uses HEAD, so no body is transferred; ContentLength is null when the server sends no
        /// length header.
        /// </summary>
        public async  Task<MetaData> GetMetaData(CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Head, ""))
            using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                var mediaType = response.Content.Headers.ContentType.MediaType;
                var contentLength = response.Content.Headers.ContentLength;
                return new MetaData() { ContentLength = contentLength, MediaType = mediaType };
            }
        }

        public Task<byte[]> Request(int from, int to)
        {
            return Request(from, to, CancellationToken.None);
        }

        /// <summary>
        /// Both ends of the range are inclusive, so from=0 and to=99 asks for 100 bytes. Non-2xx
        /// statuses such as 416 throw from EnsureSuccessStatusCode before the Content-Range check.
        /// </summary>
        public async Task<byte[]> Request(int from, int to, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, ""))
            {
                request.Headers.Range = new RangeHeaderValue(from, to);
                using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    if (response.Content.Headers.ContentRange == null)
                    {
                        var s = await response.Content.ReadAsStreamAsync();
                        throw new NotSupportRange(s);
                    }
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
        }
    }
}
