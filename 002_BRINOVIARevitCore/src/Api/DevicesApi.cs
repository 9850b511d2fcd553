/*
 * Plain data holders for projects, claimed commands, heartbeat replies, generation status and
 * render submissions. Every string field starts empty and Params starts as an empty JSON object,
 * so readers can test Length without null checks. HeartbeatResponse.Command is the one exception:
 * it stays null unless it is set.
 */
using System.Text.Json.Nodes;

namespace BRINOVIA.Revit.Core.Api
{
    /// <summary>A BRINOVIA project and the team it belongs to.</summary>
    public class ProjectInfo
    {
        public string Uuid = "";
        public string Title = "";
        public string TeamUuid = "";
        public string TeamName = "";
        /// <summary>
        /// With no team name this shows the title alone; for example, Title "Tower" with TeamName
        /// "Design" gives "Tower  (Design)", with two spaces before the parenthesis.
        /// </summary>
        public override string ToString() =>
            string.IsNullOrEmpty(TeamName) ? Title : Title + "  (" + TeamName + ")";
    }

    /// <summary>One pending command claimed from a heartbeat.</summary>
    public class ClaimedCommand
    {
        public string Uuid = "";
        public string Kind = "";
        public JsonObject Params = new JsonObject();
        public string CreatedAt = "";
        public string RequestedByName = "";
        public string Host = "";
        public string ProjectUuid = "";
    }

    public class HeartbeatResponse
    {
        /// <summary>
        /// Null by default, unlike every other field in these types.
        /// </summary>
        public ClaimedCommand Command;
        public string DeviceUuid = "";
        public int OnlineWindowSeconds = 20;
        public string ProjectUuid = "";
    }

    public class GenerationStatus
    {
        public string Status = "";
        public string Url = "";
        public string AssetUuid = "";
        public string Error = "";
    }

    public class RenderSubmission
    {
        public string Uuid = "";
        public string Status = "";
    }
}
