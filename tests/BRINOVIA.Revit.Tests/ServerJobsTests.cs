/*
 * End-to-end tests that drive the core library against a real local Server provided by
 * ServerFixture. They cover sign-in and token refresh, the ControlLoop that claims queued commands
 * and reports results, and RenderJob. Each test class builds its fixture in a field and disposes
 * it, and xUnit creates the class anew for each test, so every test gets a fresh server, port and
 * temp directory. Work is queued through Server.Command text lines, and outcomes are checked in
 * the server's captured console output. The sleepers passed in return completed tasks, so waits
 * cost no time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Auth;
using BRINOVIA.Revit.Core.Control;
using BRINOVIA.Revit.Core.Render;
using Xunit;

namespace BRINOVIA.Revit.Tests
{
    public class SignInTests : IDisposable
    {
        readonly ServerFixture _f = new ServerFixture();

        [Fact]
        public async Task CodeFromTheServerSignsInAndAnAuthedCallWorks()
        {
            await _f.SignInAsync();
            Assert.True(_f.Settings.SignedIn);
            Assert.Equal("ann@studio.test", _f.Settings.Email);
            _f.Server.Command("project Villa");
            var projects = await BrinoviaApi.ProjectsAsync(_f.Session);
            Assert.Equal("Villa  (Stand-in team)", projects.Single().ToString());
        }

        [Fact]
        public async Task WrongCodeIsRefused()
        {
            await _f.Session.SendCodeAsync("bob@studio.test");
            var code = _f.LastCode("bob@studio.test");
            // Sends a code that must differ from the issued one: if the server happened to issue
            // 000000, 111111 is sent instead.
            var e = await Assert.ThrowsAsync<AuthException>(() => _f.Session.VerifyAsync("bob@studio.test", code == "000000" ? "111111" : "000000"));
            Assert.Contains("Invalid or expired code", e.Message);
            Assert.False(_f.Settings.SignedIn);
        }

        [Fact]
        public async Task ExpiredAccessRefreshesOnceThenARefusedRefreshSignsOut()
        {
            await _f.SignInAsync();
            var before = _f.Settings.Access;
            // After the server drops access tokens, the next API call has to refresh, so a new
            // access token ends up in Settings.
            _f.Server.ExpireAccessTokens();
            await BrinoviaApi.ProjectsAsync(_f.Session);
            Assert.NotEqual(before, _f.Settings.Access);

            // With the refresh token revoked as well, the refresh is refused, the call throws
            // AuthException, and the settings end up signed out.
            _f.Server.ExpireAccessTokens();
            _f.Server.RevokeRefreshTokens();
            await Assert.ThrowsAsync<AuthException>(() => BrinoviaApi.ProjectsAsync(_f.Session));
            Assert.False(_f.Settings.SignedIn);
        }

        public void Dispose() => _f.Dispose();
    }

    public class ControlLoopTests : IDisposable
    {
        /// <summary>
        /// Host double that records the claimed command and answers with a success result plus a
        /// red 40x30 PNG written into the given work directory.
        /// </summary>
        class Host : IControlHost
        {
            public ClaimedCommand Got;
            public HostSnapshot Snapshot() => new HostSnapshot { HasModel = true, ModelName = "House.rvt", ProjectUuid = "p-1" };
            public bool IsBusy => false;
            public Task<ExecutedCommand> ExecuteAsync(ClaimedCommand cmd, string workDir, CancellationToken ct)
            {
                Got = cmd;
                var shot = ServerFixture.Image(Path.Combine(workDir, "s.png"), 40, 30, Color.Red, ImageFormat.Png);
                return Task.FromResult(new ExecutedCommand { Result = CommandResult.Success("Did " + cmd.Kind), ScreenshotPath = shot });
            }
        }

        readonly ServerFixture _f = new ServerFixture();
        readonly Host _host = new Host();
        /// <summary>
        /// The sleeper returns at once, so any delay the loop asks for costs nothing.
        /// </summary>
        ControlLoop Loop() => new ControlLoop(_f.Session, _f.Settings, _host, sleeper: _ => Task.CompletedTask);

        [Fact]
        public async Task QueuedCommandReachesTheHostAndItsResultTheServer()
        {
            await _f.SignInAsync();
            _f.Server.Command("project Villa");
            _f.Server.Command("list_components {\"query\":\"desk\"}");
            var loop = Loop();
            // One tick claims the single queued command, runs it on the host and posts its result.
            // The second TickAsync at the end returns null because nothing is left in the queue.
            var cmd = await loop.TickAsync();
            Assert.Equal("list_components", _host.Got.Kind);
            Assert.Equal("desk", (string)_host.Got.Params["query"]);
            Assert.False(string.IsNullOrEmpty(_host.Got.ProjectUuid));
            Assert.Contains("model: House.rvt project: p-1", _f.Printed);
            Assert.Contains("ok\n  summary: Did list_components", _f.Printed.Replace("\r", ""));
            // The host's screenshot must arrive on the server as exactly one stored file.
            Assert.True(Directory.GetFiles(Path.Combine(_f.Server.Dir, "screenshots")).Length == 1);
            Assert.Equal(1, loop.CommandsRun);
            Assert.Null(await loop.TickAsync());
        }

        [Fact]
        public async Task ControlOffAndUnknownKindFailWithoutTheHost()
        {
            await _f.SignInAsync();
            // Both failures must be reported to the server without the host ever seeing a command,
            // which is why Got stays null at the end.
            _f.Settings.ControlEnabled = false;
            _f.Server.Command("screenshot {}");
            await Loop().TickAsync();
            Assert.Contains("error: BRINOVIA control is turned off", _f.Printed);
            _f.Settings.ControlEnabled = true;
            _f.Server.Command("explode {}");
            await Loop().TickAsync();
            Assert.Contains("error: Unknown command \"explode\"", _f.Printed);
            Assert.Null(_host.Got);
        }

        [Fact]
        public async Task ExpiredSessionStopsTheLoop()
        {
            await _f.SignInAsync();
            var loop = Loop();
            _f.Server.ExpireAccessTokens();
            _f.Server.RevokeRefreshTokens();
            // Start runs the loop on its own. Because both tokens are refused, the loop should
            // stop by itself and leave the settings signed out.
            loop.Start();
            Assert.True(HostFixture.Until(() => !loop.Running));
            Assert.False(_f.Settings.SignedIn);
        }

        public void Dispose() => _f.Dispose();
    }

    public class RenderJobTests : IDisposable
    {
        readonly ServerFixture _f = new ServerFixture();

        /// <summary>
        /// Capture made from plain 64x48 sky-blue PNG and JPEG files rather than a Revit view.
        /// </summary>
        RenderCapture Capture() => new RenderCapture
        {
            PngPath = ServerFixture.Image(Path.Combine(_f.Dir, "v.png"), 64, 48, Color.SkyBlue, ImageFormat.Png),
            JpegPath = ServerFixture.Image(Path.Combine(_f.Dir, "v.jpg"), 64, 48, Color.SkyBlue, ImageFormat.Jpeg),
            Width = 64, Height = 48, ViewName = "{3D}",
        };

        /// <summary>
        /// Defaults to a sleeper that returns immediately. The cancel test passes one that cancels
        /// the token instead.
        /// </summary>
        RenderJob Job(Func<int, Task> sleeper = null) =>
            new RenderJob(_f.Session, _f.Server.BaseUrl, "pro", "warm light", "p-1", "Villa", sleeper: sleeper ?? (_ => Task.CompletedTask));

        [Fact]
        public async Task RenderCompletesWithTheImageUrl()
        {
            await _f.SignInAsync();
            var job = Job();
            var r = await job.RunAsync(Capture());
            Assert.Equal(RenderState.Done, job.State);
            // The prompt is built from the capture size and ends with the notes given to the job.
            // OpenUrl points at the studio page for this project and the returned asset.
            Assert.Contains("64x48 landscape view", job.Prompt);
            Assert.EndsWith("Designer notes for this render: warm light", job.Prompt);
            Assert.Equal(_f.Server.BaseUrl + "/studio?project=p-1&image=" + r.AssetUuid, r.OpenUrl);
            // The downloaded image must equal the uploaded PNG byte for byte, which shows the
            // server returned the same image.
            using (var http = new BRINOVIA.Revit.Core.Http.BrinoviaHttpClient("", null))
                await BrinoviaApi.DownloadAsync(http, r.Url, Path.Combine(_f.Dir, "out.png"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_f.Dir, "v.png")), File.ReadAllBytes(Path.Combine(_f.Dir, "out.png")));
        }

        [Fact]
        public async Task FailedRenderRaisesTheServersError()
        {
            await _f.SignInAsync();
            _f.Server.Command("fail renders");
            var job = Job();
            var e = await Assert.ThrowsAsync<RenderJob.RenderFailed>(() => job.RunAsync(Capture()));
            Assert.Contains("stand-in told to fail renders", e.Message);
            Assert.Equal(RenderState.Failed, job.State);
        }

        [Fact]
        public async Task CancelDuringTheWaitCancelsOnTheServer()
        {
            await _f.SignInAsync();
            var cts = new CancellationTokenSource();
            // The sleeper cancels the token the first time the job waits. RunAsync then returns
            // null rather than throwing, and the server logs a cancel for this RequestUuid.
            var job = Job(_ => { cts.Cancel(); return Task.CompletedTask; });
            Assert.Null(await job.RunAsync(Capture(), cts.Token));
            Assert.Equal(RenderState.Cancelled, job.State);
            Assert.Contains("Render " + job.RequestUuid + " cancelled", _f.Printed);
        }

        public void Dispose() => _f.Dispose();
    }
}
