/*
 * Wraps the LeanCloud REST API. MakeRequest builds a signed request, GoRequest sends it and parses
 * the JSON object reply, and each public verb method chains the two. GET and DELETE carry their
 * parameters in an absolute query string, while POST and PUT send them as a JSON body on a path
 * relative to BaseUrl. Each client signs every request with the app id and key it was built with.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XLabs.Cryptography;

namespace LeanCloudFeedBack {
    public class LeanCloudHttpClient {
        /// <summary>
        /// The trailing slash matters: a relative path such as "feedback" resolves under it to
        /// .../1.1/feedback, whereas without the slash the 1.1 segment would be replaced.
        /// </summary>
        public static Uri BaseUrl = new Uri("https://api.leancloud.cn/1.1/");
        private readonly string _applicationId;
        private readonly string _clientKey;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public LeanCloudHttpClient(string appId, string clientKey) {
            _applicationId = appId;
            _clientKey = clientKey;
        }

        /// <summary>
        /// Returns a request that the caller must send and dispose. For GET and DELETE the
        /// dictionary must be non-null, since FormUrlEncodedContent reads it.
        /// </summary>
        protected async Task<HttpRequestMessage> MakeRequest(HttpMethod method,
            string path, Dictionary<string, string> dictionary) {
            var req = new HttpRequestMessage(method, path);
            // Set X-LC-Id header.
            req.Headers.Add("X-LC-Id", _applicationId);
            // Set millisecond since 1970. For security reasons.
            var strTimeStamp =
                $"{(DateTime.UtcNow - Epoch).TotalMilliseconds:F0}";
            // Set sign.
            var strMd5Value =
                MD5.GetMd5String(
                    $"{strTimeStamp}{_clientKey}");
            // The signature is the MD5 of the timestamp followed by the client key, then a comma
            // and the same timestamp. With a timestamp of 1500 the header is "<md5 of
            // 1500+key>,1500". The F0 format above rounds the milliseconds to a whole number.
            var strSignature = $"{strMd5Value},{strTimeStamp}";
            req.Headers.Add("X-LC-Sign", strSignature);

            req.Headers.Accept.TryParseAdd("application/json");

            if (method == HttpMethod.Delete || method == HttpMethod.Get) {
                // Form url encoded content.
                var uBuilder = new UriBuilder(new Uri(BaseUrl, path));
                var contentFormEncoded = new FormUrlEncodedContent(dictionary);
                uBuilder.Query = await contentFormEncoded.ReadAsStringAsync();
                // The absolute URI means GET and DELETE do not depend on the HttpClient base
                // address. An empty dictionary yields an empty query.
                req.RequestUri = uBuilder.Uri;
            } else {
                // Use json to parse content.
                var content = new StringContent(JsonConvert.SerializeObject(dictionary), Encoding.UTF8, "application/json"); //this is the content send to server 
                req.Content = content;
            }
            return req;
        }

        protected async Task<JObject> GoRequest(HttpRequestMessage request) {
            // A new HttpClient is created for each call, and its BaseAddress resolves the relative
            // path that POST and PUT requests keep.
            using (var httpClient = new HttpClient() { BaseAddress = BaseUrl }) {
                using (var response = await httpClient.SendAsync(request)) {
                    // A non-2xx status throws HttpRequestException before the body is read. The
                    // body must be a JSON object, or JObject.Parse throws.
                    response.EnsureSuccessStatusCode();
                    var jsString = await response.Content.ReadAsStringAsync();
                    return JObject.Parse(jsString);
                }
            }
        }

        /// <summary>
        /// Wraps conditions as a single where parameter: {"contact":"a"} becomes
        /// where={"contact":"a"}, which MakeRequest then URL-encodes. Null or empty input yields no
        /// parameters, so the GET carries no query.
        /// </summary>
        private Dictionary<string, string> MakeWhereDictionary(Dictionary<string, string> conditions) {
            var dict = new Dictionary<string, string>();
            if (conditions?.Count > 0) {
                var whereString = JsonConvert.SerializeObject(conditions);
                dict.Add("where", whereString);
            }

            return dict;
        }

        /// <summary>
        /// Only GET passes its parameters through the where wrapping; the other verbs send them
        /// unchanged.
        /// </summary>
        public async Task<JObject> GetObject(string path, Dictionary<string, string> param) {
            using (var req = await MakeRequest(HttpMethod.Get, path, MakeWhereDictionary(param))) {
                return await GoRequest(req);
            }
        }

        public async Task<JObject> PostObject(string path, Dictionary<string, string> param) {
            using (var req = await MakeRequest(HttpMethod.Post, path, param)) {
                return await GoRequest(req);
            }
        }

        public async Task<JObject> PutObject(string path, Dictionary<string, string> param) {
            using (var req = await MakeRequest(HttpMethod.Put, path, param)) {
                return await GoRequest(req);
            }
        }

        public async Task<JObject> DeleteObject(string path, Dictionary<string, string> param) {
            using (var req = await MakeRequest(HttpMethod.Delete, path, param)) {
                return await GoRequest(req);
            }
        }
    }
}
