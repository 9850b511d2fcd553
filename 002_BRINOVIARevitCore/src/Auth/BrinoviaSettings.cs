/*
 * Keeps settings as one in-memory JSON object, loaded from a file at construction, and exposes
 * typed accessors for base addresses, tokens, a device key and feature switches. One lock guards
 * both the object and Save, so reads, writes and file output from several threads don't
 * interleave. Setters save through SafeSave, which swallows write errors, so memory and disk can
 * drift apart until a later save succeeds. Base addresses resolve in order: environment variable,
 * then stored value, then the built-in default.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Auth
{
    /// <summary>
    /// Host-agnostic JSON settings store (revit.json in the logger's directory).
    /// </summary>
    public class BrinoviaSettings
    {
        public const string DefaultApiBase = "https://api.platform.example";
        public const string DefaultWebBase = "https://platform.example";
        public const string DefaultRefreshCookie = "mn_refresh_token";

        public string Path { get; }
        private readonly object _lock = new object();
        /// <summary>
        /// Replaced wholesale by Load; every read and write of it goes through _lock.
        /// </summary>
        private JsonObject _data = new JsonObject();

        public BrinoviaSettings(string path = null)
        {
            Path = path ?? DefaultPath();
            Load();
        }

        public static string DefaultPath() =>
            System.IO.Path.Combine(Logger.DefaultDir(), "revit.json");

        /// <summary>Reload from disk, replacing in-memory state.</summary>
        public void Load()
        {
            lock (_lock)
            {
                // Reset first, so a missing file, unparsable text or a non-object JSON value all
                // leave empty settings.
                _data = new JsonObject();
                try
                {
                    if (File.Exists(Path))
                    {
                        // Any value that isn't a JSON object fails the pattern match and is
                        // ignored.
                        if (J.Parse(File.ReadAllText(Path)) is JsonObject o) _data = o;
                    }
                }
                catch (Exception)
                {
                    _data = new JsonObject();
                }
            }
        }

        /// <summary>Write to disk (write temp then rename).</summary>
        public void Save()
        {
            lock (_lock)
            {
                string dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = Path + ".tmp";
                // Writes the whole object to a ".tmp" sibling file first, then replaces the real
                // file with it. Exceptions propagate here; only SafeSave swallows them.
                File.WriteAllText(tmp, J.Serialize(_data, true));
                if (File.Exists(Path)) File.Delete(Path);
                File.Move(tmp, Path);
            }
        }

        public string GetString(string key, string dflt = "")
        {
            lock (_lock)
            {
                // A missing key or a JSON null yields the default; any other node goes through
                // J.Str.
                return _data.TryGetPropertyValue(key, out var v) && v != null ? J.Str(v) : dflt;
            }
        }

        public bool GetBool(string key, bool dflt)
        {
            lock (_lock)
            {
                return _data.TryGetPropertyValue(key, out var v) && v != null ? J.Truthy(v) : dflt;
            }
        }

        public void Set(string key, JsonNode value, bool save = true)
        {
            // Only the in-memory update is locked; Save takes the same lock again when it writes.
            lock (_lock) { _data[key] = value; }
            if (save) SafeSave();
        }

        private void SafeSave()
        {
            try { Save(); } catch (Exception) { /* settings write is best-effort */ }
        }

        /// <summary>Resolved API base (env override &gt; settings &gt; default), no trailing slash.</summary>
        public string ApiBase => Base("BRINOVIA_API_BASE", "api_base", DefaultApiBase);
        public string WebBase => Base("BRINOVIA_WEB_BASE", "web_base", DefaultWebBase);

        private string Base(string env, string key, string dflt)
        {
            string v = Environment.GetEnvironmentVariable(env);
            if (string.IsNullOrWhiteSpace(v)) v = GetString(key, "");
            if (string.IsNullOrWhiteSpace(v)) v = dflt;
            // A stored " base/ " with no environment override comes back as "base", with spaces
            // and trailing slashes removed.
            return v.Trim().TrimEnd('/');
        }

        // ---- account ----
        public string Email => GetString("email", "");
        public string Access => GetString("access", "");
        public string Refresh => GetString("refresh", "");
        public string RefreshCookie
        {
            get
            {
                string name = GetString("refresh_cookie", "");
                return string.IsNullOrEmpty(name) ? DefaultRefreshCookie : name;
            }
        }
        /// <summary>
        /// Either token counts, so a session holding only a refresh token is signed in, and
        /// AuthedAsync will attempt the call and refresh on 401.
        /// </summary>
        public bool SignedIn => Access.Length > 0 || Refresh.Length > 0;

        public void SetTokens(string access, string refresh, string email = null, string cookieName = null)
        {
            lock (_lock)
            {
                _data["access"] = access ?? "";
                // An empty refresh token or cookie name keeps the stored value, so a reply
                // carrying only an access token doesn't erase the refresh token.
                if (!string.IsNullOrEmpty(refresh)) _data["refresh"] = refresh;
                if (email != null) _data["email"] = email;
                if (!string.IsNullOrEmpty(cookieName)) _data["refresh_cookie"] = cookieName;
            }
            SafeSave();
        }

        /// <summary>
        /// Blanks only the two tokens; email and refresh_cookie stay stored.
        /// </summary>
        public void ClearTokens()
        {
            lock (_lock)
            {
                _data["access"] = "";
                _data["refresh"] = "";
            }
            SafeSave();
        }

        // ---- device identity ----
        /// <summary>Persistent per-install UUID, created on first use.</summary>
        public string DeviceKey
        {
            get
            {
                string key = GetString("device_key", "");
                // Generated on first read and saved at once; if that save fails, the key lives
                // only in memory and a fresh one is made after the next reload.
                if (key.Length == 0)
                {
                    key = Guid.NewGuid().ToString();
                    Set("device_key", key);
                }
                return key;
            }
        }

        public bool ControlEnabled
        {
            get => GetBool("control_enabled", true);
            set => Set("control_enabled", value);
        }
        public bool AutoSync
        {
            get => GetBool("auto_sync", true);
            set => Set("auto_sync", value);
        }
        public bool IncludeDwg
        {
            get => GetBool("include_dwg", true);
            set => Set("include_dwg", value);
        }
        public bool IncludePdf
        {
            get => GetBool("include_pdf", true);
            set => Set("include_pdf", value);
        }
        public string RenderTier
        {
            // Any stored value other than "pro" reads as "standard", and the setter normalizes the
            // same way.
            get => GetString("render_tier", "standard") == "pro" ? "pro" : "standard";
            set => Set("render_tier", value == "pro" ? "pro" : "standard");
        }
    }
}
