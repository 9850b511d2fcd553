using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BRINOVIA.Revit.Core.Api;

namespace BRINOVIA.Revit.UI
{
    /// <summary>A sync's progress lines; closable once it finishes.</summary>
    public class ProgressForm : Form
    {
        private readonly TextBox _log;
        private readonly Label _status;
        private readonly Button _close;
        private bool _finished;

        public bool Finished => _finished;
        public string LogText => _log.Text;
        public string Status => _status.Text;

        public ProgressForm(string title)
        {
            Ui.Style(this, title, 460, 300);
            ShowInTaskbar = true;
            _status = Ui.Label(this, "Working...", 16, 12, 428, 24, Ui.Title);
            _log = Ui.TextBox(this, 16, 42, 428, 200, true);
            _log.ReadOnly = true;
            _close = Ui.Button(this, "Close", 348, 258, 96);
            _close.Enabled = false;
            // Enabled only by Finish, so this Close comes after the sync is done.
            _close.Click += (s, e) => Close();
            // Closing is refused until the sync has finished, so its outcome is always seen.
            FormClosing += (s, e) => { if (!_finished && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        }

        /// <summary>Adds a progress line; safe from any thread.</summary>
        public void Append(string line) => Ui.OnUi(this, () => _log.AppendText(line + Environment.NewLine));

        /// <summary>
        /// Safe from any thread: every state change, including _finished, happens on the UI thread.
        /// </summary>
        public void Finish(bool ok, string message) => Ui.OnUi(this, () =>
        {
            _finished = true;
            _log.AppendText(message + Environment.NewLine);
            _status.Text = ok ? "Synced to BRINOVIA" : "Sync did not finish";
            _status.ForeColor = ok ? Color.DarkGreen : Color.DarkRed;
            _close.Enabled = true;
            // Enter now closes the form.
            AcceptButton = _close;
        });
    }

    /// <summary>Choose the BRINOVIA project for a model: the account's projects, the current one preselected.</summary>
    public class ProjectPickerForm : Form
    {
        private readonly ListBox _list;
        private readonly Label _status;
        private readonly Button _ok, _cancel;
        private readonly string _current;

        public ProjectInfo Selected { get; private set; }
        public bool Loaded { get; private set; }

        public ProjectPickerForm(string currentProjectUuid, string modelName)
        {
            _current = currentProjectUuid ?? "";
            Ui.Style(this, "Choose BRINOVIA project", 420, 330);
            Ui.Label(this, "Link " + modelName + " to:", 16, 12, 388, 24, Ui.Title);
            _list = new ListBox { Left = 16, Top = 44, Width = 388, Height = 200, Font = Ui.Body };
            Controls.Add(_list);
            _status = Ui.Label(this, "Loading your projects...", 16, 250, 388, 36);
            _status.ForeColor = Color.DimGray;
            _ok = Ui.Button(this, "Link", 204, 290, 96);
            _ok.Enabled = false;
            _cancel = Ui.Button(this, "Cancel", 308, 290, 96);
            // The DialogResult closes the modal form without a click handler.
            _cancel.DialogResult = DialogResult.Cancel;
            CancelButton = _cancel;
            AcceptButton = _ok;
            // Link stays disabled until a project is selected, either by the user or by the
            // preselection below.
            _list.SelectedIndexChanged += (s, e) => _ok.Enabled = _list.SelectedItem != null;
            _list.DoubleClick += (s, e) => Accept();
            _ok.Click += (s, e) => Accept();
            // Loaded in Shown so the form appears before the request goes out. The await resumes
            // on the UI thread.
            Shown += async (s, e) =>
            {
                try
                {
                    var projects = await BrinoviaApi.ProjectsAsync(BrinoviaAddin.Session);
                    // The form may have closed while the request was out.
                    if (IsDisposed) return;
                    foreach (var p in projects) _list.Items.Add(p);
                    // The current project is matched by exact uuid; no match leaves nothing
                    // selected.
                    var cur = projects.FirstOrDefault(p => p.Uuid == _current);
                    if (cur != null) _list.SelectedItem = cur;
                    _status.Text = projects.Count == 0 ? "No projects yet. Create one in BRINOVIA, then try again." : projects.Count + " project(s).";
                }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    _status.Text = ex.Message;
                    _status.ForeColor = Color.DarkRed;
                    BrinoviaAddin.Log?.Warn("Projects failed: " + ex.Message);
                }
                finally { Loaded = true; }
            };
        }

        private void Accept()
        {
            Selected = _list.SelectedItem as ProjectInfo;
            // Without a selection, the form stays open.
            if (Selected == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
