/*
 * Keeps an HTTP response as plain data: the status, the body bytes and a case-insensitive copy of
 * the headers. Helpers read the body as text or JSON, get the first value of a header, read
 * Set-Cookie pairs and build an error line. HttpError is the exception for failed calls. It
 * carries an optional status and body, and sorts 4xx statuses into permanent and retryable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Http
{
    /// <summary>
    /// An HTTP response reduced to plain data.
    /// </summary>
    public class HttpResult
    {
        public int Status { get; }
        public byte[] Body { get; }
        public IDictionary<string, List<string>> Headers { get; }

        /// <summary>
        /// The headers go into a new case-insensitive dictionary with fresh lists, so later changes
        /// to the caller's dictionary or lists do not show here.
        /// </summary>
        public HttpResult(int status, byte[] body, IDictionary<string, List<string>>? headers = null)
        {
            Status = status;
            // A null body becomes an empty array, so BodyText and Json never see null.
            Body = body ?? Array.Empty<byte>();
            Headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (headers != null)
                foreach (KeyValuePair<string, List<string>> kv in headers)
                    Headers[kv.Key] = new List<string>(kv.Value);
        }

        public static HttpResult Text(int status, string body, IDictionary<string, List<string>>? headers = null)
            => new HttpResult(status, Encoding.UTF8.GetBytes(body ?? ""), headers);

        /// <summary>
        /// True only for 200–299. For example, 204 gives true and 302 gives false.
        /// </summary>
        public bool Ok => Status >= 200 && Status < 300;
        public string BodyText => Encoding.UTF8.GetString(Body);
        /// <summary>
        /// This is parsed again on every read. ErrorMessage reads it once and keeps the node.
        /// </summary>
        public JsonNode? Json => J.Parse(BodyText);

        /// <summary>
        /// The lookup ignores case. It gives the first value only, and null when the header is
        /// missing or has an empty list.
        /// </summary>
        public string? Header(string name)
            => Headers.TryGetValue(name, out List<string>? v) && v.Count > 0 ? v[0] : null;

        /// <summary>
        /// Parses <c>Set-Cookie</c> headers into a name→value map, taking only the leading
        /// <c>name=value</c> segment of each.
        /// </summary>
        public IDictionary<string, string> Cookies()
        {
            // Each raw value is cut at the first ';' and split at the first '='. "sid=abc; Path=/"
            // gives sid→abc, and "a=b=c" gives a→"b=c". "=x" and "flag" are skipped. A later
            // cookie with the same name overwrites an earlier one.
            Dictionary<string, string> jar = new Dictionary<string, string>();
            if (!Headers.TryGetValue("Set-Cookie", out List<string>? set)) return jar;
            foreach (string raw in set)
            {
                string pair = (raw ?? "").Split(';')[0];
                int i = pair.IndexOf('=');
                if (i <= 0) continue;
                string name = pair.Substring(0, i).Trim();
                if (name.Length == 0) continue;
                jar[name] = pair.Substring(i + 1).Trim();
            }
            return jar;
        }

        /// <summary>
        /// Best human-readable error for a failed response body: prefers
        /// <c>detail</c>/<c>message</c>/<c>error</c> JSON text, else the truncated raw body.
        /// </summary>
        public string ErrorMessage()
        {
            string? msg = null;
            JsonNode? root = Json;
            // A body is searched for detail/message/error/errors only when it parses to a JSON
            // object. Bodies that are arrays, scalars or not JSON fall back to the raw text.
            if (root is JsonObject)
            {
                JsonNode? pick = J.Pick(root, "detail", "message", "error", "errors");
                if (pick != null)
                    msg = pick is JsonValue ? J.Str(pick) : J.Serialize(pick!);
            }
            // With no usable field, up to 300 characters of the raw body are used. The result
            // always starts with the status, as in "HTTP 404: ...".
            if (string.IsNullOrEmpty(msg))
                msg = Util.Text.Truncate(BodyText, 300);
            return "HTTP " + Status + ": " + msg;
        }
    }

    /// <summary>An API-level failure (non-2xx or transport), carrying status/body for branching.</summary>
    public class HttpError : Exception
    {
        /// <summary>
        /// Null when there was no response. Then IsPermanent is false, so such failures count as
        /// retryable. 404 is permanent, while 408, 429 and 500 are not.
        /// </summary>
        public int? Status { get; }
        public string? ResponseBody { get; }

        public HttpError(string message, int? status = null, string? body = null, Exception? inner = null)
            : base(message, inner)
        {
            Status = status;
            ResponseBody = body;
        }

        /// <summary>4xx other than 408/429: retrying the same request is pointless.</summary>
        public bool IsPermanent => Status != null && Status >= 400 && Status < 500
                                   && Status != 408 && Status != 429;
    }
}
