using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Control;
using BRINOVIA.Revit.Core.Http;
using BRINOVIA.Revit.Core.Sync;
using BRINOVIA.Revit.Export;
using BRINOVIA.Revit.Sync;
using Autodesk.Revit.UI;

namespace BRINOVIA.Revit.Remote
{
    /// <summary>
    /// The Revit implementation of the Control layer's host port. ControlLoop (Core) claims a command and calls
    /// ExecuteAsync; everything Revit-specific happens here: the command runs through the external event pump on the
    /// Revit main thread, inside its own transaction ("BRINOVIA: <kind>", one Undo step).
    ///
    /// One command at a time: IsBusy reports whether a Revit command or a file sync is already running.
    /// </summary>
    public class RevitControlHost : IControlHost
    {
        /// <summary>Generous: a user's modal Revit dialog can be in the way.</summary>
        public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);

        public HostSnapshot Snapshot() => BrinoviaAddin.Snapshot();

        /// <summary>True while BRINOVIA itself is busy: an enqueued Revit command (a chat edit, doc opening, …) or a
        /// file sync.</summary>
        public bool IsBusy => (BrinoviaAddin.Revit?.Running ?? false) || (BrinoviaAddin.Sync?.Running ?? false);

        /// <summary>
        /// Only timeouts and invalid-operation errors become CommandFailure, so the command is
        /// reported as failed with their message; every other exception passes through unchanged.
        /// </summary>
        public async Task<ExecutedCommand> ExecuteAsync(ClaimedCommand cmd, string workDir, CancellationToken ct)
        {
            try
            {
                return await ExecuteCoreAsync(cmd, workDir, ct).ConfigureAwait(false);
            }
            catch (TimeoutException ex) { throw new CommandFailure(ex.Message); }
            catch (InvalidOperationException ex) { throw new CommandFailure(ex.Message); }
        }

        private async Task<ExecutedCommand> ExecuteCoreAsync(ClaimedCommand cmd, string workDir, CancellationToken ct)
        {
            // Params → typed shape.
            var parsed = CommandParams.Parse(cmd.Kind, cmd.Params);

            // ── sync_now: push the open model's files to the project (lives outside the generic executor) ─────────
            if (cmd.Kind == "sync_now")
                return await SyncNowAsync(workDir, ct).ConfigureAwait(false);

            // ── place_component: everything the outside world touches happens BEFORE the Revit transaction. ────────
            var prep = new CommandPrep();
            // The family download happens before the Revit call so the network wait never runs on
            // the Revit main thread or inside the open transaction.
            if (parsed is PlaceComponentParams p && p.AssetUrl != null)
                prep.FamilyPath = await DownloadFamilyAsync(p.AssetUrl!, workDir, ct).ConfigureAwait(false);

            // ── new_model: the document created by the executor is renamed to the project's title. ─────────────────
            if (cmd.Kind == "new_model" && !string.IsNullOrEmpty(cmd.ProjectUuid))
                prep.ProjectTitle = await ProjectTitleAsync(cmd.ProjectUuid!, ct).ConfigureAwait(false);

            // The transaction name is "BRINOVIA: " plus the command kind, so each chat command
            // shows as one named Undo step; StartTimeout bounds the wait for the main thread.
            var executed = await BrinoviaAddin.Revit.Run("BRINOVIA: " + cmd.Kind,
                    app => new CommandExecutor(app, workDir, prep).Run(cmd, parsed),
                    timeout: StartTimeout, ct: ct)
                .ConfigureAwait(false);

            // Refresh the host snapshot. Best-effort.
            try { BrinoviaAddin.RefreshSnapshotAsync(); } catch (Exception) { /* shutting down */ }

            // A null result leaves the recorded host error untouched; a success clears it and a
            // failure replaces it with "kind: error".
            if (executed?.Result != null)
            {
                if (executed.Result.Ok) BrinoviaAddin.ClearHostError();
                else BrinoviaAddin.NoteHostError(cmd.Kind + ": " + executed.Result.Error);
            }
            return executed;
        }

