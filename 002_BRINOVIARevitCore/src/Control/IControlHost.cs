using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Api;

namespace BRINOVIA.Revit.Core.Control
{

    /// <summary>The host side of the control surface: everything that must run
    /// inside Revit. The loop owns polling, cancellation and timing.</summary>
    public interface IControlHost
    {
        /// <summary>Current project state.</summary>
        HostSnapshot Snapshot();

        /// <summary>Whether the host is busy; sent with the heartbeat.</summary>
        bool IsBusy { get; }

        /// <summary>Carry out a command and report the outcome. 'workDir' is a working
        /// directory the host may use for a temp screenshot, and is removed
        /// afterwards.</summary>
        Task<ExecutedCommand> ExecuteAsync(ClaimedCommand cmd, string workDir, CancellationToken ct);
    }
}
