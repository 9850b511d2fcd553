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
