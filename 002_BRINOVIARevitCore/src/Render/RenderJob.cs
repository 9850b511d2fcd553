/*
 * Runs one photoreal render of a captured view. It reads the capture's JPEG, asks BrinoviaApi for
 * a prompt, adds the designer notes, then submits the PNG with metadata and polls the generation
 * until it completes, fails or times out. State moves from Prompting to Submitting to Rendering,
 * then to Done, Failed or Cancelled, and Prompt, RequestUuid, Result and Error are set along the
 * way. Sleep and clock are injectable, so polling can run without real waits. A cancellation asks
 * the service to cancel the request once it has been submitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Auth;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Render
{
    /// <summary>The single-photoreal pipeline: prompt brain → image-to-image → poll.</summary>
    public class RenderJob
    {
        /// <summary>
        /// Seconds between polls. The timeout counts from the start of RunAsync, so prompting and
        /// submitting use up part of the 420 s.
        /// </summary>
        public const int PollSeconds = 3;
        public const int TimeoutSeconds = 420;
        /// <summary>
        /// Counts transient poll errors over the whole run, not in a row, because the counter is
        /// never reset.
        /// </summary>
        public const int MaxPollErrors = 5;
        /// <summary>
        /// Prompt brain image size, NOT the render's output size.
        /// </summary>
        public const int PromptWidth = 1536;
        public const int DefaultRenderWidth = 1920;

        private readonly AuthSession _session;
        private readonly Action<string> _log;
        private readonly Func<int, Task> _sleeper;
        private readonly Func<DateTime> _now;
        /// <summary>
        /// _startedAt is the base for Elapsed. _lastTick limits how often progress is logged.
        /// </summary>
        private DateTime _startedAt;
        private DateTime _lastTick;

        /// <summary>
        /// The add-in's Revit version, sent with the render request metadata.
        /// Empty unless set after construction.
        /// </summary>
        public string RevitVersion { get; set; } = "";

        public RenderState State { get; private set; } = RenderState.Idle;
        public string? RequestUuid { get; private set; }
        public string Prompt { get; private set; } = "";
        public RenderResult? Result { get; private set; }
        public Exception? Error { get; private set; }

        public string Tier { get; }
        public string Notes { get; }
        public string ProjectUuid { get; }
        public string ProjectTitle { get; }
        public string WebBase { get; }

        public RenderJob(AuthSession session, string webBase, string tier, string notes,
            string projectUuid, string projectTitle, Action<string>? log = null,
            Func<int, Task>? sleeper = null, Func<DateTime>? now = null)
        {
            _session = session;
            // Trailing slashes are removed so OpenUrl joins paths with one '/'. A base ending in
            // '/' would otherwise give "//studio".
            WebBase = (webBase ?? "").TrimEnd('/');
            // Any value other than exactly "pro", including "Pro" or null, becomes "standard".
            Tier = tier == "pro" ? "pro" : "standard";
            Notes = (notes ?? "").Trim();
            ProjectUuid = projectUuid ?? "";
            ProjectTitle = projectTitle ?? "";
            _log = log ?? (_ => { });
            _sleeper = sleeper ?? BrinoviaApi.DefaultSleeper;
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// True only in the three active states. Idle, Done, Failed and Cancelled all give false.
        /// </summary>
        public bool Running => State == RenderState.Prompting
            || State == RenderState.Submitting || State == RenderState.Rendering;
        public double Elapsed => (_now() - _startedAt).TotalSeconds;

        /// <summary>
        /// Runs the whole job. Throws <see cref="AuthException"/> for a lost connection;
        /// <see cref="HttpError"/> / plain exceptions for service failures. Cancellation through
        /// <paramref name="ct"/> resolves to <see cref="RenderState.Cancelled"/> and returns null.
        /// </summary>
        public async Task<RenderResult?> RunAsync(RenderCapture cap, CancellationToken ct = default)
        {
            _startedAt = _now();
            try
            {
                State = RenderState.Prompting;
                Log("BRINOVIA is studying the view and writing the render prompt...");
                string prompt = await BrinoviaApi.PhotorealizePromptAsync(_session,
                    File.ReadAllBytes(cap.JpegPath), "image/jpeg", WebBase, ct).ConfigureAwait(false);
                // Notes were trimmed in the constructor, so notes made only of spaces are never
                // added.
                if (Notes.Length > 0) prompt = prompt + "\n\nDesigner notes for this render: " + Notes;
                Prompt = prompt;

                Log("Prompt ready (" + prompt.Length + " characters). Starting the " +
                    (Tier == "pro" ? "Pro" : "Standard") + " render...");
                State = RenderState.Submitting;
                // The view name goes under both "view" and "scene". revit_version is sent only
                // when RevitVersion has been set.
                JsonObject meta = new JsonObject { ["context"] = "revit", ["source"] = "photorealize" };
                if (!string.IsNullOrEmpty(cap.ViewName))
                {
                    meta["view"] = cap.ViewName;
                    meta["scene"] = cap.ViewName;
                }
                if (!string.IsNullOrEmpty(RevitVersion))
                    meta["revit_version"] = RevitVersion;
                // An empty ProjectUuid is sent as null rather than as an empty string.
                RenderSubmission sub = await BrinoviaApi.ImageToImageAsync(_session, cap.PngPath, prompt, Tier,
                    string.IsNullOrEmpty(ProjectUuid) ? null : ProjectUuid, meta, "revit-view.png", ct).ConfigureAwait(false);
                RequestUuid = sub.Uuid;

                State = RenderState.Rendering;
                Log(ProjectTitle.Length == 0
                    ? "Rendering (usually 30 to 90 seconds). The render lands in your BRINOVIA Library."
                    : "Rendering (usually 30 to 90 seconds). The render lands on \"" + ProjectTitle + "\".");

                // This starts at submission, so the first "Still rendering" line comes about 15 s
                // into the render.
                _lastTick = _now();
                int pollErrors = 0;
                while (true)
                {
                    // Cancellation is checked before and after the sleep, so a cancel during the
                    // wait never sends one more status request.
                    ct.ThrowIfCancellationRequested();
                    await _sleeper(PollSeconds).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        GenerationStatus info = await BrinoviaApi.GenerationRequestAsync(_session, RequestUuid!, ct).ConfigureAwait(false);
                        // A "completed" status with no Url does not finish the job. Polling goes
                        // on until the timeout.
                        if (info.Status == "completed" && !string.IsNullOrEmpty(info.Url))
                            return Finish(info);
                        if (info.Status == "failed")
                            throw new RenderFailed(string.IsNullOrWhiteSpace(info.Error) ? "The render failed on BRINOVIA. Try again." : info.Error.Trim());
                        // The timeout is checked only after a status that is not final. With 3 s
                        // polls, the first status read after 420 s throws.
                        if (Elapsed > TimeoutSeconds)
                            throw new RenderFailed("The render is taking longer than expected. Check your BRINOVIA Library in a minute; it may still finish there.");
                        Tick();
                    }
                    catch (RenderFailed) { throw; }
                    catch (AuthException) { throw; }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Only other exceptions reach here: RenderFailed, auth and cancel errors
                        // were rethrown above. Five such errors are logged and tolerated, and the
                        // sixth rethrows the original exception. Past the timeout, any error
                        // rethrows at once.
                        if (++pollErrors > MaxPollErrors || Elapsed > TimeoutSeconds) throw;
                        Log("Still waiting (" + ex.Message + ")...");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns null instead of throwing. The remote cancel runs only if a
                // request uuid exists. It gets no token, so the cancelled token cannot stop it,
                // and its failures are ignored.
                State = RenderState.Cancelled;
                Log("Cancelled.");
                if (!string.IsNullOrEmpty(RequestUuid))
                {
                    try { await BrinoviaApi.CancelGenerationAsync(_session, RequestUuid!).ConfigureAwait(false); }
                    catch (Exception) { /* best effort */ }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception, including RenderFailed, sets Failed and Error and is then
                // rethrown to the caller.
                State = RenderState.Failed;
                Error = ex;
                Log("Render failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>Studio link for this generation.</summary>
        public string OpenUrl(string? assetUuid)
        {
            // Project "p1" and asset "a9" give WebBase + "/studio?project=p1&image=a9". With
            // neither, the link is plain "/studio".
            List<string> q = new List<string>();
            if (ProjectUuid.Length > 0) q.Add("project=" + ProjectUuid);
            if (!string.IsNullOrEmpty(assetUuid)) q.Add("image=" + assetUuid);
            return q.Count == 0 ? WebBase + "/studio" : WebBase + "/studio?" + string.Join("&", q);
        }

        private RenderResult Finish(GenerationStatus info)
        {
            State = RenderState.Done;
            // DurationS is Elapsed rounded to one decimal, so 47.26 s is stored as 47.3.
            Result = new RenderResult
            {
                Url = info.Url,
                AssetUuid = info.AssetUuid,
                RequestUuid = RequestUuid,
                Prompt = Prompt,
                DurationS = Math.Round(Elapsed, 1),
            };
            Result.OpenUrl = OpenUrl(info.AssetUuid);
            Log("Render ready in " + Result.DurationS.ToString(CultureInfo.InvariantCulture) + " s.");
            return Result;
        }

        // Poller can tick faster than useful; only announce progress every 15s.
        private void Tick()
        {
            // Progress is logged at most once every 15 s. With 3 s polls, that is about every
            // fifth poll.
            if ((_now() - _lastTick).TotalSeconds < 15) return;
            _lastTick = _now();
            Log("Still rendering... " + Math.Round(Elapsed) + " s");
        }

        /// <summary>
        /// Exceptions thrown by the log callback are swallowed.
        /// </summary>
        private void Log(string m) { try { _log(m); } catch (Exception) { /* logging must never break a render */ } }

        /// <summary>
        /// The poll loop rethrows this at once and never counts it as a transient poll error.
        /// </summary>
        public class RenderFailed : Exception
        {
            public RenderFailed(string m) : base(m) { }
        }
    }
}
