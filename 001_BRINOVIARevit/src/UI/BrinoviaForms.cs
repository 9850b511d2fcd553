/*
 * Shared WinForms styling and layout helpers, plus the sign-in dialog built on them. Ui.Style
 * fixes a dialog's look and size, the Label, Button and TextBox helpers create a control at
 * absolute coordinates and add it to its parent, and OnUi runs an update on a control's own thread
 * and logs any exception. SignInForm works in two steps: Send code asks BrinoviaAddin.Session for
 * a code and unlocks the code box, then Sign in verifies the email and code and closes with OK. It
 * reads BrinoviaAddin.Settings and Session, so the add-in must already have started.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRINOVIA.Revit.UI
{
    /// <summary>Shared styling for the plugin's small modal windows.</summary>
    internal static class Ui
    {
        /// <summary>
        /// These fonts are static and shared by every form that uses the helpers; nothing here
        /// disposes them.
        /// </summary>
        public static readonly Font Body = new Font("Segoe UI", 9f);
        public static readonly Font Title = new Font("Segoe UI Semibold", 11f);

        public static void Style(Form f, string title, int w, int h)
        {
            f.Text = title;
            f.Font = Body;
            // ClientSize sets the inner area, so w and h are the usable space without the title
            // bar and borders.
            f.ClientSize = new Size(w, h);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            var icon = Infra.Icons.FormIcon();
            if (icon != null) f.Icon = icon;
        }

        public static Label Label(Control parent, string text, int x, int y, int w, int h = 20, Font font = null)
        {
            // AutoEllipsis cuts text that does not fit the fixed width and ends it with "...".
            var l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = font ?? Body, AutoEllipsis = true };
            parent.Controls.Add(l);
            return l;
        }

        public static Button Button(Control parent, string text, int x, int y, int w = 96, int h = 28)
        {
            var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.System };
            parent.Controls.Add(b);
            return b;
        }

        public static TextBox TextBox(Control parent, int x, int y, int w, int h = 24, bool multi = false)
        {
            var t = new TextBox { Left = x, Top = y, Width = w, Height = h, Multiline = multi };
            if (multi) t.ScrollBars = ScrollBars.Vertical;
            parent.Controls.Add(t);
            return t;
        }

        /// <summary>Run a UI update back on a form's own thread.</summary>
        public static void OnUi(Control c, Action a)
        {
            try
            {
                if (c == null || c.IsDisposed) return;
                // IsDisposed is checked again inside the posted delegate because the form can
                // close between posting and running; the outer catch covers BeginInvoke throwing
                // once the handle is gone.
                if (c.InvokeRequired) c.BeginInvoke((MethodInvoker)(() => { if (!c.IsDisposed) Safe(a); }));
                else Safe(a);
            }
            catch { }
        }

        private static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { BrinoviaAddin.Log?.Error("UI update failed", e); }
        }
    }

    /// <summary>Sign in: email -> 6-digit code -> BRINOVIA.</summary>
    public class SignInForm : Form
    {
        private readonly TextBox _email, _code;
        private readonly Button _send, _signIn, _cancel;
        private readonly Label _status;

        public SignInForm()
        {
            Ui.Style(this, "Sign in to BRINOVIA", 380, 250);

            Ui.Label(this, "Sign in to BRINOVIA", 16, 14, 340, 24, Ui.Title);
            Ui.Label(this, "Email", 16, 50, 340);
            _email = Ui.TextBox(this, 16, 70, 240);
            _email.Text = BrinoviaAddin.Settings.Email;
            _send = Ui.Button(this, "Send code", 264, 68, 96);
            Ui.Label(this, "6-digit code from your email", 16, 106, 340);
            _code = Ui.TextBox(this, 16, 126, 120);
            _code.MaxLength = 12;
            _code.Enabled = false;
            _signIn = Ui.Button(this, "Sign in", 144, 124, 96);
            _signIn.Enabled = false;
            _status = Ui.Label(this, "", 16, 164, 348, 40);
            _status.ForeColor = Color.DimGray;
            _cancel = Ui.Button(this, "Cancel", 268, 210, 96);
            _cancel.DialogResult = DialogResult.Cancel;
            CancelButton = _cancel;
            // Enter first sends the code; once a code has been sent, AcceptButton moves to Sign
            // in.
            AcceptButton = _send;

            // In a WinForms click handler the code after await resumes on the UI thread, so
            // controls are set directly.
            _send.Click += async (s, e) =>
            {
                Busy(true, "Sending a code...");
                try
                {
                    var msg = await BrinoviaAddin.Session.SendCodeAsync(_email.Text);
                    _status.Text = msg;
                    // The code box and Sign in stay enabled after a failed sign-in, and Send code
                    // can be pressed again to request a new code.
                    _code.Enabled = _signIn.Enabled = true;
                    AcceptButton = _signIn;
                    _code.Focus();
                }
                catch (Exception ex) { _status.Text = ex.Message; BrinoviaAddin.Log.Warn("Send code failed: " + ex.Message); }
                finally { Busy(false); }
            };
            _signIn.Click += async (s, e) =>
            {
                Busy(true, "Signing in...");
                try
                {
                    await BrinoviaAddin.Session.VerifyAsync(_email.Text, _code.Text);
                    // Sign-in success closes the form, so the finally block checks IsDisposed
                    // before calling Busy.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex) { _status.Text = ex.Message; BrinoviaAddin.Log.Warn("Sign-in failed: " + ex.Message); }
                finally { if (!IsDisposed) Busy(false); }
            };
        }

        private void Busy(bool busy, string text = null)
        {
            if (IsDisposed) return;
            UseWaitCursor = busy;
            _send.Enabled = !busy;
            // Sign in is enabled again only when the code box is enabled, which happens only after
            // a code was sent successfully; a null text keeps any error message already shown.
            _signIn.Enabled = !busy && _code.Enabled;
            if (text != null) _status.Text = text;
        }
    }
}
