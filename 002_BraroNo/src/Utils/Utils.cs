using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace BraroNo.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Starts an HTTP GET and returns its body as a stream with the length the server reported
        /// (-1 when it reported none). A status other than 2xx throws HttpRequestException.
        /// </summary>
        public static async Task<DownloadInfo> DownloadAsStream(string url)
        {
            var client = new HttpClient();
            var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            return new DownloadInfo(client, response, await response.Content.ReadAsStreamAsync());
        }

        public class DownloadInfo : IDisposable
        {
            private readonly HttpClient _client;
            private readonly HttpResponseMessage _response;

            public Stream Stream { get; }
            public long Length => _response.Content.Headers.ContentLength ?? -1;

            public DownloadInfo(HttpClient client, HttpResponseMessage response, Stream stream)
            {
                _client = client;
                _response = response;
                Stream = stream;
            }

            public void Dispose()
            {
                Stream.Dispose();
                _response.Dispose();
                _client.Dispose();
            }
        }
    }
}
