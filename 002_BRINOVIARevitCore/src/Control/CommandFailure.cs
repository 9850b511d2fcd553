using System;
using System.Text.Json.Nodes;

namespace BRINOVIA.Revit.Core.Control
{

    /// <summary>An actionable failure: names what was understood and what to do next,
    /// so the server (and the person) gets a recovery path rather than a bare error.
    /// <c>Candidates</c> lists the nearest matches; <c>Details</c> carries any extra
    /// context.</summary>
    public class CommandFailure : Exception
    {
        public JsonArray Candidates { get; }
        public JsonObject Details { get; }

        public CommandFailure(string message, JsonArray candidates = null, JsonObject details = null)
            : base(message)
        {
            // Never null, so callers can serialize both without checks.
            Candidates = candidates ?? new JsonArray();
            Details = details ?? new JsonObject();
        }
    }
}
