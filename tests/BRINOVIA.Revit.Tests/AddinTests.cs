using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using BRINOVIA.Revit.UI;
using Xunit;

namespace BRINOVIA.Revit.Tests
{
    public class AddinStartTests : IDisposable
    {
        readonly HostFixture _f = new HostFixture();

        [Fact]
        public void StartupBuildsTheRibbonAndShutdownStopsTheLoop()
        {
            var panels = _f.Ui(() => _f.Host.UIControlled.Panels.Select(p => p.Name + ":" + string.Join(",", p.Items.Select(i => i.ItemText.Replace("\n", " ")))).ToList());
            Assert.Equal(new[]
            {
                "Account:Sign in,Choose project", "Model:Sync now,Render view,Open in BRINOVIA",
                "Control:BRINOVIA control On", "Help:Open BRINOVIA log",
            }, panels);
            Assert.Equal("Project1.rvt", BrinoviaAddin.Snapshot().ModelName);
            Assert.Contains("BRINOVIA ready (signed out)", File.ReadAllText(BrinoviaAddin.Log.Path));
            _f.SignIn();
            Assert.True(BrinoviaAddin.Control.Running);
            _f.Ui(() => _f.Host.Close());
            Assert.False(BrinoviaAddin.Control.Running);
            Assert.Contains("BRINOVIA stopped", File.ReadAllText(BrinoviaAddin.Log.Path));
        }

        public void Dispose() => _f.Dispose();
    }
}

namespace BRINOVIA.Revit.Tests
{
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using BRINOVIA.Revit.Core.Util;
    using BRINOVIA.Revit.Infra;

    public class RibbonJobTests : IDisposable
    {
        readonly HostFixture _f = new HostFixture();

        static TextBox Box(Form f, int i) => f.Controls.OfType<TextBox>().ElementAt(i);
        static Button Btn(Form f, string text) => f.Controls.OfType<Button>().First(b => b.Text == text);

        [Fact]
        public void SignInWithTheServersCodeThenSignOut()
        {
            _f.PressLater("brinovia_signin");
            var form = _f.WaitForForm<SignInForm>();
            _f.Ui(() => { Box(form, 0).Text = "ann@studio.test"; Btn(form, "Send code").PerformClick(); });
            Assert.True(_f.Server.WaitFor("Sign-in code for ann@studio.test"));
            Assert.True(HostFixture.Until(() => _f.Ui(() => Box(form, 1).Enabled)));
            _f.Ui(() => { Box(form, 1).Text = _f.Server.LastCode("ann@studio.test"); Btn(form, "Sign in").PerformClick(); });
            Assert.True(HostFixture.Until(() => _f.Ui(() => _f.Host.ButtonText("brinovia_signin")) == "Sign out"));
            Assert.True(BrinoviaAddin.Control.Running);
            Assert.True(_f.Server.WaitFor("model: Project1.rvt"));

            _f.PressLater("brinovia_signin");
            Assert.Contains("Signed in to BRINOVIA as ann@studio.test", _f.AnswerMessageBox("Yes"));
            Assert.True(HostFixture.Until(() => _f.Ui(() => _f.Host.ButtonText("brinovia_signin")) == "Sign in"));
            Assert.False(BrinoviaAddin.Settings.SignedIn);
            Assert.False(BrinoviaAddin.Control.Running);
        }

        [Fact]
        public void WrongCodeStaysOnTheForm()
        {
            _f.PressLater("brinovia_signin");
            var form = _f.WaitForForm<SignInForm>();
            _f.Ui(() => { Box(form, 0).Text = "bob@studio.test"; Btn(form, "Send code").PerformClick(); });
            Assert.True(HostFixture.Until(() => _f.Ui(() => Box(form, 1).Enabled)));
            _f.Ui(() => { Box(form, 1).Text = "999999x"; Btn(form, "Sign in").PerformClick(); });
            Assert.True(HostFixture.Until(() => _f.Ui(() => form.Controls.OfType<Label>().Any(l => l.Text.Contains("Invalid or expired code")))));
            _f.Ui(() => form.Close());
            Assert.False(BrinoviaAddin.Settings.SignedIn);
        }

        [Fact]
        public void OpenInBrinoviaNeedsALinkThenOpensTheProjectPage()
        {
            _f.PressLater("brinovia_open");
            Assert.Contains("not linked to a BRINOVIA project", _f.AnswerMessageBox());
            _f.Ui(() => ProjectLink.Write(_f.Host.Doc, "p-42", "Villa"));
            // No browser here: the command's own fallback shows the link to open.
            _f.PressLater("brinovia_open");
            Assert.Contains(_f.Server.Server.BaseUrl + "/projects/p-42", _f.AnswerMessageBox());
        }

        [Fact]
        public void ControlOffRefusesChatCommandsAndOnAgainRuns()
        {
            _f.SignIn();
            _f.PressLater("brinovia_control");
            Assert.Contains("BRINOVIA control is OFF", _f.AnswerMessageBox());
            Assert.True(HostFixture.Until(() => _f.Ui(() => _f.Host.ButtonText("brinovia_control")) == "BRINOVIA control\nOff"));
            _f.Server.Server.Command("list_components {}");
            Assert.True(_f.Server.WaitFor("error: BRINOVIA control is turned off"));
            _f.PressLater("brinovia_control");
            Assert.Contains("BRINOVIA control is ON", _f.AnswerMessageBox());
            _f.Server.Server.Command("list_components {}");
            Assert.True(_f.Server.WaitFor("summary: 0 elements in the model"));
        }

        [Fact]
        public void OpenLogOpensTheLogFile()
        {
            _f.Ui(() => _f.Host.Press("brinovia_log"));
            Assert.True(HostFixture.Until(() => _f.Opened.Contains(BrinoviaAddin.Log.Path)));
            Assert.StartsWith(Logger.DefaultDir(), BrinoviaAddin.Log.Path);
            Assert.StartsWith(_f.Server.Dir, BrinoviaAddin.Log.Path);
        }

        public void Dispose() => _f.Dispose();
    }
}
