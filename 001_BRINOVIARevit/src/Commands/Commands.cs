/*
 * Ribbon commands for the add-in: availability rules that enable buttons, plus commands for
 * signing in or out, linking the open model to a project, syncing it, rendering a view, opening
 * the project page, switching chat control on or off, and opening the log. Every command derives
 * from BrinoviaCommand, whose Execute records the UIApplication, calls Run, and turns any
 * exception into a log entry, a noted host error and an error dialog. Shared state lives on static
 * BrinoviaAddin members such as Session, Settings, Sync and Log. ChooseProjectCommand can hand off
 * to the static SyncCommand.Start, which any command can call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Export;
using BRINOVIA.Revit.Infra;
using BRINOVIA.Revit.Sync;
using BRINOVIA.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace BRINOVIA.Revit.Commands
{
    // ribbon enable rules: always, or only with an open project document.
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        /// <summary>
        /// Ignores the application and selection, so the button stays enabled even when no document
        /// is open.
        /// </summary>
        public bool IsCommandAvailable(UIApplication app, CategorySet selected) => true;
    }

    public class ProjectAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet selected)
        {
            // Any exception while probing the active document disables the button instead of
            // escaping the availability check.
            try
            {
                var doc = app?.ActiveUIDocument?.Document;
                // Family documents disable the button; only an open project document enables it.
                return doc != null && !doc.IsFamilyDocument;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Shared scaffolding: remember the active UIApplication, catch + show exceptions.</summary>
    public abstract class BrinoviaCommand : IExternalCommand
    {
        protected abstract string What { get; }
        protected abstract void Run(UIApplication app);

        /// <summary>
        /// Returns Succeeded even when Run throws, because the error has already been logged, noted
        /// and shown. ActiveUiApp is set before Run so code that Run calls can reach the current
        /// UIApplication.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try { BrinoviaAddin.ActiveUiApp = data.Application; Run(data.Application); }
            catch (Exception ex)
            {
                BrinoviaAddin.Log?.Error(What + " failed", ex);
                BrinoviaAddin.NoteHostError(What + ": " + ex.Message);
                Guard.ShowError(What, ex.Message);
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Shows the sign-in hint and returns false when there is no session; callers return
        /// straight away on false.
        /// </summary>
        protected static bool RequireSignIn()
        {
            if (BrinoviaAddin.Session.SignedIn) return true;
            Guard.Info("Sign in to BRINOVIA first (BRINOVIA tab > Sign in).");
            return false;
        }

        public static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the system's default handler. If that fails, the
            // link is shown as text so it can be opened by hand.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { BrinoviaAddin.Log?.Warn("Could not open " + url + ": " + ex.Message); Guard.Info("Open this link in your browser:\n\n" + url); }
        }
    }

    // ---------------- ribbon: Account ---------------- //

    [Transaction(TransactionMode.Manual)]
    public class SignInCommand : BrinoviaCommand
    {
        protected override string What => "Sign in";

        protected override void Run(UIApplication app)
        {
            if (BrinoviaAddin.Session.SignedIn)
            {
                var go = MessageBox.Show(RevitWindow.Main,
                    "Signed in to BRINOVIA as " + BrinoviaAddin.Settings.Email + ".\n\nSign out? BRINOVIA stops syncing and listening for chat commands on this PC.",
                    "BRINOVIA", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (go != DialogResult.Yes) return;
                // Sign-out runs in the background and Run returns at once. OnSignedOut runs in a
                // continuation once the task completes, whether or not it faulted.
                BrinoviaAddin.Session.SignOutAsync().ContinueWith(_ => BrinoviaAddin.OnSignedOut());
                return;
            }
            using (var f = new SignInForm())
            {
                // OnSignedIn runs only on OK; the snapshot refresh below runs whether the dialog
                // was accepted or cancelled.
                if (f.ShowDialog(RevitWindow.Main) == DialogResult.OK) BrinoviaAddin.OnSignedIn();
            }
            BrinoviaAddin.RefreshSnapshot(app.ActiveUIDocument?.Document);
        }
    }

    // ---------------- ribbon: This model ---------------- //

    [Transaction(TransactionMode.Manual)]
    public class ChooseProjectCommand : BrinoviaCommand
    {
        protected override string What => "Choose project";

        protected override void Run(UIApplication app)
        {
            if (!RequireSignIn()) return;
            var doc = SyncManager.ActiveProjectDocument(app);
            // The picker receives the currently linked project UUID and the model name.
            using (var f = new ProjectPickerForm(ProjectLink.Read(doc).ProjectUuid, BrinoviaAddin.ModelName(doc)))
            {
                // Cancelling, or confirming with nothing selected, leaves any existing link
                // untouched.
                if (f.ShowDialog(RevitWindow.Main) != DialogResult.OK || f.Selected == null) return;
                // The link is written into the document, so it persists only once the model is
                // saved, as the prompt below tells the user.
                ProjectLink.Write(doc, f.Selected.Uuid, f.Selected.Title);
                BrinoviaAddin.Log.Info("Linked " + BrinoviaAddin.ModelName(doc) + " to BRINOVIA project " + f.Selected.Title + " (" + f.Selected.Uuid + ")");
                BrinoviaAddin.RefreshSnapshot(doc);
                if (MessageBox.Show(RevitWindow.Main,
                        "Linked to \"" + f.Selected.Title + "\". The link is saved in the model the next time you save.\n\nSync this model to BRINOVIA now?",
                        "BRINOVIA", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    SyncCommand.Start(doc);
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class SyncCommand : BrinoviaCommand
    {
        protected override string What => "Sync";

        protected override void Run(UIApplication app)
        {
            if (!RequireSignIn()) return;
            var doc = SyncManager.ActiveProjectDocument(app);
            // Start does not repeat these link and running-sync checks, so other callers of Start
            // skip them.
            if (!ProjectLink.Read(doc).IsLinked)
            {
                Guard.Info("Choose the BRINOVIA project for this model first (BRINOVIA tab > Choose project).");
                return;
            }
            if (BrinoviaAddin.Sync.Running) { Guard.Info("A BRINOVIA sync is already running."); return; }
            Start(doc);
        }

        /// <summary>Public so other commands can start a sync too.</summary>
        public static void Start(Document doc)
        {
            // Path and name are captured now. The resolver passed to SyncAsync looks the document
            // up again by path whenever SyncAsync calls it.
            string path = doc.PathName, name = BrinoviaAddin.ModelName(doc);
            var form = new ProgressForm("BRINOVIA Sync - " + name);
            form.Show(RevitWindow.Main);
            form.Append("Syncing " + name + " to BRINOVIA...");

            BrinoviaAddin.Sync.SyncAsync(a =>
            {
                Document d;
                // A saved model is found among the open documents by path; if it has been closed,
                // the active document is used instead. An unsaved model falls back to the active
                // document, or null when none is open.
                if (!string.IsNullOrEmpty(path))
                {
                    d = FindOpen(a, path);
                    if (d == null) return a.ActiveUIDocument?.Document;
                }
                else
                {
                    var udoc = a.ActiveUIDocument;
                    if (udoc == null) return null;
                    d = udoc.Document;
                }
                return d;
            }, trigger: "manual", progress: form.Append).ContinueWith(t =>
            {
                // Cancellation is checked before faults. GetBaseException unwraps the
                // AggregateException so the form shows the underlying message.
                if (t.IsCanceled) form.Finish(false, "Sync cancelled.");
                else if (t.IsFaulted) form.Finish(false, "Sync failed: " + t.Exception?.GetBaseException().Message);
                else
                {
                    var o = t.Result;
                    // Builds the warning suffix: 0 warnings gives "", 1 gives " (1 warning
                    // above)", 3 gives " (3 warnings above)".
                    string warn = o.Warnings.Count > 0 ? " (" + o.Warnings.Count + " warning" + (o.Warnings.Count == 1 ? "" : "s") + " above)" : "";
                    form.Finish(true, "Done. " + o.Files + " file(s) are on your BRINOVIA project" + warn + ".");
                }
            });
        }

        // open documents by file path, case-insensitively
        private static Document FindOpen(UIApplication app, string path)
        {
            // Compares PathName case-insensitively and returns the first match, or null when no
            // open document matches.
            foreach (Document d in app.Application.Documents)
                if (string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class RenderCommand : BrinoviaCommand
    {
        protected override string What => "Render view";

        protected override void Run(UIApplication app)
        {
            if (!RequireSignIn()) return;
            var doc = SyncManager.ActiveProjectDocument(app);
            var link = ProjectLink.Read(doc);
            // ActiveView may be null; the default id below accounts for that.
            var active = app.ActiveUIDocument.ActiveView;

            // Sheets, drafting views, detail views and views named "BRINOVIA Render…" are excluded,
            // so render output views are never offered again.
            var imageable = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => RevitUtil.IsImageable(v) && v.ViewType != ViewType.DrawingSheet
                            && v.ViewType != ViewType.DraftingView && v.ViewType != ViewType.Detail
                            && !v.Name.StartsWith("BRINOVIA Render", StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => v is View3D ? 0 : 1)      // 3D views first, then the rest, each alphabetical
                .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .Select(v => new ViewChoice { Id = v.Id.Value, Name = v.Name, Type = v.ViewType.ToString() })
                .ToList();
            if (imageable.Count == 0)
            {
                Guard.Info("This model has no views BRINOVIA can render. Open a 3D view or a floor plan first.");
                return;
            }
            // -1 is passed when there is no active view. The active view may also be missing from
            // the list if it was filtered out above.
            long defaultId = active?.Id.Value ?? -1L;
            var form = new RenderForm(doc.PathName, doc.Title, imageable, defaultId, link);
            // The form is shown modeless, so Run returns while it stays open.
            form.Show(RevitWindow.Main);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenProjectCommand : BrinoviaCommand
    {
        protected override string What => "Open in BRINOVIA";

        protected override void Run(UIApplication app)
        {
            var doc = SyncManager.ActiveProjectDocument(app);
            var link = ProjectLink.Read(doc);
            if (!link.IsLinked) { Guard.Info("This model is not linked to a BRINOVIA project yet (BRINOVIA tab > Choose project)."); return; }
            // The page address is the configured web base plus "/projects/" plus the linked UUID.
            OpenUrl(BrinoviaAddin.Settings.WebBase + "/projects/" + link.ProjectUuid);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ToggleControlCommand : BrinoviaCommand
    {
        protected override string What => "BRINOVIA control";

        protected override void Run(UIApplication app)
        {
            // Flips the stored setting. Turning it off only changes the setting and the buttons;
            // no control call is made here.
            bool now = !BrinoviaAddin.Settings.ControlEnabled;
            BrinoviaAddin.Settings.ControlEnabled = now;
            BrinoviaAddin.Log.Info("BRINOVIA control turned " + (now ? "on" : "off"));
            BrinoviaAddin.RefreshButtons();
            // The control loop is started only when the setting was just turned on and a session
            // exists; signed out, it stays idle.
            if (now && BrinoviaAddin.Session.SignedIn) BrinoviaAddin.Control.Start();
            Guard.Info(now
                ? "BRINOVIA control is ON. BRINOVIA chat can run its fixed set of actions on the open model; each one is a single Undo step (BRINOVIA: <action>)."
                : "BRINOVIA control is OFF. Chat commands for this PC will be refused until you turn it back on.");
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenLogCommand : BrinoviaCommand
    {
        protected override string What => "Open BRINOVIA log";

        protected override void Run(UIApplication app)
        {
            string log = BrinoviaAddin.Log.Path;
            // When the file does not exist yet, an entry is written through the logger before
            // Notepad is launched.
            if (!File.Exists(log)) BrinoviaAddin.Log.Info("Log opened");
            // The path is quoted so a path with spaces reaches Notepad as one argument. If Notepad
            // cannot start, OpenUrl passes the path to the shell, and if that fails too, the path
            // is shown as text.
            try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + log + "\"") { UseShellExecute = false }); }
            catch (Exception) { OpenUrl(log); }
        }
    }
}
