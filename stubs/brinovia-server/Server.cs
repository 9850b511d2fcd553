// Stand-in for the BRINOVIA platform server: the sign-in service, device heartbeat and commands,
// projects, sync uploads and renders, kept in memory with files under one folder. Codes are printed
// on its console instead of being mailed; the renderer is not rebuilt (a render's result is the
// image it was sent). Not the real platform.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace BrinoviaServerStub
{
    public class Server
    {
        public const string Help = "Type: project <title> | <command kind> <json params> | fail renders | help | quit";
        public const string RefreshCookie = "mn_refresh_token";

        class Device { public string Uuid, Key, ModelName = "", LastError = ""; public bool Busy; }
        class Project { public string Uuid, Title; }
        class QueuedCommand { public string Uuid, Kind, ProjectUuid; public JsonObject Params; public DateTime Created; public bool Claimed; }
        class Render { public string Uuid, ImagePath, Error = "", Status = "queued"; public int Polls; }

        readonly object _lock = new object();
        readonly HttpListener _listener = new HttpListener();
        readonly TextWriter _out;
        readonly Random _random = new Random();
        readonly Dictionary<string, string> _codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, (string Email, DateTime Expires)> _access = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<string, string> _refresh = new Dictionary<string, string>();
        readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        readonly List<Project> _projects = new List<Project>();
        readonly List<QueuedCommand> _queue = new List<QueuedCommand>();
        readonly Dictionary<string, Render> _renders = new Dictionary<string, Render>();
        bool _failRenders;
        string _currentProject = "";

        public string Dir { get; }
        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        public int AccessTtlSeconds { get; set; } = 600;
        /// <summary>Polls a render request answers "processing" before it completes.</summary>
        public int PollsToComplete { get; set; } = 2;

        public Server(string dir, int port, TextWriter output)
        {
            Dir = dir;
            Port = port;
            _out = output ?? TextWriter.Null;
            Directory.CreateDirectory(dir);
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { try { _listener.Stop(); _listener.Close(); } catch (Exception) { } }

        void Print(string line) { lock (_out) { _out.WriteLine(line); _out.Flush(); } }

        // ------------------------------------------------------------------ console

        /// <summary>One console line.</summary>
        public void Command(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return;
            if (line == "help") { Print(Help); return; }
            if (line == "fail renders") { _failRenders = !_failRenders; Print("Renders now " + (_failRenders ? "fail" : "complete")); return; }
            var sp = line.IndexOf(' ');
            var head = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (head == "project")
            {
                if (rest.Length == 0) { Print("project needs a title"); return; }
                var p = new Project { Uuid = Guid.NewGuid().ToString(), Title = rest };
                lock (_lock) { _projects.Add(p); _currentProject = p.Uuid; }
                Print("Project \"" + p.Title + "\" " + p.Uuid + " (current)");
                return;
            }
            JsonObject prm;
            try { prm = rest.Length == 0 ? new JsonObject() : (JsonObject)JsonNode.Parse(rest); }
            catch (Exception) { Print("Params must be a JSON object: " + rest); return; }
            var c = new QueuedCommand { Uuid = Guid.NewGuid().ToString(), Kind = head, Params = prm, ProjectUuid = _currentProject, Created = DateTime.UtcNow };
            lock (_lock) _queue.Add(c);
            Print("Queued " + c.Kind + " " + c.Uuid);
        }

        // ------------------------------------------------------------------ HTTP

        void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            JsonNode answer;
            byte[] raw = null;
            string rawType = null;
            try
            {
                var req = ctx.Request;
                var path = req.Url.AbsolutePath.TrimEnd('/');
                var body = ReadAll(req.InputStream);
                var seg = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (req.HttpMethod == "GET" && seg.Length >= 2 && seg[0] == "files")
                {
                    var file = Path.Combine(Dir, string.Join(Path.DirectorySeparatorChar.ToString(), seg.Skip(1).Select(Uri.UnescapeDataString)));
                    if (seg.Any(s => s == "..") || !File.Exists(file)) throw new Fail(404, "No such file");
                    raw = File.ReadAllBytes(file);
                    rawType = file.EndsWith(".png") ? "image/png" : "application/octet-stream";
                    answer = null;
                }
                else if (req.HttpMethod == "GET" && seg.Length == 2 && seg[0] == "projects" || path == "/studio")
                {
                    var p = seg.Length == 2 ? Find(seg[1]) : null;
                    raw = Encoding.UTF8.GetBytes("<html><body><h1>BRINOVIA stand-in</h1><p>" + WebUtility.HtmlEncode(p?.Title ?? req.Url.Query) + "</p></body></html>");
                    rawType = "text/html";
                    answer = null;
                }
                else answer = Route(req, path, seg, body, ctx.Response);
            }
            catch (Fail f) { status = f.Status; answer = new JsonObject { ["detail"] = f.Message }; }
            catch (Exception e) { status = 500; answer = new JsonObject { ["detail"] = e.GetType().Name + ": " + e.Message }; }
            try
            {
                var bytes = raw ?? Encoding.UTF8.GetBytes(answer == null ? "{}" : answer.ToJsonString());
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = rawType ?? "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        class Fail : Exception { public int Status; public Fail(int s, string m) : base(m) { Status = s; } }

        static byte[] ReadAll(Stream s) { var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }

        Project Find(string uuid) { lock (_lock) return _projects.FirstOrDefault(p => p.Uuid == uuid); }

        JsonNode Route(HttpListenerRequest req, string path, string[] seg, byte[] body, HttpListenerResponse res)
        {
            var m = req.HttpMethod;
            if (m == "POST" && path == "/auth/generate-otp") return GenerateOtp(Json(body));
            if (m == "POST" && path == "/auth/verify-otp") return VerifyOtp(Json(body), res);
            if (m == "POST" && path == "/auth/token/refresh") return RefreshToken(Json(body), req);
            if (m == "POST" && path == "/auth/logout")
            {
                var token = CookieValue(req);
                lock (_lock) if (token != null) _refresh.Remove(token);
                return new JsonObject { ["ok"] = true };
            }

            var email = Authed(req);
            if (m == "GET" && path == "/projects")
            {
                lock (_lock)
                    return new JsonObject { ["projects"] = new JsonArray(_projects.Select(p => (JsonNode)new JsonObject
                    {
                        ["uuid"] = p.Uuid, ["title"] = p.Title, ["team"] = new JsonObject { ["uuid"] = "team-1", ["name"] = "Stand-in team" },
                    }).ToArray()) };
            }
            if (m == "POST" && path == "/devices/heartbeat") return Heartbeat(Json(body) as JsonObject ?? new JsonObject());
            if (m == "POST" && seg.Length == 4 && seg[0] == "devices" && seg[1] == "commands" && seg[3] == "result")
                return CommandResult(seg[2], Multipart.Parse(req.ContentType, body));
            if (m == "POST" && seg.Length == 3 && seg[0] == "projects" && seg[2] == "syncs")
                return Sync(seg[1], Multipart.Parse(req.ContentType, body));
            if (m == "POST" && path == "/api/photorealize/prompt") return Prompt(Multipart.Parse(req.ContentType, body));
            if (m == "POST" && path == "/renders/image-to-image") return ImageToImage(Multipart.Parse(req.ContentType, body));
            if (seg.Length >= 3 && seg[0] == "renders" && seg[1] == "requests") return RenderRequest(m, seg);
            throw new Fail(404, "Not found: " + m + " " + path);
        }

        static JsonNode Json(byte[] body)
        {
            try { return JsonNode.Parse(Encoding.UTF8.GetString(body)); } catch (Exception) { return null; }
        }

        static string Str(JsonNode n, string key) => n is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out string s) ? s : "";

        static string Token()
        {
            var b = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        // ------------------------------------------------------------------ auth

        JsonNode GenerateOtp(JsonNode body)
        {
            var email = Str(body, "email").Trim();
            if (!email.Contains("@")) throw new Fail(400, "Enter a valid email address");
            string code;
            lock (_lock) { code = _random.Next(0, 1000000).ToString("D6"); _codes[email] = code; }
            Print("Sign-in code for " + email + ": " + code);
            return new JsonObject { ["message"] = "Code sent to " + email + " (see the server console)." };
        }

        JsonNode VerifyOtp(JsonNode body, HttpListenerResponse res)
        {
            var email = Str(body, "email").Trim();
            var otp = Str(body, "otp").Trim();
            lock (_lock)
            {
                if (!_codes.TryGetValue(email, out var code) || code != otp) throw new Fail(400, "Invalid or expired code");
                _codes.Remove(email);
            }
            var refresh = Token();
            lock (_lock) _refresh[refresh] = email;
            res.AppendHeader("Set-Cookie", RefreshCookie + "=" + refresh + "; Path=/; HttpOnly");
            Print("Signed in: " + email);
            return new JsonObject { ["access"] = NewAccess(email), ["refresh"] = refresh };
        }

        string NewAccess(string email)
        {
            var access = Token();
            lock (_lock) _access[access] = (email, DateTime.UtcNow.AddSeconds(AccessTtlSeconds));
            return access;
        }

        static string CookieValue(HttpListenerRequest req)
        {
            foreach (var part in (req.Headers["Cookie"] ?? "").Split(';'))
            {
                var kv = part.Trim().Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == RefreshCookie) return kv[1];
            }
            return null;
        }

        JsonNode RefreshToken(JsonNode body, HttpListenerRequest req)
        {
            var token = CookieValue(req) ?? Str(body, "refresh");
            string email;
            lock (_lock)
                if (token == null || !_refresh.TryGetValue(token, out email)) throw new Fail(401, "Refresh token is invalid or expired");
            return new JsonObject { ["access"] = NewAccess(email) };
        }

        string Authed(HttpListenerRequest req)
        {
            var h = req.Headers["Authorization"] ?? "";
            var token = h.StartsWith("Bearer ") ? h.Substring(7).Trim() : "";
            lock (_lock)
            {
                if (!_access.TryGetValue(token, out var a) || a.Expires < DateTime.UtcNow)
                    throw new Fail(401, "Authentication credentials were not provided or have expired");
                return a.Email;
            }
        }

        /// <summary>Ends every access token at once, as if they had all timed out.</summary>
        public void ExpireAccessTokens() { lock (_lock) _access.Clear(); }

        /// <summary>Ends every refresh token, as after a logout everywhere.</summary>
        public void RevokeRefreshTokens() { lock (_lock) _refresh.Clear(); }

        // ------------------------------------------------------------------ devices

        JsonNode Heartbeat(JsonObject b)
        {
            var key = Str(b, "device_key");
            if (key.Length == 0) throw new Fail(400, "device_key is required");
            QueuedCommand claimed;
            Device d;
            lock (_lock)
            {
                if (!_devices.TryGetValue(key, out d)) _devices[key] = d = new Device { Key = key, Uuid = Guid.NewGuid().ToString() };
                var model = Str(b, "model_name");
                if (model != d.ModelName) Print("Device " + d.Uuid.Substring(0, 8) + " model: " + (model.Length == 0 ? "(none)" : model) + " project: " + (Str(b, "project_uuid") is var pu && pu.Length > 0 ? pu : "(none)"));
                d.ModelName = model;
                d.Busy = b["busy"] is JsonValue bv && bv.TryGetValue(out bool busy) && busy;
                d.LastError = Str(b, "last_error");
                claimed = _queue.Where(c => !c.Claimed).OrderBy(c => c.Created).FirstOrDefault();
                if (claimed != null) claimed.Claimed = true;
            }
            var o = new JsonObject { ["device_uuid"] = d.Uuid, ["online_window_seconds"] = 20, ["project_uuid"] = Str(b, "project_uuid") };
            if (claimed != null)
            {
                Print("Handing " + claimed.Kind + " " + claimed.Uuid + " to device " + d.Uuid.Substring(0, 8));
                o["command"] = new JsonObject
                {
                    ["uuid"] = claimed.Uuid, ["kind"] = claimed.Kind, ["params"] = JsonNode.Parse(claimed.Params.ToJsonString()),
                    ["created_at"] = claimed.Created.ToString("o"), ["requested_by_name"] = "console", ["host"] = "revit",
                    ["project_uuid"] = claimed.ProjectUuid,
                };
            }
            return o;
        }

        JsonNode CommandResult(string uuid, Multipart form)
        {
            var result = JsonNode.Parse(form.Field("result") ?? "{}") as JsonObject ?? new JsonObject();
            var sb = new StringBuilder("Result of " + uuid + ": " + (form.Field("ok") == "true" ? "ok" : "FAILED"));
            sb.Append("\n  summary: " + Str(result, "summary"));
            if (!string.IsNullOrEmpty(form.Field("error"))) sb.Append("\n  error: " + form.Field("error"));
            if (result["warnings"] is JsonArray w && w.Count > 0) sb.Append("\n  warnings: " + string.Join(" | ", w.Select(x => x?.ToString())));
            if (result["candidates"] is JsonArray c && c.Count > 0) sb.Append("\n  candidates: " + c.ToJsonString());
            if (result["details"] is JsonObject det && det.Count > 0) sb.Append("\n  details: " + det.ToJsonString());
            var shot = form.File("screenshot");
            if (shot != null)
            {
                var p = Path.Combine(Dir, "screenshots", uuid + ".png");
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, shot.Bytes);
                sb.Append("\n  screenshot: " + p);
            }
            Print(sb.ToString());
            return new JsonObject { ["ok"] = true };
        }

        // ------------------------------------------------------------------ sync

        JsonNode Sync(string projectUuid, Multipart form)
        {
            if (Find(projectUuid) == null) throw new Fail(404, "No such project");
            var sync = Guid.NewGuid().ToString();
            var dir = Path.Combine(Dir, "projects", projectUuid, "syncs", sync);
            Directory.CreateDirectory(dir);
            long bytes = 0;
            foreach (var f in form.Files)
            {
                File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(f.FileName)), f.Bytes);
                bytes += f.Bytes.Length;
            }
            // scene_name[file] and document_name[file] are kept beside the sync's folder as <sync>.json.
            var names = new JsonObject();
            foreach (var f in form.Files)
                names[f.FileName] = new JsonObject { ["scene_name"] = form.Field("scene_name[" + f.FileName + "]"), ["document_name"] = form.Field("document_name[" + f.FileName + "]") };
            File.WriteAllText(dir + ".json", names.ToJsonString());
            string Names(string key) => string.Join(", ", names.Select(kv => (string)kv.Value[key]).Where(n => n != null).Distinct());
            Print("Sync " + sync + " of " + form.Field("model_name") + " (" + form.Field("trigger") + "): " + form.Files.Count + " file(s), " + bytes + " bytes in " + dir
                  + "\n  scenes: " + Names("scene_name") + "; documents: " + Names("document_name"));
            return new JsonObject { ["sync_uuid"] = sync, ["files"] = form.Files.Count, ["bytes"] = bytes };
        }

        // ------------------------------------------------------------------ renders

        JsonNode Prompt(Multipart form)
        {
            var img = form.File("image") ?? throw new Fail(400, "image is required");
            using (var bmp = new Bitmap(new MemoryStream(img.Bytes)))
            {
                long r = 0, g = 0, b = 0, n = 0;
                int step = Math.Max(1, Math.Min(bmp.Width, bmp.Height) / 32);
                for (int y = 0; y < bmp.Height; y += step)
                    for (int x = 0; x < bmp.Width; x += step) { var c = bmp.GetPixel(x, y); r += c.R; g += c.G; b += c.B; n++; }
                var avg = "#" + ((int)(r / n)).ToString("x2") + ((int)(g / n)).ToString("x2") + ((int)(b / n)).ToString("x2");
                var light = (r + g + b) / (3.0 * n) > 128 ? "bright" : "dim";
                return new JsonObject { ["prompt"] = "Photoreal architectural render of a " + bmp.Width + "x" + bmp.Height + " " +
                    (bmp.Width >= bmp.Height ? "landscape" : "portrait") + " view, " + light + " scene, dominant colour " + avg + ", natural daylight." };
            }
        }

        JsonNode ImageToImage(Multipart form)
        {
            var img = form.File("image") ?? throw new Fail(400, "image is required");
            if (string.IsNullOrWhiteSpace(form.Field("prompt"))) throw new Fail(400, "prompt is required");
            var r = new Render { Uuid = Guid.NewGuid().ToString() };
            r.ImagePath = Path.Combine(Dir, "renders", r.Uuid + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(r.ImagePath));
            File.WriteAllBytes(r.ImagePath, img.Bytes);
            try { using (new Bitmap(r.ImagePath)) { } }
            catch (Exception) { r.Status = "failed"; r.Error = "The image sent for rendering could not be read."; }
            if (_failRenders) { r.Status = "failed"; r.Error = "The render failed on the server (stand-in told to fail renders)."; }
            lock (_lock) _renders[r.Uuid] = r;
            Print("Render " + r.Uuid + " (" + form.Field("tier") + ", project " + (form.Field("project_uuid") ?? "none") + "): " + r.Status);
            return new JsonObject { ["uuid"] = r.Uuid, ["status"] = r.Status };
        }

        JsonNode RenderRequest(string method, string[] seg)
        {
            Render r;
            lock (_lock) if (!_renders.TryGetValue(seg[2], out r)) throw new Fail(404, "No such render request");
            if (method == "POST" && seg.Length == 4 && seg[3] == "cancel")
            {
                lock (_lock) if (r.Status != "completed") r.Status = "cancelled";
                Print("Render " + r.Uuid + " cancelled");
            }
            else lock (_lock) if (r.Status == "queued" || r.Status == "processing") r.Status = ++r.Polls >= PollsToComplete ? "completed" : "processing";
            var o = new JsonObject { ["uuid"] = r.Uuid, ["status"] = r.Status, ["error"] = r.Error };
            if (r.Status == "completed") { o["url"] = BaseUrl + "/files/renders/" + r.Uuid + ".png"; o["asset_uuid"] = r.Uuid; }
            return o;
        }
    }

    /// <summary>A multipart/form-data body split into fields and files.</summary>
    public class Multipart
    {
        public class Part { public string Name, FileName, ContentType; public byte[] Bytes; }
        public readonly List<Part> Parts = new List<Part>();
        public List<Part> Files => Parts.Where(p => p.FileName != null).ToList();
        public string Field(string name) { var p = Parts.FirstOrDefault(x => x.Name == name && x.FileName == null); return p == null ? null : Encoding.UTF8.GetString(p.Bytes); }
        public Part File(string name) => Parts.FirstOrDefault(x => x.Name == name && x.FileName != null);

        public static Multipart Parse(string contentType, byte[] body)
        {
            var m = new Multipart();
            var bi = (contentType ?? "").IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (bi < 0) return m;
            var boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(bi + 9).Trim().Trim('"'));
            int pos = IndexOf(body, boundary, 0);
            while (pos >= 0)
            {
                int start = pos + boundary.Length;
                if (start + 2 <= body.Length && body[start] == '-' && body[start + 1] == '-') break;
                start += 2; // CRLF
                int next = IndexOf(body, boundary, start);
                if (next < 0) break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var part = new Part();
                foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase)) part.ContentType = line.Substring(13).Trim();
                    if (!line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var a in line.Split(';').Select(x => x.Trim()))
                    {
                        if (a.StartsWith("name=")) part.Name = a.Substring(5).Trim('"');
                        if (a.StartsWith("filename=")) part.FileName = a.Substring(9).Trim('"');
                    }
                }
                int dataStart = headerEnd + 4, dataEnd = next - 2;
                part.Bytes = new byte[Math.Max(0, dataEnd - dataStart)];
                Buffer.BlockCopy(body, dataStart, part.Bytes, 0, part.Bytes.Length);
                m.Parts.Add(part);
                pos = next;
            }
            return m;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
