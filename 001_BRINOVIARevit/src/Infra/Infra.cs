/*
 * Shared infrastructure for the add-in: exception-swallowing Try, message boxes owned by Revit's
 * main window, embedded icon loading, the project link kept in a model's extensible storage, and
 * two ways of moving work onto a particular thread. RevitTask is the route from background code
 * into the Revit API. Callers enqueue work and raise one ExternalEvent, and Revit later calls
 * Execute on its own thread. Each item is claimed exactly once, by starting, timing out,
 * cancellation or refusal, and only that claimant settles its task and decrements the active
 * count.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace BRINOVIA.Revit.Infra
{
    /// <summary>Never-throw helpers and the add-in's message boxes.</summary>
    public static class Guard
    {
        public static T Try<T>(Func<T> f, T fallback)
        {
            // Any exception, thrown at any point inside f, yields the fallback without being
            // logged.
            try { return f(); } catch (Exception) { return fallback; }
        }

        public static void ShowError(string what, string message) =>
            MessageBox.Show(RevitWindow.Main, message, "BRINOVIA - " + what, MessageBoxButtons.OK, MessageBoxIcon.Error);

        public static void Info(string message) =>
            MessageBox.Show(RevitWindow.Main, message, "BRINOVIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Revit's main window as the owner of the add-in's dialogs.</summary>
    public static class RevitWindow
    {
        class Handle : IWin32Window { public IntPtr Value; IntPtr IWin32Window.Handle => Value; }

        public static IWin32Window Main
        {
            get
            {
                var h = BrinoviaAddin.MainWindow;
                if (h == IntPtr.Zero) return null;
                // Prefers a WinForms control that wraps the handle. FromHandle returns null for a
                // window no managed control owns, so a bare handle wrapper is used instead. A zero
                // handle gives null, which leaves dialogs unowned.
                return Guard.Try(() => (IWin32Window)Control.FromHandle(h), null) ?? new Handle { Value = h };
            }
        }
    }

    /// <summary>Ribbon and window icons, embedded in the add-in.</summary>
    public static class Icons
    {
        public static Image Load(string name)
        {
            try
            {
                // The image is copied into a new Bitmap so it stays usable after the stream is
                // disposed. A missing resource, or any failure, gives null.
                using (var s = typeof(Icons).Assembly.GetManifestResourceStream("BRINOVIA.Revit.Resources." + name))
                    return s == null ? null : new Bitmap(Image.FromStream(s));
            }
            catch (Exception) { return null; }
        }

        public static Icon FormIcon() => Guard.Try(() => Load("brinovia_32.png") is Bitmap b ? Icon.FromHandle(b.GetHicon()) : null, null);
    }

    /// <summary>The BRINOVIA project a model is linked to, stored inside the model (extensible storage on its project information).</summary>
    public class ProjectLink
    {
        static readonly Guid SchemaId = new Guid("0b3f7a52-8c1e-4d9a-a6f0-3e2d5c7b9184");
        public string ProjectUuid = "";
        public string ProjectTitle = "";
        /// <summary>
        /// An empty uuid, as produced by Read on a model with no stored entity, means not linked.
        /// </summary>
        public bool IsLinked => ProjectUuid.Length > 0;

        static Schema GetSchema()
        {
            // The schema is built only when Lookup does not already find it under this id.
            var s = Schema.Lookup(SchemaId);
            if (s != null) return s;
            var b = new SchemaBuilder(SchemaId);
            b.SetSchemaName("BrinoviaProjectLink");
            b.AddSimpleField("ProjectUuid", typeof(string));
            b.AddSimpleField("ProjectTitle", typeof(string));
            return b.Finish();
        }

        public static ProjectLink Read(Document doc)
        {
            var link = new ProjectLink();
            // Missing project information, a missing entity or a failing read all yield an
            // unlinked result with empty fields.
            var e = Guard.Try(() => doc?.ProjectInformation?.GetEntity(GetSchema()), null);
            if (e == null || !e.IsValid()) return link;
            link.ProjectUuid = e.Get<string>("ProjectUuid") ?? "";
            link.ProjectTitle = e.Get<string>("ProjectTitle") ?? "";
            return link;
        }

        public static void Write(Document doc, string projectUuid, string projectTitle)
        {
            // Storing the entity modifies the model, so it runs in its own transaction on Revit's
            // thread. A later Write replaces the entity stored earlier under the same schema.
            using (var tx = new Transaction(doc, "BRINOVIA: link project"))
            {
                tx.Start();
                var e = new Entity(GetSchema());
                e.Set("ProjectUuid", projectUuid ?? "");
                e.Set("ProjectTitle", projectTitle ?? "");
                doc.ProjectInformation.SetEntity(e);
                tx.Commit();
            }
        }
    }

    /// <summary>Posts work onto the UI thread the add-in started on.</summary>
    public class UiThread
    {
        /// <summary>
        /// Captured at construction, so the instance must be created on the UI thread. With no
        /// context, Post runs the action inline on the caller's thread.
        /// </summary>
        readonly SynchronizationContext _ctx = SynchronizationContext.Current;

        public void Post(Action a)
        {
            if (_ctx == null) a();
            else _ctx.Post(_ => a(), null);
        }
    }

    /// <summary>
    /// Runs work on Revit's thread from anywhere, through one ExternalEvent: queued in order, each
    /// with a name, a start timeout and a token that cancels it while it still waits.
    /// </summary>
    public class RevitTask : IExternalEventHandler
    {
        class Item
        {
            public string Name;
            public Action<UIApplication> Work;
            /// <summary>
            /// Starts at 0. Interlocked.Exchange to 1 lets only the first of start, timeout,
            /// cancellation or refusal act on the item.
            /// </summary>
            public int Claimed;
        }

        readonly ConcurrentQueue<Item> _queue = new ConcurrentQueue<Item>();
        readonly ExternalEvent _event;
        /// <summary>
        /// Items queued but not yet settled. Run increments it once per item, and the winning claim
        /// path decrements it once.
        /// </summary>
        int _active;

        public RevitTask() { _event = ExternalEvent.Create(this); }

        /// <summary>True while work waits for or runs on Revit's thread.</summary>
        public bool Running => _active > 0;

        public Task Run(string name, Action<UIApplication> work, TimeSpan? timeout = null, CancellationToken ct = default) =>
            Run<object>(name, app => { work(app); return null; }, timeout, ct);

        public Task<T> Run<T>(string name, Func<UIApplication, T> work, TimeSpan? timeout = null, CancellationToken ct = default)
        {
            // Continuations run asynchronously so awaiting code does not resume inline on Revit's
            // thread inside Execute.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var item = new Item { Name = name };
            item.Work = app =>
            {
                try { tcs.TrySetResult(work(app)); }
                catch (Exception e) { tcs.TrySetException(e); }
            };
            // Whichever comes first claims the item: Revit starting it, the timeout or the token.
            bool Claim() => Interlocked.Exchange(ref item.Claimed, 1) == 0;
            // A token that fires after the work has started loses the claim and does nothing.
            // Running work is not interrupted.
            if (ct.CanBeCanceled) ct.Register(() => { if (Claim()) { tcs.TrySetCanceled(ct); Done(); } });
            if (timeout != null)
                Task.Delay(timeout.Value).ContinueWith(_ =>
                {
                    if (!Claim()) return;
                    tcs.TrySetException(new TimeoutException("Revit did not start \"" + name + "\" within " + timeout.Value.TotalSeconds +
                                                             " s. Close any open Revit dialog and try again."));
                    Done();
                });
            // The wrapper claims before running, so an item that timed out or was cancelled while
            // queued is skipped when Execute dequeues it. Done runs in finally either way.
            var original = item.Work;
            item.Work = app => { if (Claim()) { try { original(app); } finally { Done(); } } };
            // Incremented before enqueueing so Running is already true by the time Execute can
            // pick the item up.
            Interlocked.Increment(ref _active);
            _queue.Enqueue(item);
            // On a denied raise the item stays queued but is claimed here with an error, so a
            // later Execute dequeues it without running it.
            if (_event.Raise() == ExternalEventRequest.Denied && Claim())
            {
                tcs.TrySetException(new InvalidOperationException("Revit refused to run \"" + name + "\"."));
                Done();
            }
            return tcs.Task;
        }

        void Done() => Interlocked.Decrement(ref _active);

        public void Execute(UIApplication app)
        {
            // One raise drains every item queued so far, in order. A raise that finds the queue
            // empty does nothing.
            while (_queue.TryDequeue(out var item))
            {
                try { item.Work(app); }
                catch (Exception e) { BrinoviaAddin.Log?.Error("Revit task " + item.Name + " failed", e); }
            }
        }

        public string GetName() => "BRINOVIA";
    }
}
