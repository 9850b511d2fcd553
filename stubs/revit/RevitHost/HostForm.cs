// Stand-in for the Revit program itself (see README): the host's part and no more. It reads an
// add-in manifest, loads the add-in and calls OnStartup, draws the ribbon the add-in built,
// presses buttons by creating the command class by name, opens or creates the model, lists its
// views and elements (the element selection is Revit's selection), saves, raises the document
// and view events, runs external events on its UI thread, and calls OnShutdown on close.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using View = Autodesk.Revit.DB.View;

namespace RevitHost
{
    public class HostForm : Form
    {
        readonly string _manifest, _model;
        readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 96, AutoScroll = true };
        readonly ListBox _views = new ListBox { Dock = DockStyle.Left, Width = 200 };
        readonly ListBox _elements = new ListBox { Dock = DockStyle.Right, Width = 260, SelectionMode = SelectionMode.MultiExtended };
        readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.White };
        readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 22 };
        readonly Dictionary<PushButton, Button> _buttons = new Dictionary<PushButton, Button>();
        readonly List<IExternalApplication> _addins = new List<IExternalApplication>();
        bool _refreshing;
        /// <summary>Queues work on the UI thread.</summary>
        public readonly Action<Action> Post;

        public RevitApplication App { get; } = new RevitApplication();
        public UIApplication UIApp { get; }
        public UIControlledApplication UIControlled { get; }
        public Document Doc => UIApp.ActiveUIDocument?.Document;
        public string Status => _status.Text;

        public HostForm(string manifest, string model)
        {
            _manifest = manifest;
            _model = model;
            UIApp = new UIApplication(App);
            UIControlled = new UIControlledApplication(UIApp);
            Text = "Revit (stand-in)";
            ClientSize = new Size(1100, 700);
            var save = new Button { Text = "Save", Dock = DockStyle.Bottom, Height = 28 };
            save.Click += (s, e) => Guarded(() => Save(null));
            Controls.Add(_picture);
            Controls.Add(_views);
            Controls.Add(_elements);
            Controls.Add(_ribbon);
            Controls.Add(save);
            Controls.Add(_status);
            _views.SelectedIndexChanged += (s, e) => Guarded(() =>
            {
                if (!_refreshing && _views.SelectedItem is Item i && UIApp.ActiveUIDocument != null) UIApp.ActiveUIDocument.ActiveView = (View)i.Element;
            });
            _elements.SelectedIndexChanged += (s, e) =>
            {
                if (!_refreshing) UIApp.ActiveUIDocument?.Selection.SetElementIds(_elements.SelectedItems.OfType<Item>().Select(i => i.Element.Id).ToList());
            };
            // Revit's API thread is its UI thread: external events run here, one at a time.
            var ui = System.Threading.SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            Post = a => ui.Post(_ => { if (!IsDisposed) a(); }, null);
            ExternalEvent.Host = h => Post(() => Guarded(() => { h.Execute(UIApp); RefreshModel(); }));
            UIApp.ViewActivated += (s, e) => RefreshModel();
        }

        class Item
        {
            public Element Element;
            public string Label;
            public override string ToString() => Label;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UIControlled.MainWindowHandle = Handle;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Guarded(LoadAddins);
            Guarded(() =>
            {
                // Revit starts with no model open; this host always opens the given model file, or
                // else makes a new imperial project, which it saves under the given path when that
                // file does not exist yet.
                var doc = !string.IsNullOrEmpty(_model) && File.Exists(_model) ? App.OpenDocumentFile(_model) : App.NewProjectDocument(UnitSystem.Imperial);
                if (!string.IsNullOrEmpty(_model) && !File.Exists(_model)) doc.SaveAs(_model, new SaveAsOptions());
                UIApp.Activate(doc);
            });
            BuildRibbon();
            RefreshModel();
        }

        /// <summary>Reads the manifest (a Revit .addin file), loads each application add-in and calls OnStartup.</summary>
        void LoadAddins()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_manifest));
            // Only AddIn entries of Type Application are loaded here, from the one manifest named
            // on the command line; Revit scans its AddIns folders and also reads entries of Type
            // Command, which it lists under External Tools and which this host skips.
            foreach (var a in XDocument.Load(_manifest).Descendants("AddIn").Where(x => (string)x.Attribute("Type") == "Application"))
            {
                var asmPath = Path.Combine(dir, ((string)a.Element("Assembly")).Trim());
                var asm = Assembly.LoadFrom(asmPath);
                var addin = (IExternalApplication)asm.CreateInstance(((string)a.Element("FullClassName")).Trim(), false);
                var r = addin.OnStartup(UIControlled);
                _status.Text = "Loaded " + Path.GetFileName(asmPath) + ": " + r;
                if (r == Result.Succeeded) _addins.Add(addin);
            }
        }

        void BuildRibbon()
        {
            _ribbon.Controls.Clear();
            foreach (var panel in UIControlled.Panels)
            {
                var box = new GroupBox { Text = panel.Name, Width = 12 + 116 * panel.Items.Count, Height = 88 };
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                foreach (var item in panel.Items.OfType<PushButton>())
                {
                    var b = new Button { Text = item.ItemText, Width = 110, Height = 56, Tag = item };
                    new ToolTip().SetToolTip(b, item.ToolTip ?? "");
                    if (item.LargeImage != null) { b.Image = item.LargeImage; b.TextImageRelation = TextImageRelation.ImageAboveText; }
                    b.Click += (s, e) => Press(item.Name);
                    item.Changed += (s, e) => Post(() => b.Text = item.ItemText);
                    _buttons[item] = b;
                    flow.Controls.Add(b);
                }
                box.Controls.Add(flow);
                _ribbon.Controls.Add(box);
            }
            RefreshAvailability();
        }

        public IEnumerable<PushButton> Buttons => UIControlled.Panels.SelectMany(p => p.Items).OfType<PushButton>();

        /// <summary>What the button reads on screen.</summary>
        public string ButtonText(string name) => _buttons.First(kv => kv.Key.Name == name).Value.Text;

        object Create(PushButton b, string cls) => Assembly.LoadFrom(b.AssemblyName).CreateInstance(cls, false);

        public bool IsAvailable(PushButton b)
        {
            if (string.IsNullOrEmpty(b.AvailabilityClassName)) return UIApp.ActiveUIDocument != null;
            // Revit passes the categories of the currently selected elements to
            // IsCommandAvailable; this host always passes an empty CategorySet, so an availability
            // class that looks at those categories sees none.
            return Create(b, b.AvailabilityClassName) is IExternalCommandAvailability a && a.IsCommandAvailable(UIApp, new CategorySet());
        }

        void RefreshAvailability()
        {
            foreach (var kv in _buttons) kv.Value.Enabled = IsAvailable(kv.Key);
        }

        /// <summary>Presses a ribbon button: creates its command class by name and calls Execute.</summary>
        public Result Press(string name)
        {
            var b = Buttons.First(x => x.Name == name);
            if (!IsAvailable(b)) { _status.Text = b.ItemText.Replace("\n", " ") + " is not available now"; return Result.Cancelled; }
            var cmd = (IExternalCommand)Create(b, b.ClassName);
            string message = "";
            var r = Result.Failed;
            Guarded(() => r = cmd.Execute(new ExternalCommandData(UIApp), ref message, new ElementSet()));
            _status.Text = b.ItemText.Replace("\n", " ") + ": " + r + (message.Length > 0 ? " (" + message + ")" : "");
            RefreshModel();
            return r;
        }

        /// <summary>Saves the active model (to <paramref name="path"/> the first time).</summary>
        public void Save(string path)
        {
            var doc = Doc ?? throw new InvalidOperationException("No model is open.");
            if (doc.PathName.Length > 0) doc.Save();
            else
            {
                if (path == null)
                    using (var dlg = new SaveFileDialog { Filter = "Revit model|*.rvt", FileName = doc.Title + ".rvt" })
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        path = dlg.FileName;
                    }
                doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
            }
            _status.Text = "Saved " + doc.PathName;
        }

        /// <summary>Closes the active model and opens a saved one.</summary>
        public void Reopen(string path)
        {
            Doc?.Close(false);
            UIApp.OpenAndActivateDocument(path);
            RefreshModel();
        }

        public void Select(params ElementId[] ids)
        {
            UIApp.ActiveUIDocument.Selection.SetElementIds(ids);
            RefreshModel();
        }

        void RefreshModel()
        {
            if (IsDisposed || _refreshing) return;
            _refreshing = true;
            try
            {
                var ui = UIApp.ActiveUIDocument;
                Text = "Revit (stand-in) - " + (ui == null ? "no model" : ui.Document.Title + (ui.Document.IsModified ? " *" : ""));
                _views.Items.Clear();
                _elements.Items.Clear();
                if (ui == null) return;
                var doc = ui.Document;
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate))
                    _views.Items.Add(new Item { Element = v, Label = v.Name + " (" + v.ViewType + ")" });
                _views.SelectedItem = _views.Items.OfType<Item>().FirstOrDefault(i => i.Element.Id == ui.ActiveView?.Id);
                var sel = ui.Selection.GetElementIds();
                foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.Category?.CategoryType == CategoryType.Model))
                {
                    var i = new Item { Element = e, Label = e.Category.Name + " " + e.Id + " " + e.Name };
                    _elements.Items.Add(i);
                    if (sel.Contains(e.Id)) _elements.SelectedItems.Add(i);
                }
                if (ui.ActiveView != null && !doc.IsModifiable) DrawView(doc, ui.ActiveView);
                RefreshAvailability();
            }
            catch (Exception e) { _status.Text = "Refresh: " + e.Message; }
            finally { _refreshing = false; }
        }

        void DrawView(Document doc, View v)
        {
            var dir = Path.Combine(Path.GetTempPath(), "revit-host-view");
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(dir)) try { File.Delete(f); } catch (Exception) { }
            var o = new ImageExportOptions { ExportRange = ExportRange.SetOfViews, FilePath = Path.Combine(dir, "view"), PixelSize = 800 };
            o.SetViewsAndSheets(new List<ElementId> { v.Id });
            doc.ExportImage(o);
            var file = Directory.GetFiles(dir, "*.png").FirstOrDefault();
            if (file == null) return;
            using (var img = Image.FromFile(file)) { _picture.Image?.Dispose(); _picture.Image = new Bitmap(img); }
        }

        void Guarded(Action a)
        {
            try { a(); }
            catch (Exception e) { _status.Text = "Error: " + e.Message; Console.Error.WriteLine(e); }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (var a in _addins) Guarded(() => a.OnShutdown(UIControlled));
            ExternalEvent.Host = null;
            base.OnFormClosed(e);
        }
    }

    public static class Program
    {
        /// <summary>RevitHost --addin PATH/BRINOVIA.addin [MODEL.rvt]</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string manifest = null, model = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--addin" && i + 1 < args.Length) manifest = args[++i];
                else model = args[i];
            }
            if (manifest == null) { Console.Error.WriteLine("usage: RevitHost --addin BRINOVIA.addin [model.rvt]"); return 2; }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new HostForm(manifest, model));
            return 0;
        }
    }
}
