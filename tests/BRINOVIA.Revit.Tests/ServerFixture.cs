/*
 * Starts a Server on a free loopback port and captures its console output in a StringWriter. It
 * points a BrinoviaSettings file at that server so an AuthSession can talk to it. Sign-in works by
 * asking for a code and then reading the code back out of that captured output. Everything lives
 * under a unique temp directory, which Dispose removes after stopping the server.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Auth;
using BRINOVIA.Revit.Core.Http;
using BrinoviaServerStub;

namespace BRINOVIA.Revit.Tests
{
    /// <summary>The server stand-in on a free loopback port, with a signed-in session against it.</summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "brinovia-test-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Console = new StringWriter();
        public readonly Server Server;
        public readonly BrinoviaSettings Settings;
        public readonly AuthSession Session;

        public ServerFixture()
        {
            // Binding to port 0 makes the OS pick a free port. The listener is stopped only so the
            // Server can bind that same number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server = new Server(Path.Combine(Dir, "server"), port, Console);
            Server.Start();
            Settings = new BrinoviaSettings(Path.Combine(Dir, "revit.json"));
            Settings.Set("api_base", Server.BaseUrl);
            Settings.Set("web_base", Server.BaseUrl);
            Session = new AuthSession(Settings, new BrinoviaHttpClient(Server.BaseUrl, null, "tests"));
        }

        /// <summary>
        /// Each read returns everything written so far, so callers re-read it to see new output.
        /// </summary>
        public string Printed { get { lock (Console) return Console.ToString(); } }

        /// <summary>
        /// Escapes the email for the regex and returns the six digits of the last match, so a
        /// resent code wins over an earlier one. Last throws if no code was printed for that email.
        /// </summary>
        public string LastCode(string email) =>
            Regex.Matches(Printed, "Sign-in code for " + Regex.Escape(email) + ": (\\d{6})").Cast<Match>().Last().Groups[1].Value;

        public async Task SignInAsync(string email = "ann@studio.test")
        {
            await Session.SendCodeAsync(email);
            await Session.VerifyAsync(email, LastCode(email));
        }

        /// <summary>Waits until the console shows <paramref name="text"/>.</summary>
        public bool WaitFor(string text, int ms = 10000)
        {
            // Polls every 50 ms until the text appears or the time runs out, and returns false on
            // timeout instead of throwing.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { if (Printed.Contains(text)) return true; Thread.Sleep(50); }
            return false;
        }

        /// <summary>
        /// Writes a w by h image filled with one colour, creating the folder first, and returns the
        /// path so callers can use it inline.
        /// </summary>
        public static string Image(string path, int w, int h, Color c, ImageFormat format)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(c);
                bmp.Save(path, format);
            }
            return path;
        }

        public void Dispose()
        {
            Server.Stop();
            // Delete errors are swallowed so that a leftover file cannot fail the test during
            // disposal.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
