// Stand-in for Revit's UI API (see README): the add-in interfaces, the ribbon as data that the
// host program draws, UI documents and their active view, and external events that the host runs.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ElementSet { }
    public class CategorySet { }

    public class ExternalCommandData
    {
        public UIApplication Application { get; }
        /// <summary>Made by the host program when a button is pressed.</summary>
        public ExternalCommandData(UIApplication app) { Application = app; }
    }

    // ------------------------------------------------------------------ ribbon

    public class RibbonItem
    {
        string _text;
        public string Name { get; internal set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>Raised when the label changes, so the host redraws the button.</summary>
        public event EventHandler Changed;
        public string ItemText { get => _text; set { _text = value; Changed?.Invoke(this, EventArgs.Empty); } }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public string AvailabilityClassName { get; internal set; }
        /// The stand-in has no WPF: button images are System.Drawing images.
        public System.Drawing.Image LargeImage { get; set; }
        public System.Drawing.Image Image { get; set; }
    }

    public class PushButtonData
    {
        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public string AvailabilityClassName { get; set; }
        public PushButtonData(string name, string text, string assemblyName, string className)
        { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
    }

    public class RibbonPanel
    {
        public string Name { get; internal set; }
        public string Tab { get; internal set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(PushButtonData d)
        {
            if (Items.Any(i => i.Name == d.Name)) throw new ArgumentException("An item named " + d.Name + " is already in the panel.");
            var b = new PushButton { Name = d.Name, ItemText = d.Text, ToolTip = d.ToolTip, AssemblyName = d.AssemblyName, ClassName = d.ClassName, AvailabilityClassName = d.AvailabilityClassName };
            Items.Add(b);
            return b;
        }
    }

    public class UIControlledApplication
    {
        readonly List<string> _tabs = new List<string>();
        public UIApplication UIApp { get; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        public ControlledApplication ControlledApplication => UIApp.Application;
        public IntPtr MainWindowHandle { get; set; }
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated
        {
            add => UIApp.ViewActivated += value;
            remove => UIApp.ViewActivated -= value;
        }

        public UIControlledApplication(UIApplication app) { UIApp = app; }

        public void CreateRibbonTab(string name)
        {
            if (_tabs.Contains(name)) throw new Exceptions.ArgumentException("The tab " + name + " already exists.");
            _tabs.Add(name);
        }

        /// <summary>
        /// Revit rejects a second panel with the same name on a tab. This stub adds a duplicate
        /// panel without any check.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            if (!_tabs.Contains(tab)) throw new Exceptions.ArgumentException("No tab named " + tab + ".");
            var p = new RibbonPanel { Name = name, Tab = tab };
            Panels.Add(p);
            return p;
        }
    }

    // ------------------------------------------------------------------ documents

    public class UIApplication
    {
        UIDocument _active;
        public Application Application { get; }
        public UIDocument ActiveUIDocument => _active != null && _active.Document.IsValidObject ? _active : null;
        /// <summary>Raised with this UIApplication as sender when a document's view becomes active.</summary>
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;

        public UIApplication(Application app) { Application = app; }

        /// <summary>Makes the document the active one, showing its view (the first 3D view when none is given).</summary>
        public UIDocument Activate(Document doc, View view = null)
        {
            _active = new UIDocument(this, doc);
            _active.ActiveView = view ?? doc.Elements.OfType<View3D>().FirstOrDefault() ?? doc.Elements.OfType<View>().FirstOrDefault();
            return _active;
        }

        public UIDocument OpenAndActivateDocument(string path)
        {
            var doc = Application.OpenDocumentFile(path);
            return Activate(doc);
        }

        internal void RaiseViewActivated(Document d) =>
            Application.Raise(_ => ViewActivated?.Invoke(this, new Events.ViewActivatedEventArgs(d)));
    }

    public class UIDocument
    {
        readonly UIApplication _app;
        View _active;
        readonly List<View> _opened = new List<View>();
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public UIDocument(UIApplication app, Document doc) { _app = app; Document = doc; }

        public View ActiveView
        {
            get => _active != null && _active.IsValidObject ? _active : null;
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate) throw new Exceptions.ArgumentException("The view cannot be made active.");
                if (Document.IsModifiable) throw new Exceptions.InvalidOperationException("The active view cannot change while a transaction is open.");
                _active = value;
                if (!_opened.Contains(value)) _opened.Add(value);
                _app.RaiseViewActivated(Document);
            }
        }

        /// <summary>
        /// Here the change happens at once through the ActiveView setter, so it throws while a
        /// transaction is open. In Revit the request is queued and the view switches later, which
        /// makes it usable where setting ActiveView is not allowed.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;

        /// <summary>Shows the elements: switches to a view that shows them when the active one doesn't.</summary>
        public void ShowElements(ICollection<ElementId> ids)
        {
            var els = ids.Select(Document.GetElement).Where(e => e != null).ToList();
            if (els.Count == 0) throw new Exceptions.ArgumentException("No elements to show.");
            if (ActiveView == null || !els.All(ActiveView.Shows))
                ActiveView = Document.Elements.OfType<View3D>().FirstOrDefault(v => els.All(v.Shows)) ?? ActiveView;
        }

        public IList<UIView> GetOpenUIViews() => _opened.Where(v => v.IsValidObject).Select(v => new UIView(v.Id)).ToList();
    }

    public class UIView
    {
        public ElementId ViewId { get; }
        internal UIView(ElementId id) { ViewId = id; }
        /// <summary>
        /// The body is empty, so nothing is zoomed in this stub. In Revit the view zooms to fit its
        /// contents.
        /// </summary>
        public void ZoomToFit() { }
    }

    // ------------------------------------------------------------------ external events

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent
    {
        readonly IExternalEventHandler _handler;
        int _pending;
        ExternalEvent(IExternalEventHandler h) { _handler = h; }

        /// <summary>Set by the host program: runs a handler on Revit's UI thread.</summary>
        public static Action<IExternalEventHandler> Host { get; set; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            var host = Host;
            if (host == null) return ExternalEventRequest.Denied;
            if (System.Threading.Interlocked.Exchange(ref _pending, 1) == 1) return ExternalEventRequest.Pending;
            host(new Runner(this));
            return ExternalEventRequest.Accepted;
        }

        class Runner : IExternalEventHandler
        {
            readonly ExternalEvent _e;
            public Runner(ExternalEvent e) { _e = e; }
            public void Execute(UIApplication app) { System.Threading.Interlocked.Exchange(ref _e._pending, 0); _e._handler.Execute(app); }
            public string GetName() => _e._handler.GetName();
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public Document Document { get; }
        internal ViewActivatedEventArgs(Document d) { Document = d; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : ApplicationException { public ArgumentException(string m) : base(m) { } }
}
