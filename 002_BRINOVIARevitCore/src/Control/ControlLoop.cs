using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Auth;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Control
{

    /// <summary>BRINOVIA's side of control: heartbeat every 3 s and carry out whatever
    /// command the server hands back, reporting the outcome.
    ///
    /// An overlapping tick is dropped (Interlocked) rather than queued. Start only
    /// while signed in; the loop stops itself on sign-out or an expired session.
    /// No host APIs in here: IControlHost and the injected actions keep this
    /// testable without a Revit install.</summary>
    public class ControlLoop
    {
        public const int IntervalSeconds = 3;

        readonly AuthSession _session;
        readonly BrinoviaSettings _settings;
        readonly IControlHost _host;
        readonly Action<string> _log;
        readonly Action<string> _status;
        readonly Func<int, Task> _sleeper;
        readonly string _hostname;

        CancellationTokenSource _cts;
        int _inTick; // Interlocked
        bool _announced;

        /// <summary>The server's record of this device (learned at the first heartbeat).</summary>
        public string DeviceUuid { get; private set; } = "";
        public string LastError { get; private set; }
        public int OnlineWindowSeconds { get; private set; } = 20;
        public int CommandsRun { get; private set; }
        public bool Running => _cts != null;
        public bool Executing { get; private set; }

        /// <summary>A host error to send with the heartbeat (set by the host), so it
        /// shows on the device row.</summary>
        public string LastHostError { get; set; }

        public ControlLoop(AuthSession session, BrinoviaSettings settings, IControlHost host,
            Action<string> log = null, Action<string> status = null,
            string hostname = null, Func<int, Task> sleeper = null)
        {
            _session = session;
            _settings = settings;
            _host = host;
            _log = log ?? (_ => { });
            _status = status ?? (_ => { });
            _sleeper = sleeper ?? BrinoviaApi.DefaultSleeper;
            _hostname = hostname ?? SafeHostname();
        }

        static string SafeHostname()
        {
            try { return Environment.MachineName ?? "unknown"; } catch { return "unknown"; }
        }

        /// <summary>Start polling. No-op while one is already running or the user is
        /// signed out. Fire-and-forget: the loop owns its own cancellation.</summary>
        public void Start()
        {
            if (Running) return;
            if (!_session.SignedIn) { Log("BRINOVIA Control: not signed in; not polling"); return; }
            var cts = new CancellationTokenSource();
            // The token is captured locally so a Stop followed by a new Start cancels only the old
            // loop, not the new one.
            _cts = cts;
            _announced = false;
            Log("BRINOVIA Control: listening for commands (every " + IntervalSeconds + " s)");
            Task.Run(async () =>
            {
                // The loop exits only through cancellation; TickAsync catches its own errors, so a
                // failed heartbeat just waits for the next tick.
                while (!cts.IsCancellationRequested)
                {
                    await TickAsync(cts.Token).ConfigureAwait(false);
                    // Waiting after the tick means a slow command pushes the next heartbeat back
                    // rather than piling ticks up.
                    try { await Task.Delay(TimeSpan.FromSeconds(IntervalSeconds), cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            });
        }

        /// <summary>Stop polling. Safe to call from any state.</summary>
        public void Stop(string reason = null)
        {
            // Clearing the field before cancelling makes Running false at once, so Start may begin
            // a fresh loop straight away and a second Stop is a no-op.
            var cts = _cts;
            _cts = null;
            if (cts == null) return;
            try { cts.Cancel(); } catch { }
            Log("BRINOVIA Control: stopped" + (reason == null ? "" : " (" + reason + ")"));
        }

        /// <summary>The heartbeat body for the current model and busy state; the host
        /// supplies the snapshot.</summary>
        public JsonObject HeartbeatPayload(HostSnapshot snap, bool busy)
        {
            var b = new JsonObject
            {
                ["device_key"] = _settings.DeviceKey,
                ["host"] = "revit",
                ["hostname"] = _hostname,
                ["platform"] = "win",
                ["sketchup_version"] = (snap != null ? snap.RevitVersion : null) ?? "",
                ["extension_version"] = "0.1.0",
                ["model_name"] = snap != null && snap.HasModel ? snap.ModelName : "",
                ["model_path_hash"] = snap != null && snap.HasModel ? snap.ModelPathHash : "",
                ["project_uuid"] = snap != null && !string.IsNullOrEmpty(snap.ProjectUuid) ? snap.ProjectUuid : null,
                ["control_enabled"] = _settings.ControlEnabled,
                ["busy"] = busy,
            };
            // A host error takes priority over the loop's own error; either is cut to 500
            // characters.
            var err = LastHostError ?? LastError;
            if (!string.IsNullOrEmpty(err)) b["last_error"] = err.Length > 500 ? err.Substring(0, 500) : err;
            return b;
        }

        /// <summary>One poll: announce, and carry out whatever comes back. Public for
        /// tests and for a manual "run now" path.</summary>
        public async Task<ClaimedCommand> TickAsync(CancellationToken ct = default)
        {
            // A tick from the loop and a manual "run now" can overlap; the second caller gets null
            // at once instead of a duplicate heartbeat.
            if (Interlocked.Exchange(ref _inTick, 1) == 1) return null;
            try
            {
                if (!_session.SignedIn) { Stop("signed out"); return null; }
                HostSnapshot snap = null;
                bool busy = false;
                // Snapshot and IsBusy failures are ignored so a host fault still lets the
                // heartbeat go out, with an empty model and busy false.
                try { snap = _host.Snapshot(); } catch { }
                try { busy = _host.IsBusy; } catch { }

                var hb = await BrinoviaApi.HeartbeatAsync(_session, HeartbeatPayload(snap, busy), ct).ConfigureAwait(false);
                // An empty uuid from the server keeps the one learned earlier.
                if (!string.IsNullOrEmpty(hb.DeviceUuid)) DeviceUuid = hb.DeviceUuid;
                OnlineWindowSeconds = hb.OnlineWindowSeconds;
                // Reaching this line means the heartbeat got through, so any earlier error is
                // cleared and the device is announced once.
                Recovered();

                var cmd = hb.Command;
                if (cmd == null) return null;
                // Busy is only reported to the server; the command is not refused or delayed.
                if (busy) Log("BRINOVIA Control: command " + cmd.Kind + " arrived while busy; running it anyway");
                await HandleCommandAsync(cmd, ct).ConfigureAwait(false);
                return cmd;
            }
            catch (AuthException e)
            {
                Log("BRINOVIA Control: " + e.Message);
                _status("BRINOVIA: session expired. Sign in again from the BRINOVIA tab.");
                Stop("session expired");
                return null;
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception e)
            {
                // Each distinct error is logged once; the loop keeps going.
                NoteError(e);
                return null;
            }
            finally { Interlocked.Exchange(ref _inTick, 0); }
        }

        /// <summary>Validate, dispatch to the host, and report the outcome. Control
        /// turned off or an unknown kind fails without touching Revit; a
        /// CommandFailure carries its candidates into the result; an unexpected host
        /// error fails the same way rather than killing the loop. A failure to report
        /// is logged and swallowed. Public so tests can drive a command without a
        /// Revit host.</summary>
        public async Task<CommandResult> HandleCommandAsync(ClaimedCommand cmd, CancellationToken ct = default)
        {
            Executing = true;
            var kind = cmd.Kind ?? "";
            var from = cmd.RequestedByName ?? "";
            var started = DateTime.UtcNow;
            Log("BRINOVIA: " + kind + (from.Length == 0 ? "" : " requested by " + from) + "...");
            _status("BRINOVIA: running " + kind + "...");

            // A fresh random folder per command keeps screenshots from different commands apart;
            // the finally block removes it.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "brinovia-control-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            CommandResult result = null;
            string screenshot = null;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                if (!_settings.ControlEnabled)
                {
                    result = CommandResult.Failure("BRINOVIA control is turned off in Revit (BRINOVIA tab > Allow BRINOVIA to control).");
                }
                else if (!CommandKinds.IsKnown(kind))
                {
                    result = CommandResult.Failure("Unknown command \"" + kind + "\". Known commands: " +
                        string.Join(", ", CommandKinds.All) + ".");
                }
                else
                {
                    try
                    {
                        var executed = await _host.ExecuteAsync(cmd, dir, ct).ConfigureAwait(false);
                        // A null ExecutedCommand or Result becomes a failure, so result is never
                        // null past this point.
                        result = (executed != null ? executed.Result : null) ?? CommandResult.Failure("Revit returned no result");
                        screenshot = executed != null ? executed.ScreenshotPath : null;
                    }
                    catch (CommandFailure cf) { result = CommandResult.From(cf); }
                    catch (AuthException) { throw; }
                    catch (Exception e) { result = CommandResult.Failure(e.GetType().Name + ": " + e.Message); }
                }
                // The duration covers validation and host execution, not the upload that follows.
                result.DurationMs = (long)(DateTime.UtcNow - started).TotalMilliseconds;

                await BrinoviaApi.PostCommandResultAsync(_session, cmd.Uuid, result.Ok, result.ToJson(),
                    result.Ok ? null : (string.IsNullOrEmpty(result.Error) ? result.Summary : result.Error),
                    screenshot, _sleeper, ct).ConfigureAwait(false);

                // Counted only once the result has been posted; a failed report does not count.
                CommandsRun++;
                if (result.Ok) { Log("BRINOVIA: " + result.Summary); _status("BRINOVIA: " + result.Summary); }
                else
                {
                    Log("BRINOVIA: " + kind + " failed: " + (result.Error ?? result.Summary));
                    _status("BRINOVIA: " + kind + " failed: " + (result.Error ?? result.Summary));
                }
                return result;
            }
            catch (AuthException) { throw; }
            catch (Exception e)
            {
                // The result could not be delivered. Keep going.
                Log("BRINOVIA: could not report " + kind + " (" + e.GetType().Name + ": " + e.Message + ")");
                _status("BRINOVIA: " + kind + " ran but the result could not be sent (" + e.Message + ")");
                // The command did run, so its result is still returned to the caller.
                return result;
            }
            finally
            {
                Executing = false;
                // Delete errors are ignored, for example a screenshot file still held open.
                try { System.IO.Directory.Delete(dir, true); } catch { }
            }
        }

        void NoteError(Exception e)
        {
            var line = e.GetType().Name + ": " + e.Message;
            // Keyed on type plus message, so a change in either logs again.
            if (LastError != line)
            {
                LastError = line;
                Log("BRINOVIA Control: heartbeat failed (" + e.Message + ")");
            }
        }

        void Recovered()
        {
            if (LastError != null) { Log("BRINOVIA Control: connected again"); LastError = null; }
            if (!_announced)
            {
                _announced = true;
                // Announced at most once per Start; _announced is reset there.
                if (!string.IsNullOrEmpty(DeviceUuid)) Log("BRINOVIA Control: connected as device " + DeviceUuid);
            }
        }

        void Log(string line) { try { _log(line); } catch { } }
    }
}
