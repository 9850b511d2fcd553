using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Control
{
    /// <summary>What a host's ExecuteAsync returns: the command's outcome plus the
    /// path of the screenshot it captured (null when none was taken).</summary>
    public class ExecutedCommand
    {
        /// <summary>
        /// A null Result is turned into a failure by the loop.
        /// </summary>
        public CommandResult Result;
        public string ScreenshotPath;
    }
}
