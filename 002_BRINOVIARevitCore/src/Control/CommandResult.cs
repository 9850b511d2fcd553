/*
 * Holds one command's outcome and serializes it to the wire object. Success and Failure fill
 * non-null defaults for summary, details and candidates, and From turns a thrown CommandFailure
 * into a failure result that keeps its candidates and details.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace BRINOVIA.Revit.Core.Control {
  // The result a command reports back; ToJson emits its fixed wire keys.
  public class CommandResult {
    public bool Ok;
    public string Summary = "", Error;
    public JsonObject Details = new JsonObject();
    public List<string> Warnings = new List<string>();
    public JsonArray Candidates = new JsonArray();
    public long? DurationMs;

    public static CommandResult Success(string summary, JsonObject details = null,
                                        IEnumerable<string> warnings = null, JsonArray candidates = null) {
      var r = new CommandResult { Ok = true, Summary = summary ?? "", Details = details ?? new JsonObject(), Candidates = candidates ?? new JsonArray() };
      // Empty and duplicate warnings are dropped, and the first occurrence keeps its place.
      if (warnings != null) foreach (var w in warnings) if (!string.IsNullOrEmpty(w) && !r.Warnings.Contains(w)) r.Warnings.Add(w);
      return r;
    }
    public static CommandResult Failure(string message, JsonArray candidates = null, JsonObject details = null) =>
      new CommandResult { Ok = false, Summary = message ?? "", Error = message ?? "", Details = details ?? new JsonObject(), Candidates = candidates ?? new JsonArray() };
    public static CommandResult From(CommandFailure f) => Failure(f.Message, f.Candidates, f.Details);

    public JsonObject ToJson() {
      var result = new JsonObject {
        ["ok"] = Ok,
        ["summary"] = Summary,
        ["details"] = Details ?? new JsonObject(),
        ["warnings"] = new JsonArray(Warnings.ConvertAll(w => (JsonNode)JsonValue.Create(w)).ToArray()),
        ["candidates"] = Candidates ?? new JsonArray()
      };
      // The error key appears only on failures and falls back to Summary when Error is null.
      if (!Ok) result["error"] = Error ?? Summary;
      // duration_ms is written only when a duration was set.
      if (DurationMs.HasValue) result["duration_ms"] = DurationMs.Value;
      return result;
    }
  }
}
