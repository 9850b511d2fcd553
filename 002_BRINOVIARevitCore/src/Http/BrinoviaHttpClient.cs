using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Http
{
    /// <summary>One file part of a multipart POST: from bytes, or read from a path when Bytes is null.</summary>
    public class MultipartFile
    {
        /// <summary>
        /// Name of the form field this file is sent under.
        /// </summary>
        public string Field = "file";
        public string FileName = "";
        public string ContentType = "application/octet-stream";
        public byte[] Bytes;
        public string Path;
    }

    /// <summary>
    /// Thin HttpClient wrapper that returns every answer as an HttpResult (status, body, all
    /// headers, Set-Cookie included) instead of throwing on a non-2xx status. Paths are joined to
    /// the base URL; an absolute URL is used as it is (so a base of "" takes absolute URLs).
    /// Cookies are not kept: callers send the Cookie header themselves.
    /// </summary>
    public class BrinoviaHttpClient : IDisposable
    {
        private readonly HttpClient _http;
        public string BaseUrl { get; }

        /// <summary>
        /// A handler passed in is used as given, so its own cookie and redirect settings apply;
        /// HttpClient disposes it along with this client.
        /// </summary>
        public BrinoviaHttpClient(string baseUrl, HttpMessageHandler handler, string userAgent = null)
        {
            BaseUrl = (baseUrl ?? "").TrimEnd('/');
            _http = new HttpClient(handler ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true })
            {
                // A request that runs past 300 seconds throws TaskCanceledException instead of
                // returning an HttpResult.
                Timeout = TimeSpan.FromSeconds(300),
            };
            if (!string.IsNullOrEmpty(userAgent)) _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        }

        public string Url(string path)
        {
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return path;
            return BaseUrl + (path.StartsWith("/") ? path : "/" + path);
        }

        public Task<HttpResult> SendAsync(string method, string path, IDictionary<string, string> headers,
            byte[] body, string contentType, CancellationToken ct = default)
        {
            HttpContent content = null;
            if (body != null)
            {
                content = new ByteArrayContent(body);
                // Parse throws FormatException when contentType is not a valid media type.
                if (!string.IsNullOrEmpty(contentType)) content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            }
            return SendAsync(new HttpMethod(method.ToUpperInvariant()), path, headers, content, ct);
        }

        public Task<HttpResult> PostJsonAsync(string path, JsonNode payload, IDictionary<string, string> headers, CancellationToken ct = default)
            => SendAsync("POST", path, headers, J.Utf8(payload), "application/json", ct);

        public Task<HttpResult> PostMultipartAsync(string path, IList<KeyValuePair<string, string>> fields,
            IList<MultipartFile> files, IDictionary<string, string> headers, CancellationToken ct = default)
        {
            var form = new MultipartFormDataContent("----brinovia" + Guid.NewGuid().ToString("N"));
            foreach (var kv in fields ?? new List<KeyValuePair<string, string>>())
                form.Add(new StringContent(kv.Value ?? "", Encoding.UTF8), Quote(kv.Key));
            foreach (var f in files ?? new List<MultipartFile>())
            {
                // Bytes take precedence over Path. With both null, ReadAllBytes throws
                // ArgumentNullException.
                var part = new ByteArrayContent(f.Bytes ?? File.ReadAllBytes(f.Path));
                part.Headers.ContentType = MediaTypeHeaderValue.Parse(f.ContentType ?? "application/octet-stream");
                // Without a FileName, the name of Path is used, or "file" when Path is null too.
                form.Add(part, Quote(f.Field), Quote(string.IsNullOrEmpty(f.FileName) ? System.IO.Path.GetFileName(f.Path ?? "file") : f.FileName));
            }
            return SendAsync(HttpMethod.Post, path, headers, form, ct);
        }

        /// <summary>
        /// Inner quotes are removed rather than escaped: a"b becomes "ab".
        /// </summary>
        private static string Quote(string s) => "\"" + (s ?? "").Replace("\"", "") + "\"";

        private async Task<HttpResult> SendAsync(HttpMethod method, string path, IDictionary<string, string> headers,
            HttpContent content, CancellationToken ct)
        {
            // Disposing the request also disposes its content, so content passed here must not be
            // reused.
            using (var req = new HttpRequestMessage(method, Url(path)) { Content = content })
            {
                if (headers != null)
                    foreach (var kv in headers) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                using (var res = await _http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    var body = res.Content == null ? new byte[0] : await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var all = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    // Response and content headers go into one case-insensitive map. A name that
                    // occurs more than once keeps all its values in order.
                    foreach (var h in res.Headers.Concat(res.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                    {
                        if (!all.TryGetValue(h.Key, out var list)) all[h.Key] = list = new List<string>();
                        list.AddRange(h.Value);
                    }
                    return new HttpResult((int)res.StatusCode, body, all);
                }
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
