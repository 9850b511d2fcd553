using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Auth;
using BRINOVIA.Revit.Core.Http;
using BRINOVIA.Revit.Core.Sync;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Api
{
    /// <summary>
    /// The BRINOVIA platform calls, each an authed request through AuthSession.AuthedAsync that
    /// throws HttpError on a non-2xx answer, with its JSON mapped onto the types in DevicesApi.cs.
    /// </summary>
    public static class BrinoviaApi
    {
        public const int ResultAttempts = 3;

        /// <summary>Waits the given number of seconds.</summary>
        public static readonly Func<int, Task> DefaultSleeper = s => Task.Delay(TimeSpan.FromSeconds(s));

        static async Task<JsonNode> CallAsync(AuthSession session, string method, string path, JsonNode json = null,
            IList<KeyValuePair<string, string>> fields = null, IList<MultipartFile> files = null, CancellationToken ct = default)
        {
            var res = await session.AuthedAsync(method, path, json, fields, files, ct).ConfigureAwait(false);
            // Any non-2xx answer throws here with its status and body, so callers only get JSON
            // from a success.
            if (!res.Ok) throw new HttpError(method + " " + path + " failed (" + res.ErrorMessage() + ")", res.Status, res.BodyText);
            return res.Json;
        }

        public static async Task<HeartbeatResponse> HeartbeatAsync(AuthSession session, JsonObject payload, CancellationToken ct = default)
        {
            var j = await CallAsync(session, "POST", "/devices/heartbeat", payload, ct: ct).ConfigureAwait(false);
            var hb = new HeartbeatResponse
            {
                DeviceUuid = J.Str(J.Pick(j, "device_uuid")),
                ProjectUuid = J.Str(J.Pick(j, "project_uuid")),
            };
            // Set only when the value is an integer; otherwise the default stays.
            if (J.IsInteger(J.Pick(j, "online_window_seconds"), out long w)) hb.OnlineWindowSeconds = (int)w;
            if (J.Pick(j, "command") is JsonObject c)
            {
                hb.Command = new ClaimedCommand
                {
                    Uuid = J.Str(c["uuid"]),
                    Kind = J.Str(c["kind"]),
                    Params = c["params"] is JsonObject p ? (JsonObject)J.Parse(p.ToJsonString()) : new JsonObject(),
                    CreatedAt = J.Str(c["created_at"]),
                    RequestedByName = J.Str(c["requested_by_name"]),
                    Host = J.Str(c["host"]),
                    ProjectUuid = J.Str(c["project_uuid"]),
                };
            }
            return hb;
        }

        /// <summary>Posts a command's result with its screenshot; retries through the sleeper unless the failure is permanent.</summary>
        public static async Task PostCommandResultAsync(AuthSession session, string commandUuid, bool ok, JsonObject result,
            string error, string screenshotPath, Func<int, Task> sleeper, CancellationToken ct = default)
        {
            // Built once and sent again unchanged on every retry.
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("ok", ok ? "true" : "false"),
                new KeyValuePair<string, string>("result", J.Serialize(result)),
            };
            if (!string.IsNullOrEmpty(error)) fields.Add(new KeyValuePair<string, string>("error", error));
            var files = new List<MultipartFile>();
            if (!string.IsNullOrEmpty(screenshotPath) && File.Exists(screenshotPath))
                files.Add(new MultipartFile { Field = "screenshot", FileName = "screenshot.png", ContentType = "image/png", Bytes = File.ReadAllBytes(screenshotPath) });
            // Up to three attempts. Failure 1 waits 2 s, failure 2 waits 4 s, and a third failure
            // is thrown. Permanent HttpErrors and any other exception are thrown at once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await CallAsync(session, "POST", "/devices/commands/" + Uri.EscapeDataString(commandUuid) + "/result",
                        fields: fields, files: files, ct: ct).ConfigureAwait(false);
                    return;
                }
                catch (HttpError e) when (!e.IsPermanent && attempt < ResultAttempts) { }
                catch (System.Net.Http.HttpRequestException) when (attempt < ResultAttempts) { }
                // A null sleeper falls back to the real delay.
                await (sleeper ?? DefaultSleeper)(attempt * 2).ConfigureAwait(false);
            }
        }

        public static async Task<List<ProjectInfo>> ProjectsAsync(AuthSession session, CancellationToken ct = default)
        {
            var j = await CallAsync(session, "GET", "/projects", ct: ct).ConfigureAwait(false);
            // A bare array is used as it is. Otherwise the list is picked from the object's
            // projects or results field, and no list gives an empty result.
            var arr = (j as JsonArray) ?? (J.Pick(j, "projects", "results") as JsonArray) ?? new JsonArray();
            // Entries that are not objects are skipped.
            return arr.OfType<JsonObject>().Select(p => new ProjectInfo
            {
                Uuid = J.Str(p["uuid"]),
                Title = J.Str(J.Pick(p, "title", "name")),
                TeamUuid = J.Str(J.Pick(p["team"], "uuid")),
                TeamName = J.Str(J.Pick(p["team"], "name")),
            }).ToList();
        }

        /// <summary>A plain GET of <paramref name="url"/> into <paramref name="path"/>.</summary>
        public static async Task DownloadAsync(BrinoviaHttpClient http, string url, string path, CancellationToken ct = default)
        {
            // Sent through the given client, not through AuthSession.
            var res = await http.SendAsync("GET", url, null, null, null, ct).ConfigureAwait(false);
            if (!res.Ok) throw new HttpError("Download failed (" + res.ErrorMessage() + ")", res.Status, res.BodyText);
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no folder to create.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole body is held in memory, and an existing file is overwritten.
            File.WriteAllBytes(path, res.Body);
        }

        /// <summary>The web app writes a photoreal render prompt from the view image.</summary>
        public static async Task<string> PhotorealizePromptAsync(AuthSession session, byte[] image, string contentType,
            string webBase, CancellationToken ct = default)
        {
            var files = new List<MultipartFile> { new MultipartFile { Field = "image", FileName = "view.jpg", ContentType = contentType, Bytes = image } };
            // The prompt endpoint lives on the web app, so webBase is prefixed. A trailing slash
            // there is dropped so the join has one slash.
            var j = await CallAsync(session, "POST", (webBase ?? "").TrimEnd('/') + "/api/photorealize/prompt",
                fields: new List<KeyValuePair<string, string>>(), files: files, ct: ct).ConfigureAwait(false);
            var prompt = J.Str(J.Pick(j, "prompt")).Trim();
            // A 2xx answer with an empty or blank prompt still counts as a failure.
            if (prompt.Length == 0) throw new HttpError("BRINOVIA returned no render prompt", 200, j?.ToJsonString());
            return prompt;
        }

        public static async Task<RenderSubmission> ImageToImageAsync(AuthSession session, string imagePath, string prompt, string tier,
            string projectUuid, JsonObject meta, string fileName, CancellationToken ct = default)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("prompt", prompt ?? ""),
                new KeyValuePair<string, string>("tier", tier ?? "standard"),
                new KeyValuePair<string, string>("meta", J.Serialize(meta ?? new JsonObject())),
            };
            // Without a project, the field is left out.
            if (!string.IsNullOrEmpty(projectUuid)) fields.Add(new KeyValuePair<string, string>("project_uuid", projectUuid));
            // Sent from its path, not from bytes in memory.
            var files = new List<MultipartFile> { new MultipartFile { Field = "image", FileName = fileName ?? "image.png", ContentType = "image/png", Path = imagePath } };
            var j = await CallAsync(session, "POST", "/renders/image-to-image", fields: fields, files: files, ct: ct).ConfigureAwait(false);
            // The id may come back as uuid or request_uuid.
            var sub = new RenderSubmission { Uuid = J.Str(J.Pick(j, "uuid", "request_uuid")), Status = J.Str(J.Pick(j, "status")) };
            // Without an id the render cannot be followed, so this is an error even on success.
            if (sub.Uuid.Length == 0) throw new HttpError("BRINOVIA accepted the render but returned no request id", 200, j?.ToJsonString());
            return sub;
        }

        public static async Task<GenerationStatus> GenerationRequestAsync(AuthSession session, string uuid, CancellationToken ct = default)
        {
            // Escaped so the uuid stays one path segment.
            var j = await CallAsync(session, "GET", "/renders/requests/" + Uri.EscapeDataString(uuid), ct: ct).ConfigureAwait(false);
            return new GenerationStatus
            {
                Status = J.Str(J.Pick(j, "status")),
                Url = J.Str(J.Pick(j, "url")),
                AssetUuid = J.Str(J.Pick(j, "asset_uuid")),
                Error = J.Str(J.Pick(j, "error")),
            };
        }

        public static Task CancelGenerationAsync(AuthSession session, string uuid, CancellationToken ct = default)
            => CallAsync(session, "POST", "/renders/requests/" + Uri.EscapeDataString(uuid) + "/cancel", new JsonObject(), ct: ct);

        /// <summary>Uploads every file of the bundle to the project as one sync.</summary>
        public static async Task<SyncOutcome> UploadSyncAsync(AuthSession session, string projectUuid, ExportBundle bundle,
            string trigger, CancellationToken ct = default)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("trigger", trigger ?? ""),
                new KeyValuePair<string, string>("model_name", bundle.ModelName),
                new KeyValuePair<string, string>("model_path_hash", bundle.PathHash),
                new KeyValuePair<string, string>("revit_version", bundle.RevitVersion),
            };
            // Each file's scene or document name travels beside it, keyed by its file name.
            foreach (var f in bundle.Files)
            {
                // Null names are left out; an empty one is still sent.
                if (f.SceneName != null) fields.Add(new KeyValuePair<string, string>("scene_name[" + f.FileName + "]", f.SceneName));
                if (f.DocumentName != null) fields.Add(new KeyValuePair<string, string>("document_name[" + f.FileName + "]", f.DocumentName));
            }
            // A file's role is its multipart field name, so files of one role share a field.
            var files = bundle.Files.Select(f => new MultipartFile { Field = f.Role, FileName = f.FileName, Path = f.Path }).ToList();
            var j = await CallAsync(session, "POST", "/projects/" + Uri.EscapeDataString(projectUuid) + "/syncs",
                fields: fields, files: files, ct: ct).ConfigureAwait(false);
            // The warnings are the bundle's own, from the export; the answer adds none.
            var o = new SyncOutcome { SyncUuid = J.Str(J.Pick(j, "sync_uuid", "uuid")), Warnings = new List<string>(bundle.Warnings) };
            // The counts stay at their defaults unless the answer holds integers.
            if (J.IsInteger(J.Pick(j, "files"), out long n)) o.Files = (int)n;
            if (J.IsInteger(J.Pick(j, "bytes"), out long b)) o.Bytes = b;
            return o;
        }
    }
}
