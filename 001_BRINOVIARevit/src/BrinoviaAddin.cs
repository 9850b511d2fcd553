/*
 * Starts and stops the BRINOVIA add-in inside Revit. On startup it builds the shared services as
 * static properties, adds a ribbon whose buttons name their command classes as strings, and hooks
 * document and view events. Those events rebuild a small status snapshot, which is published by
 * swapping a reference under a lock so other threads read it through Snapshot(). Sign-in and
 * sign-out hooks start or stop the control loop and post a relabelling of the ribbon buttons to
 * the UI thread. The static services stay null until Start has run, so every later hook depends on
 * a successful startup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using BRINOVIA.Revit.Commands;
using BRINOVIA.Revit.Core.Auth;
using BRINOVIA.Revit.Core.Control;
using BRINOVIA.Revit.Core.Http;
using BRINOVIA.Revit.Core.Util;
using BRINOVIA.Revit.Infra;
using BRINOVIA.Revit.Remote;
using BRINOVIA.Revit.Sync;

namespace BRINOVIA.Revit
{
    /// <summary>
    /// addin entry point. owns wiring and the ribbon only. no business logic here.
    /// an addin must never throw into revit, so start-up and event handlers are guarded.
    /// </summary>
    public class BrinoviaAddin : IExternalApplication
    {
        public const string TabName = "BRINOVIA";

        /// <summary>
        /// Stays empty if Revit's version number cannot be read, and is copied into every snapshot.
        /// </summary>
        public static string RevitVersion { get; private set; } = "";
        public static string AddinDir { get; private set; } = "";

        /// <summary>
        /// Kept so RefreshButtons can relabel these two buttons when the session or
        /// Settings.ControlEnabled changes; null if the panel did not hand back a PushButton.
        /// </summary>
        private static PushButton _signInButton;
        private static PushButton _controlButton;

        /// <summary>
        /// The lock guards only the reference swap: each snapshot is fully built before it is
        /// published, and this code does not modify one afterwards.
        /// </summary>
        private static readonly object _snapLock = new object();
        private static HostSnapshot _snapshot = new HostSnapshot();

        public static Logger Log { get; private set; }
        public static BrinoviaSettings Settings { get; private set; }
        public static BrinoviaHttpClient Api { get; private set; }
        public static AuthSession Session { get; private set; }
        public static RevitTask Revit { get; private set; }
        public static ControlLoop Control { get; private set; }
        public static RevitControlHost ControlHost { get; private set; }
        public static SyncManager Sync { get; private set; }
        public static UiThread Ui { get; private set; }
        public static IntPtr MainWindow { get; private set; }

        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // AddinDir is set before the resolver is hooked so ResolveFromAddinDir has a
                // folder to probe; the ?? turns a null directory name into an empty string, which
                // the resolver then treats as no folder.
                AddinDir = Path.GetDirectoryName(typeof(BrinoviaAddin).Assembly.Location) ?? "";
                // dlls that live next to this one are resolved on demand so revit's
                // own assembly cache (or a host that does not probe its addin folder) cannot miss them.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAddinDir;
                // Start is a separate NoInlining method, so the types it references from other
                // assemblies are resolved when Start is compiled, which happens after the resolver
                // above is registered.
                Start(app);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Log is null if Start failed before creating it, so a fresh Logger is made; the
                // inner catch stops a logging failure from escaping into Revit.
                try { (Log ?? new Logger()).Error("BRINOVIA failed to start", ex); } catch { }
                return Result.Failed;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start(UIControlledApplication app)
        {
            Log = new Logger();
            RevitVersion = Guard.Try(() => app.ControlledApplication.VersionNumber, "");
            Log.Info("BRINOVIA for Revit 0.1.0 starting in Revit " + RevitVersion +
                     " (" + Guard.Try(() => app.ControlledApplication.VersionBuild, "") + ")");

            Settings = new BrinoviaSettings();
            Api = new BrinoviaHttpClient(Settings.ApiBase, null,
                "brinovia-revit/0.1.0 (Revit " + RevitVersion + ")");
            Session = new AuthSession(Settings, Api);
            MainWindow = Guard.Try(() => app.MainWindowHandle, IntPtr.Zero);
            Ui = new UiThread();
            Revit = new RevitTask();
            ControlHost = new RevitControlHost();
            Sync = new SyncManager();
            // Every loop line goes to the log; only a status containing "session expired" (in any
            // case) relabels the ribbon, so the sign-in button falls back to "Sign in". A null
            // status is ignored.
            Control = new ControlLoop(Session, Settings, ControlHost,
                line => Log.Info(line),
                status => { if (status != null && status.IndexOf("session expired", StringComparison.OrdinalIgnoreCase) >= 0) RefreshButtons(); });

            // The ribbon is built after Session and Settings exist, because the initial button
            // labels read Session.SignedIn and Settings.ControlEnabled.
            BuildRibbon(app);

            // events. snapshot first so open-document actions see the right model.
            app.ControlledApplication.DocumentOpened += (s, e) => Safe("DocumentOpened", () => RefreshSnapshot(e.Document));
            app.ControlledApplication.DocumentCreated += (s, e) => Safe("DocumentCreated", () => RefreshSnapshot(e.Document));
            // DocumentClosed gives no usable document, so the snapshot is cleared and then rebuilt
            // from whatever document is still active.
            app.ControlledApplication.DocumentClosed += (s, e) => Safe("DocumentClosed", ClearSnapshotIfGone);
            app.ControlledApplication.DocumentSaved += (s, e) => Safe("DocumentSaved", () => OnSaved(e.Document));
            app.ControlledApplication.DocumentSavedAs += (s, e) => Safe("DocumentSavedAs", () => OnSaved(e.Document));
            app.ViewActivated += (s, e) => Safe("ViewActivated", () =>
            {
                // ActiveUiApp is captured before the refresh so the view's active document is
                // preferred over the event's document.
                if (s is UIApplication ua) ActiveUiApp = ua;
                RefreshSnapshot(e.Document);
            });

            // resume if we were signed in last time
            if (Session.SignedIn) Control.Start();
            Log.Info("BRINOVIA ready (" + (Session.SignedIn ? "signed in as " + Settings.Email : "signed out") + ")");
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            try
            {
                // The control loop is stopped before Sync is disposed; the null-conditionals cover
                // a startup that failed part-way, and the catch lets shutdown still report
                // success.
                Control?.Stop("Revit closing");
                Sync?.Dispose();
                Log?.Info("BRINOVIA stopped");
            }
            catch { }
            return Result.Succeeded;
        }

        // ------------------------------------------------------------------------ assembly loading

        /// <summary>Fallback assembly resolver for dlls that sit next to BRINOVIA.Revit.dll.</summary>
        private static Assembly ResolveFromAddinDir(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name).Name;
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(AddinDir)) return null;
                var candidate = Path.Combine(AddinDir, name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------------ ribbon

        private static void BuildRibbon(UIControlledApplication app)
        {
            // The empty catch lets startup continue when the tab cannot be created, for example
            // when it already exists.
            try { app.CreateRibbonTab(TabName); } catch { }
            // Buttons bind to this assembly path plus full class names given as strings, so
            // renaming a command or availability class breaks its button without a compile error.
            var asm = typeof(BrinoviaAddin).Assembly.Location;

            var account = app.CreateRibbonPanel(TabName, "Account");
            _signInButton = Add(account, "brinovia_signin", Session.SignedIn ? "Sign out" : "Sign in",
                "BRINOVIA.Revit.Commands.SignInCommand", "brinovia", "Sign in to BRINOVIA with your email (a 6-digit code), or sign out.",
                "BRINOVIA.Revit.Commands.AlwaysAvailable", asm);
            Add(account, "brinovia_project", "Choose\nproject", "BRINOVIA.Revit.Commands.ChooseProjectCommand",
                "brinovia", "Link this Revit model to a BRINOVIA project. The link is saved inside the .rvt.",
                "BRINOVIA.Revit.Commands.ProjectAvailable", asm);

            var model = app.CreateRibbonPanel(TabName, "Model");
            Add(model, "brinovia_sync", "Sync now", "BRINOVIA.Revit.Commands.SyncCommand",
                "brinovia", "Send this model to BRINOVIA: 3D model, views, plans, sheets and a schedule of rooms and components. Also runs automatically 5 s after every save.",
                "BRINOVIA.Revit.Commands.ProjectAvailable", asm);
            Add(model, "brinovia_render", "Render\nview", "BRINOVIA.Revit.Commands.RenderCommand",
                "render", "Turn a Revit view into a photoreal BRINOVIA render. The result lands in BRINOVIA and on a new drafting view.",
                "BRINOVIA.Revit.Commands.ProjectAvailable", asm);
            Add(model, "brinovia_open", "Open in\nBRINOVIA", "BRINOVIA.Revit.Commands.OpenProjectCommand",
                "brinovia", "Open the linked BRINOVIA project in your browser.",
                "BRINOVIA.Revit.Commands.ProjectAvailable", asm);

            var ctrl = app.CreateRibbonPanel(TabName, "Control");
            _controlButton = Add(ctrl, "brinovia_control", ControlLabel(), "BRINOVIA.Revit.Commands.ToggleControlCommand",
                "brinovia", "When on, BRINOVIA chat can run a fixed set of actions on the open model (move, place, set parameters, create walls/floors/rooms, screenshots). Each action is one Undo step. Never arbitrary code.",
                "BRINOVIA.Revit.Commands.AlwaysAvailable", asm);

            var help = app.CreateRibbonPanel(TabName, "Help");
            Add(help, "brinovia_log", "Open\nBRINOVIA log", "BRINOVIA.Revit.Commands.OpenLogCommand",
                "brinovia", "Open %APPDATA%\\BRINOVIA\\revit.log (send it to BRINOVIA support if something fails).",
                "BRINOVIA.Revit.Commands.AlwaysAvailable", asm);
        }

        /// <summary>
        /// Icons are looked up as "&lt;icon&gt;_32.png" and "&lt;icon&gt;_16.png" (for "render":
        /// render_32.png and render_16.png); a missing image leaves that slot unset. Returns null
        /// when the added item is not a PushButton.
        /// </summary>
        private static PushButton Add(RibbonPanel panel, string name, string text, string cls, string icon, string tip, string availability, string asm)
        {
            var data = new PushButtonData(name, text, asm, cls)
            {
                ToolTip = tip,
                AvailabilityClassName = availability
            };
            var b = panel.AddItem(data) as PushButton;
            if (b != null)
            {
                var large = Icons.Load(icon + "_32.png");
                var small = Icons.Load(icon + "_16.png");
                if (large != null) b.LargeImage = large;
                if (small != null) b.Image = small;
            }
            return b;
        }

        /// <summary>
        /// The "\n" splits the label over two lines on the large button.
        /// </summary>
        private static string ControlLabel() => Settings.ControlEnabled ? "BRINOVIA control\nOn" : "BRINOVIA control\nOff";

        // ------------------------------------------------------------------------ hooks the commands use

        public static void RefreshButtons()
        {
            // Ribbon items are changed only inside the posted action; before startup Ui is null
            // and the call does nothing.
            Ui?.Post(() =>
            {
                try
                {
                    if (_signInButton != null) _signInButton.ItemText = Session.SignedIn ? "Sign out" : "Sign in";
                    if (_controlButton != null) _controlButton.ItemText = ControlLabel();
                }
                catch (Exception e) { Log?.Warn("Ribbon refresh failed: " + e.Message); }
            });
        }

        /// <summary>
        /// Wraps each event handler so an exception is logged under the event name instead of
        /// reaching Revit.
        /// </summary>
        private static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Log?.Error(what + " handler failed", e); }
        }

        /// <summary>
        /// The snapshot is refreshed before sync is notified; after a Save As, PathName changes, so
        /// ModelName and PathHash change with it.
        /// </summary>
        private static void OnSaved(Document doc)
        {
            RefreshSnapshot(doc);
            Sync?.OnDocumentSaved(doc);
        }

        // ------------------------------------------------------------------------ control snapshot (UI-thread data only)

        /// <summary>Recompute the status snapshot. Only touches objects Revit says are valid.</summary>
        public static void RefreshSnapshot(Document hint = null)
        {
            // A new snapshot is built on every call; if a step throws, it is still published with
            // whatever fields were filled before the failure.
            var s = new HostSnapshot { RevitVersion = RevitVersion };
            try
            {
                Document doc = null;
                // The active document wins; the hint is used when there is no UI application yet
                // or no active document, for example on the first DocumentOpened.
                try { doc = ActiveUiDocument?.Document; } catch { }
                doc = doc ?? hint;
                // Invalid objects and family documents produce a snapshot with HasModel false and
                // no model fields.
                if (doc != null && doc.IsValidObject && !doc.IsFamilyDocument)
                {
                    s.HasModel = true;
                    s.ModelName = ModelName(doc);
                    s.ModelPathHash = PathHash(doc);
                    s.ProjectUuid = ProjectLink.Read(doc).ProjectUuid;
                }
            }
            catch (Exception e) { Log?.Warn("Snapshot refresh failed: " + e.Message); }
            lock (_snapLock) _snapshot = s;
        }

        private static void ClearSnapshotIfGone()
        {
            // Clearing at once keeps readers from seeing a closed model; the queued Run then
            // refreshes ActiveUiApp and rebuilds the snapshot from the remaining active document.
            lock (_snapLock) _snapshot = new HostSnapshot { RevitVersion = RevitVersion };
            Revit?.Run("refresh snapshot", app => { ActiveUiApp = app; RefreshSnapshot(); });
        }

        /// <summary>Called from command/API threads when they need a fresh snapshot.</summary>
        public static void RefreshSnapshotAsync()
        {
            Revit?.Run("refresh snapshot", app => RefreshSnapshot());
        }

        public static HostSnapshot Snapshot()
        {
            // Returns the shared instance, not a copy.
            lock (_snapLock) return _snapshot;
        }

        /// <summary>
        /// Set from ViewActivated and from Revit.Run callbacks; while it is null, ActiveUiDocument
        /// is null and snapshots rely on the hint.
        /// </summary>
        public static UIApplication ActiveUiApp { get; set; }

        /// <summary>Active UI document, safely. Null when none is open.</summary>
        public static UIDocument ActiveUiDocument => Guard.Try(() => ActiveUiApp?.ActiveUIDocument, (UIDocument)null);

        public static string ModelName(Document doc)
        {
            // "C:\Jobs\Tower.rvt" gives "Tower.rvt"; an unsaved document titled "Project1" gives
            // "Project1.rvt"; if the title cannot be read, the result is "Untitled.rvt".
            var p = Guard.Try(() => doc.PathName, "");
            if (!string.IsNullOrEmpty(p)) return Path.GetFileName(p);
            var t = Guard.Try(() => doc.Title, "Untitled");
            return t.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ? t : t + ".rvt";
        }

        public static string PathHash(Document doc)
        {
            // A saved path is lowercased, so paths differing only in case share a hash; an unsaved
            // document hashes "unsaved:" plus its title, so two unsaved documents with the same
            // title get the same hash.
            var p = Guard.Try(() => doc.PathName, "");
            return Core.Util.Text.Sha1Hex(string.IsNullOrEmpty(p)
                ? "unsaved:" + Guard.Try(() => doc.Title, "") : p.ToLowerInvariant());
        }

        public static void NoteHostError(string message)
        {
            // Failures are swallowed so a caller on any thread is never broken by reporting a host
            // error.
            try { if (Control != null) Control.LastHostError = message; } catch { }
        }

        public static void ClearHostError()
        {
            try { if (Control != null) Control.LastHostError = null; } catch { }
        }

        /// <summary>
        /// Needs Start to have run (Log, Settings and Control are used without null checks); the
        /// loop starts before the ribbon is relabelled.
        /// </summary>
        public static void OnSignedIn()
        {
            Log.Info("Signed in as " + Settings.Email);
            Control.Start();
            RefreshButtons();
        }

        public static void OnSignedOut()
        {
            // The loop is stopped first, so no control actions run while the ribbon still shows
            // "Sign out".
            Control.Stop("signed out");
            Log.Info("Signed out");
            RefreshButtons();
        }
    }
}
