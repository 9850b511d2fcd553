/*
 * Exports a linked model on Revit's thread into a fresh temp folder, uploads the bundle off that
 * thread, and deletes the folder afterwards whatever the outcome. Saves enter the same path after
 * a delay. Each save cancels and replaces the pending timer, so only the last save in a burst
 * syncs. _running and _suppressed change only through Interlocked and gate auto-sync. Dispose
 * cancels any pending timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Sync;
using BRINOVIA.Revit.Export;
using BRINOVIA.Revit.Infra;

namespace BRINOVIA.Revit.Sync
{
    /// <summary>
    /// Sends a model to its BRINOVIA project: exports on Revit's thread into a temp folder, then
    /// uploads the files off that thread. Also syncs by itself 5 s after a save (auto_sync).
    /// </summary>
    public class SyncManager : IDisposable
    {
        public static readonly TimeSpan AutoSyncDelay = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan ExportTimeout = TimeSpan.FromSeconds(120);

        int _running, _suppressed;
        CancellationTokenSource _pending;

        public bool Running => _running > 0;

        /// <summary>The active project document; a failure that says to open one when there is none.</summary>
        public static Document ActiveProjectDocument(UIApplication app)
        {
            var doc = app?.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument)
                throw new InvalidOperationException("Open a Revit project model first (BRINOVIA works on project .rvt files).");
            return doc;
        }

        public async Task<SyncOutcome> SyncAsync(Func<UIApplication, Document> resolve, string trigger,
            Action<string> progress = null, CancellationToken ct = default)
        {
            progress = progress ?? (_ => { });
            Interlocked.Increment(ref _running);
            // The first 10 hex characters of a new Guid keep concurrent syncs in separate folders.
            var dir = Path.Combine(Path.GetTempPath(), "brinovia-sync-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            try
            {
                // resolve, the link check and the export all run on Revit's thread with a 120 s
                // start timeout, so the document is looked up only when the work actually starts.
                var (bundle, projectUuid) = await BrinoviaAddin.Revit.Run("BRINOVIA sync export", app =>
                {
                    var doc = resolve(app) ?? throw new InvalidOperationException("The model to sync is no longer open.");
                    var link = ProjectLink.Read(doc);
                    if (!link.IsLinked)
                        throw new InvalidOperationException("Choose the BRINOVIA project for this model first (BRINOVIA tab > Choose project).");
                    return (Exporter.Export(doc, dir, ExportOptions.From(BrinoviaAddin.Settings), progress), link.ProjectUuid);
                }, ExportTimeout, ct).ConfigureAwait(false);

                // Sizes are read from disk after export and used only for the progress line. For
                // example, files totalling 5,120,000 bytes report 5000 KB.
                long size = bundle.Files.Sum(f => new FileInfo(f.Path).Length);
                progress("Uploading " + bundle.Files.Count + " file(s), " + (size / 1024) + " KB...");
                var outcome = await BrinoviaApi.UploadSyncAsync(BrinoviaAddin.Session, projectUuid, bundle, trigger, ct).ConfigureAwait(false);
                foreach (var w in outcome.Warnings) progress("Warning: " + w);
                progress("Uploaded " + outcome.Files + " file(s) (" + outcome.Bytes + " bytes), sync " + outcome.SyncUuid + ".");
                BrinoviaAddin.Log?.Info("Synced " + bundle.ModelName + " (" + trigger + "): " + outcome.Files + " file(s), sync " + outcome.SyncUuid);
                return outcome;
            }
            finally
            {
                Interlocked.Decrement(ref _running);
                // Cleanup errors are swallowed so they cannot replace the sync's own result or
                // exception.
                try { Directory.Delete(dir, true); } catch (Exception) { }
            }
        }

        /// <summary>With auto_sync on, signed in and the model linked: a sync 5 s after the save; a newer save restarts the wait.</summary>
        public void OnDocumentSaved(Document doc)
        {
            // Checked at save time. A live suppression scope, auto_sync off or a signed-out
            // session returns without touching a timer already pending.
            if (_suppressed > 0 || !BrinoviaAddin.Settings.AutoSync || !BrinoviaAddin.Session.SignedIn) return;
            if (!ProjectLink.Read(doc).IsLinked) return;
            var path = doc.PathName;
            var cts = new CancellationTokenSource();
            // The new source replaces the pending one atomically and the old one is cancelled. For
            // example, saves at 0 s and 3 s give a single sync at about 8 s.
            Interlocked.Exchange(ref _pending, cts)?.Cancel();
            Task.Delay(AutoSyncDelay, cts.Token).ContinueWith(async t =>
            {
                if (t.IsCanceled) return;
                // Running is checked after the wait, so a save landing during a sync is skipped,
                // not queued.
                if (Running) { BrinoviaAddin.Log?.Info("Auto-sync skipped: a sync is already running."); return; }
                try
                {
                    // The document is found again by path, ignoring case, because it may have
                    // closed during the wait. The same token lets a later save cancel this export
                    // while it still waits for Revit, or abort the upload.
                    await SyncAsync(app => app.Application.Documents.FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase)),
                        "auto (save)", line => BrinoviaAddin.Log?.Info("Auto-sync: " + line), cts.Token).ConfigureAwait(false);
                }
                catch (Exception e) { BrinoviaAddin.Log?.Warn("Auto-sync failed: " + e.Message); }
            }, TaskScheduler.Default);
        }

        /// <summary>No auto-sync until the returned scope is disposed.</summary>
        public IDisposable SuppressAutoSync()
        {
            Interlocked.Increment(ref _suppressed);
            return new Scope(() => Interlocked.Decrement(ref _suppressed));
        }

        class Scope : IDisposable
        {
            Action _end;
            public Scope(Action end) { _end = end; }
            /// <summary>
            /// Exchange makes a second Dispose a no-op, so the counter is decremented once per
            /// scope.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
        }

        public void Dispose() => Interlocked.Exchange(ref _pending, null)?.Cancel();
    }
}