        /// <summary>Sync the open model to its project — the same SyncManager path as the Sync ribbon button,
        /// started by chat instead.</summary>
        private async Task<ExecutedCommand> SyncNowAsync(string workDir, CancellationToken ct)
        {
            var outcome = await BrinoviaAddin.Sync.SyncAsync(
                SyncManager.ActiveProjectDocument,
                trigger: "BRINOVIA chat",
                progress: line => BrinoviaAddin.Log.Info("Sync: " + line),
                ct: ct).ConfigureAwait(false);

            // One extra round trip: a screenshot of the model's active view (or its default 3D view).
            // Best-effort — never fails the sync.
            string? shot = null;
            // This stays "the model" when the screenshot call throws, so the success message still
            // reads naturally.
            string model = "the model";
            try
            {
                string path = System.IO.Path.Combine(workDir, "screenshot.png");
                // The screenshot runs on the Revit main thread through the same pump; any failure
                // is only logged, so the sync outcome is returned either way.
                model = await BrinoviaAddin.Revit.Run("sync screenshot", app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return "the model";
                    var view = app.ActiveUIDocument!.ActiveView;
                    // If the active view cannot be captured, the model's default 3D view is used;
                    // when that is null too, no screenshot is taken.
                    if (!RevitUtil.IsImageable(view)) view = RevitUtil.Default3DView(doc);
                    if (view != null)
                    {
                        // A capture error leaves shot null, and ScreenshotPath is then returned as
                        // null.
                        try { shot = ViewCapture.Export(doc, view, CommandParams.ScreenshotWidth, path); }
                        catch (Exception) { /* best-effort */ }
                    }
                    return BrinoviaAddin.ModelName(doc);
                }, timeout: StartTimeout, ct: ct).ConfigureAwait(false);
            }
            catch (Exception ex) { BrinoviaAddin.Log.Warn("Sync screenshot failed: " + ex.Message); }

            var res = new JsonObject
            {
                ["sync_uuid"] = outcome.SyncUuid,
                ["files"] = outcome.Files,
                ["bytes"] = outcome.Bytes,
            };
            return new ExecutedCommand
            {
                Result = CommandResult.Success($"Synced {model} to BRINOVIA", res, outcome.Warnings),
                ScreenshotPath = shot,
            };
        }

        private static async Task<string> DownloadFamilyAsync(string url, string workDir, CancellationToken ct)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new CommandFailure("source.asset_url must be an https:// link to a Revit family (.rfa).");
            // The name comes from the URL path only, so query strings and fragments cannot change
            // the extension check.
            string name = System.IO.Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
            if (string.IsNullOrEmpty(name) || !name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
                throw new CommandFailure("Revit can only place Revit families (.rfa). \"" + (string.IsNullOrEmpty(name) ? url : name)
                                         + "\" is not one; load other formats into a family in Revit first.");
            // Invalid file-name characters are removed before the name is joined to workDir; for
            // example "a:b.rfa" becomes "ab.rfa".
            name = string.Concat(name.Split(System.IO.Path.GetInvalidFileNameChars()));
            string path = System.IO.Path.Combine(workDir, name);
            using (var http = new BrinoviaHttpClient("", null))
                await BrinoviaApi.DownloadAsync(http, url, path, ct).ConfigureAwait(false);
            return path;
        }

        private static async Task<string> ProjectTitleAsync(string projectUuid, CancellationToken ct)
        {
            try
            {
                var projects = await BrinoviaApi.ProjectsAsync(BrinoviaAddin.Session, ct).ConfigureAwait(false);
                // Any lookup failure, or a project uuid that is not in the list, yields "", and ""
                // is then used as the title.
                return projects.FirstOrDefault(p => p.Uuid == projectUuid)?.Title ?? "";
            }
            catch (Exception) { return ""; }           // title unknown
        }
    }
}
