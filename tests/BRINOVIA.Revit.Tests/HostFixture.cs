using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BRINOVIA.Revit;
using RevitHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRINOVIA.Revit.Tests
{
    /// <summary>
    /// The server stand-in, and the Revit stand-in running the add-in from its manifest on its own
    /// UI thread, with settings and log in a folder of their own.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public readonly ServerFixture Server = new ServerFixture();
        public readonly string Bin = Path.GetDirectoryName(typeof(HostFixture).Assembly.Location);
        public HostForm Host;
        static Form _keeper;

        static Form Keeper
        {
            get
            {
                if (_keeper != null) return _keeper;
                var made = new ManualResetEventSlim();
                var t = new Thread(() =>
                {
                    _keeper = new Form { ShowInTaskbar = false, Opacity = 0, Size = new System.Drawing.Size(1, 1) };
                    _keeper.Load += (s, e) => made.Set();
                    Application.Run(_keeper);
                }) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                made.Wait(30000);
                return _keeper;
            }
        }

        public HostFixture() : this(null) { }

        public HostFixture(string model)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Server.Dir, "config"));
            Environment.SetEnvironmentVariable("BRINOVIA_API_BASE", Server.Server.BaseUrl);
            Environment.SetEnvironmentVariable("BRINOVIA_WEB_BASE", Server.Server.BaseUrl);
            // A stand-in for Notepad: it records what it was asked to open.
            var tools = Directory.CreateDirectory(Path.Combine(Server.Dir, "tools")).FullName;
            foreach (var t in new[] { "notepad.exe" })
            {
                File.WriteAllText(Path.Combine(tools, t), "#!/bin/sh\necho \"$@\" >> \"" + Path.Combine(tools, "opened.txt") + "\"\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(tools, t) + "\"").WaitForExit();
            }
            Environment.SetEnvironmentVariable("PATH", tools + ":" + Environment.GetEnvironmentVariable("PATH"));
            // One UI thread for the whole test run, as Revit has: each fixture opens a new Revit window on it.
            var ready = new ManualResetEventSlim();
            Keeper.Invoke((MethodInvoker)(() =>
            {
                Host = new HostForm(Path.Combine(Bin, "BRINOVIA.addin"), model);
                Host.Shown += (s, e) => ready.Set();
                Host.Show();
            }));
            Assert.True(ready.Wait(30000), "the Revit stand-in did not start");
            Ui(() => { });
        }

        public string Opened => File.Exists(Path.Combine(Server.Dir, "tools", "opened.txt")) ? File.ReadAllText(Path.Combine(Server.Dir, "tools", "opened.txt")) : "";

        public T Ui<T>(Func<T> f) => (T)Host.Invoke(f);
        public void Ui(Action a) => Host.Invoke(a);
        public Document Doc => Ui(() => Host.Doc);

        /// <summary>Presses a button without waiting, for commands that open a modal dialog.</summary>
        public void PressLater(string name) => Host.Post(() => Host.Press(name));

        /// <summary>Signs the add-in in the way SignInForm does: the code the server printed, then OnSignedIn.</summary>
        public void SignIn(string email = "ann@studio.test")
        {
            BrinoviaAddin.Session.SendCodeAsync(email).Wait();
            BrinoviaAddin.Session.VerifyAsync(email, Server.LastCode(email)).Wait();
            Ui(BrinoviaAddin.OnSignedIn);
        }

        public T WaitForForm<T>(Func<T, bool> match = null, int ms = 15000) where T : Form
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                var f = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (match == null || match(x))));
                if (f != null) return f;
                Thread.Sleep(50);
            }
            throw new TimeoutException("No " + typeof(T).Name + " opened");
        }

        /// <summary>The open message box: its text, closed with the button whose label holds <paramref name="button"/>.</summary>
        public string AnswerMessageBox(string button = "OK", int ms = 15000)
        {
            var box = WaitForForm<Form>(f => f.GetType().Name == "MessageBoxForm", ms);
            return Ui(() =>
            {
                var text = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(fi => fi.FieldType == typeof(string)).Select(fi => (string)fi.GetValue(box)).FirstOrDefault(s => !string.IsNullOrEmpty(s) && s != box.Text) ?? "";
                var b = box.Controls.OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "").Contains(button));
                if (b != null) b.PerformClick(); else box.Close();
                return text;
            });
        }

        public static bool Until(Func<bool> ok, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { if (ok()) return true; Thread.Sleep(50); }
            return false;
        }

        public void Dispose()
        {
            try
            {
                // Dialogs first (each closes its own modal loop), then Revit.
                for (int i = 0; i < 5 && Ui(() => Application.OpenForms.OfType<Form>().Any(x => x != Host && x != _keeper)); i++)
                {
                    Host.Post(() => { foreach (var x in Application.OpenForms.OfType<Form>().Where(x => x != Host && x != _keeper).ToList()) x.Close(); });
                    Thread.Sleep(200);
                }
                Ui(() => Host.Close());
            }
            catch (Exception) { }
            Server.Dispose();
        }
    }
}
