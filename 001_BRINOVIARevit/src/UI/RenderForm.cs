/*
 * A WinForms dialog that turns a chosen view into a rendered image. On Revit's thread it exports
 * the view to a PNG and a smaller JPEG. A RenderJob then runs off that thread, the result is
 * downloaded under Logger.DefaultDir(), and a second Revit-thread step creates a drafting view
 * holding the image. The form keeps the model's path, or its title when unsaved, rather than a
 * Document, and finds the model again inside each Revit task. Busy and _cts tie the Render and
 * Close/Cancel buttons together. Closing the form cancels a run in progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Http;
using BRINOVIA.Revit.Core.Render;
using BRINOVIA.Revit.Core.Util;
using BRINOVIA.Revit.Export;
using BRINOVIA.Revit.Infra;
using Color = System.Drawing.Color;
using View = Autodesk.Revit.DB.View;

namespace BRINOVIA.Revit.UI
{
    /// <summary>A view offered for rendering.</summary>
    public class ViewChoice
    {
        public long Id;
        public string Name = "";
        public string Type = "";
        /// <summary>
        /// Used as the combo box entry text, for example "Level 1  (FloorPlan)".
        /// </summary>
        public override string ToString() => Name + "  (" + Type + ")";
    }

    /// <summary>
    /// Render view: turns a Revit view into a photoreal BRINOVIA render. The result lands in
    /// BRINOVIA and on a new drafting view "BRINOVIA Render - &lt;view&gt;".
    /// </summary>
    public class RenderForm : Form
    {
        public static readonly TimeSpan RevitTimeout = TimeSpan.FromSeconds(90);

        private readonly string _modelPath, _modelTitle;
        private readonly ProjectLink _link;
        private readonly ComboBox _views;
        private readonly RadioButton _standard, _pro;
        private readonly TextBox _notes, _log;
        private readonly Button _render, _cancel;
        private readonly Label _status;
        private readonly LinkLabel _open;
        private CancellationTokenSource _cts;

        public RenderJob Job { get; private set; }
        public bool Busy { get; private set; }
        public string Status => _status.Text;
        public string DraftingViewName { get; private set; }

        public RenderForm(string modelPath, string modelTitle, List<ViewChoice> views, long defaultViewId, ProjectLink link)
        {
            _modelPath = modelPath ?? "";
            _modelTitle = modelTitle ?? "";
            _link = link ?? new ProjectLink();
            Ui.Style(this, "BRINOVIA Render - " + _modelTitle, 460, 430);
            ShowInTaskbar = true;

            Ui.Label(this, "Render a view with BRINOVIA", 16, 12, 428, 24, Ui.Title);
            Ui.Label(this, "View", 16, 46, 60);
            _views = new ComboBox { Left = 80, Top = 44, Width = 364, DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.Body };
            foreach (var v in views) _views.Items.Add(v);
            // Preselects the view matching defaultViewId, else the first one. With an empty list
            // nothing is selected, and RenderAsync then returns at once.
            _views.SelectedItem = views.FirstOrDefault(v => v.Id == defaultViewId) ?? views.FirstOrDefault();
            Controls.Add(_views);

            Ui.Label(this, "Quality", 16, 80, 60);
            _standard = new RadioButton { Text = "Standard", Left = 80, Top = 78, Width = 100, Font = Ui.Body };
            _pro = new RadioButton { Text = "Pro", Left = 190, Top = 78, Width = 100, Font = Ui.Body };
            Controls.Add(_standard);
            Controls.Add(_pro);
            (BrinoviaAddin.Settings.RenderTier == "pro" ? _pro : _standard).Checked = true;
            // The stored tier picks the initial button, where only the exact value "pro" selects
            // Pro. Only Pro's event is wired. Because both buttons sit on the same form, either
            // click toggles Pro and fires this handler, and the setting is written back
            // immediately.
            _pro.CheckedChanged += (s, e) => BrinoviaAddin.Settings.RenderTier = _pro.Checked ? "pro" : "standard";

            Ui.Label(this, "Notes for the render (optional)", 16, 110, 428);
            _notes = Ui.TextBox(this, 16, 130, 428, 44, true);
            Ui.Label(this, _link.IsLinked ? "Lands on the project \"" + _link.ProjectTitle + "\"." : "Lands in your BRINOVIA Library (no project linked).", 16, 180, 428);
            _log = Ui.TextBox(this, 16, 204, 428, 120, true);
            _log.ReadOnly = true;
            _status = Ui.Label(this, "", 16, 330, 428, 36);
            _open = new LinkLabel { Left = 16, Top = 366, Width = 260, Height = 20, Text = "", Font = Ui.Body, Visible = false };
            // Tag holds the URL set after a successful render.
            _open.LinkClicked += (s, e) => Commands.BrinoviaCommand.OpenUrl((string)_open.Tag);
            Controls.Add(_open);
            _render = Ui.Button(this, "Render", 244, 390, 96);
            _cancel = Ui.Button(this, "Close", 348, 390, 96);
            AcceptButton = _render;
            _render.Click += async (s, e) => await RenderAsync();
            // While busy this button cancels the run; otherwise it closes the form.
            _cancel.Click += (s, e) => { if (Busy) _cts?.Cancel(); else Close(); };
        }

        /// <summary>
        /// Lines reach the text box only through Ui.OnUi.
        /// </summary>
        private void Append(string line) => Ui.OnUi(this, () => _log.AppendText(line + Environment.NewLine));

        /// <summary>
        /// A saved model matches by path, ignoring case. An unsaved model, with an empty path,
        /// matches by title. Throws when no open document matches.
        /// </summary>
        private Document FindModel(UIApplication app) =>
            app.Application.Documents.FirstOrDefault(d => _modelPath.Length > 0
                ? string.Equals(d.PathName, _modelPath, StringComparison.OrdinalIgnoreCase)
                : d.PathName.Length == 0 && d.Title == _modelTitle)
            ?? throw new InvalidOperationException("The model \"" + _modelTitle + "\" is no longer open in Revit.");

        /// <summary>Capture, render, download, and place the result on a new drafting view.</summary>
        public async Task RenderAsync()
        {
            var choice = _views.SelectedItem as ViewChoice;
            // Re-entry guard: a second click or Enter while a render runs returns at once.
            if (choice == null || Busy) return;
            Busy = true;
            _cts = new CancellationTokenSource();
            _render.Enabled = false;
            _cancel.Text = "Cancel";
            _open.Visible = false;
            _status.ForeColor = Color.DimGray;
            _status.Text = "Capturing \"" + choice.Name + "\"...";
            // Each run gets its own temp folder for the capture files, which is deleted in
            // finally.
            var dir = Path.Combine(Path.GetTempPath(), "brinovia-render-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(dir);
            try
            {
                // Capture must run on Revit's thread. It has 90 s to start, and Cancel before it
                // starts ends the await with a cancellation.
                var cap = await BrinoviaAddin.Revit.Run("BRINOVIA render capture", app =>
                {
                    var doc = FindModel(app);
                    var view = doc.GetElement(new ElementId(choice.Id)) as View ?? throw new InvalidOperationException("The view \"" + choice.Name + "\" no longer exists.");
                    var png = ViewCapture.Export(doc, view, RenderJob.DefaultRenderWidth, Path.Combine(dir, "view.png"));
                    var jpg = ViewCapture.ToJpeg(png, RenderJob.PromptWidth, Path.Combine(dir, "view.jpg"));
                    var size = ViewCapture.ImageSize(png);
                    return new RenderCapture { PngPath = png, JpegPath = jpg, Width = size.Width, Height = size.Height, ViewName = view.Name };
                }, RevitTimeout, _cts.Token);

                _status.Text = "Rendering \"" + choice.Name + "\"...";
                var settings = BrinoviaAddin.Settings;
                Job = new RenderJob(BrinoviaAddin.Session, settings.WebBase, settings.RenderTier, _notes.Text,
                    _link.ProjectUuid, _link.ProjectTitle, Append) { RevitVersion = BrinoviaAddin.RevitVersion };
                var result = await Job.RunAsync(cap, _cts.Token);
                // A null result is reported as cancelled, and no image is downloaded or placed.
                if (result == null) { _status.Text = "Render cancelled."; return; }

                // Named by asset uuid, or by request uuid when the asset uuid is empty. The file
                // lives outside the temp folder, so it survives the cleanup in finally.
                var image = Path.Combine(Logger.DefaultDir(), "renders", (string.IsNullOrEmpty(result.AssetUuid) ? result.RequestUuid : result.AssetUuid) + ".png");
                using (var http = new BrinoviaHttpClient("", null))
                    await BrinoviaApi.DownloadAsync(http, result.Url, image, _cts.Token);
                // This step gets no token, so once the download completes, Cancel no longer stops
                // the drafting view from being created.
                DraftingViewName = await BrinoviaAddin.Revit.Run("BRINOVIA render view", app => PlaceOnDraftingView(FindModel(app), cap.ViewName, image), RevitTimeout);
                Append("Placed on the drafting view \"" + DraftingViewName + "\".");
                _status.ForeColor = Color.DarkGreen;
                _status.Text = "Render ready: see \"" + DraftingViewName + "\".";
                _open.Tag = result.OpenUrl;
                _open.Text = "Open in BRINOVIA";
                _open.Visible = true;
            }
            catch (OperationCanceledException) { _status.Text = "Render cancelled."; }
            catch (Exception ex)
            {
                BrinoviaAddin.Log?.Warn("Render failed: " + ex.Message);
                Append("Render failed: " + ex.Message);
                _status.ForeColor = Color.DarkRed;
                _status.Text = ex.Message;
            }
            finally
            {
                Busy = false;
                // The form may have closed during the awaits, so buttons are touched only while it
                // still exists.
                if (!IsDisposed) { _render.Enabled = true; _cancel.Text = "Close"; }
                try { Directory.Delete(dir, true); } catch (Exception) { }
            }
        }

        /// <summary>A new drafting view "BRINOVIA Render - &lt;view&gt;" (made unique) holding the image.</summary>
        private static string PlaceOnDraftingView(Document doc, string viewName, string image)
        {
            using (var tx = new Transaction(doc, "BRINOVIA: render view"))
            {
                tx.Start();
                var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
                    ?? throw new InvalidOperationException("This model has no drafting view type.");
                // All existing view names, compared without case, used to pick a free name.
                var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
                string wanted = RevitUtil.SafeViewName("BRINOVIA Render - " + viewName), name = wanted;
                // When the cleaned name is taken, " 2" is appended, then " 3", and so on, until a
                // name no view uses is found.
                for (int i = 2; used.Contains(name); i++) name = wanted + " " + i;
                var view = ViewDrafting.Create(doc, type.Id);
                view.Name = name;
                // Imported rather than linked, so the image stays in the model after the
                // downloaded file is gone.
                var imageType = ImageType.Create(doc, new ImageTypeOptions(image, false, ImageTypeSource.Import));
                // The image is centred on the new view's origin.
                ImageInstance.Create(doc, view, imageType.Id, new ImagePlacementOptions(XYZ.Zero, BoxPlacement.Center));
                tx.Commit();
                return name;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing mid-run cancels the pending Revit task, the render and the download, while
            // the close itself still proceeds.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }
    }
}
