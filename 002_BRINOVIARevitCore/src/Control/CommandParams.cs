/*
 * Turns the loosely shaped JSON parameters of a wire command into typed parameter objects, or
 * throws CommandFailure with a message meant for the sender. Parse is the entry point: it
 * substitutes an empty object for null parameters, scans the whole payload with CheckNoCode, then
 * dispatches on the command kind to one builder. The builders share small readers (S,
 * OptionalText, Point3 and PointXY over TryPoint, RequireTarget over TargetResolver.Normalize) and
 * check values against the limits declared at the top. A builder either returns a fully checked
 * object or throws, so callers never see a half-filled one.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Control {
  public static class CommandParams {
    /// <summary>
    /// DefaultListLimit also caps the number of floor outline points in CreateFloor; MaxListLimit
    /// is the upper bound accepted for list_components' limit.
    /// </summary>
    public const int DefaultListLimit = 200, MaxListLimit = 1000, ScreenshotWidth = 1600;
    // Plan coordinates / heights are inches.
    public const double MaxPlanCoordIn = 500000, MaxWallHeightIn = 12000;
    /// <summary>
    /// Preset lowercases its input before matching, so entries here must stay lowercase; the list
    /// is also echoed in the error message.
    /// </summary>
    public static readonly string[] ViewPresets = { "current", "top", "front", "back", "left", "right", "iso" };
    /// <summary>
    /// PlaceComponent falls back to "right" when no side is given, so that entry must stay in this
    /// list.
    /// </summary>
    public static readonly string[] Sides = { "left", "right", "front", "back" };

    /// <summary>
    /// Returns null when J.IsBlank is true for the node, otherwise the node's text trimmed;
    /// builders treat null as "not given".
    /// </summary>
    static string S(JsonObject p, string key) {
      var node = p[key];
      return J.IsBlank(node) ? null : J.Str(node).Trim();
    }

    // The protocol is data for a fixed set of actions; reject any payload dragging code along.
    static readonly string[] CodeKeys = { "ruby", "code", "script", "eval", "exec", "system", "csharp", "python" };
    /// <summary>
    /// Walks objects and arrays recursively and inspects keys only, so a string value such as
    /// "eval" passes while a key " Eval " fails after trimming and lowercasing. Recursion stops
    /// once depth exceeds 8.
    /// </summary>
    public static void CheckNoCode(JsonNode node, int depth = 0) {
      if (depth > 8 || node == null) return;
      var obj = node as JsonObject;
      if (obj != null) {
        foreach (var kv in obj) {
          if (CodeKeys.Contains(kv.Key.Trim().ToLowerInvariant()))
            throw new CommandFailure("BRINOVIA commands are data for a fixed set of actions; code is never accepted.");
          CheckNoCode(kv.Value, depth + 1);
        }
      } else if (node is JsonArray arr) {
        foreach (var c in arr) CheckNoCode(c, depth + 1);
      }
    }

    /// <summary>
    /// Needs exactly three numbers, as an array or as an object with x, y and z; a null node fails
    /// and produces this message.
    /// </summary>
    public static Pt Point3(JsonNode v, string label) {
      Pt p;
      if (TryPoint(v, 3, out p)) return p;
      throw new CommandFailure("`" + label + "` must be [x, y, z] in inches.");
    }

    /// <summary>
    /// Accepts two or three values and range-checks only X and Y, e.g. {"x": 600000, "y": 0} fails
    /// with the units hint.
    /// </summary>
    public static Pt PointXY(JsonNode v, string label) {
      Pt p;
      if (!TryPoint(v, 2, out p)) throw new CommandFailure("`" + label + "` must be {\"x\": number, \"y\": number} in inches.");
      if (Math.Abs(p.X) > MaxPlanCoordIn || Math.Abs(p.Y) > MaxPlanCoordIn)
        throw new CommandFailure("`" + label + "` is out of range (|x|, |y| <= 500,000 inches); check the units.");
      return p;
    }

    /// <summary>
    /// Collects `count` numbers from an array or from the x/y(/z) keys of an object; any non-number
    /// makes the whole point fail. The last Pt argument is true only when a third value was
    /// collected, e.g. [10, 20] with count 2 gives (10, 20, 0, false), while {"x":1,"y":2,"z":3}
    /// gives (1, 2, 3, true).
    /// </summary>
    static bool TryPoint(JsonNode v, int count, out Pt p) {
      p = default(Pt);
      var vals = new System.Collections.Generic.List<double>();
      var arr = v as JsonArray;
      if (arr != null) {
        // An XY request also accepts a three-element array, which keeps its z.
        if (arr.Count != count && !(count == 2 && arr.Count == 3)) return false;
        foreach (var n in arr) { double d; if (!J.TryNumber(n, out d)) return false; vals.Add(d); }
      } else if (v is JsonObject obj) {
        foreach (var k in new[] { "x", "y", "z" }.Take(count)) {
          double d; if (!J.TryNumber(obj[k], out d)) return false; vals.Add(d);
        }
        // An optional z in the object form is appended only when numeric; a non-numeric z is
        // ignored rather than failing.
        if (count == 2 && J.TryNumber(obj["z"], out var z)) vals.Add(z);
      } else return false;
      // Reaching here means vals holds at least `count` entries, so indexes 0 and 1 are present.
      p = new Pt(vals[0], vals[1], vals.Count > 2 ? vals[2] : 0, vals.Count > 2);
      return true;
    }

    /// <summary>
    /// The JsonObject indexer gives null both for a missing key and for an explicit JSON null, so
    /// either one throws here.
    /// </summary>
    static JsonObject RequireTarget(JsonObject p, string key) {
      var node = p[key];
      if (node == null) throw new CommandFailure("A command needs `" + key + "` naming what to act on (e.g. {\"name\": \"Sofa\"}).");
      return TargetResolver.Normalize(node);
    }

    /// <summary>
    /// Empty or whitespace-only text counts as absent; text longer than `max` (255 by default)
    /// throws, e.g. a 300-character level name.
    /// </summary>
    static string OptionalText(JsonObject p, string key, int max = 255) {
      var node = p[key]; if (node == null) return null;
      var s = J.Str(node).Trim();
      if (s.Length == 0) return null;
      if (s.Length > max) throw new CommandFailure("`" + key + "` must be at most " + max + " characters.");
      return s;
    }

    /// <summary>
    /// Matching is case-insensitive: "Top" is returned as "top", and an unknown view throws with
    /// the allowed list.
    /// </summary>
    static string Preset(JsonObject p) {
      var view = S(p, "view"); if (view == null) return null;
      view = view.ToLowerInvariant();
      if (!ViewPresets.Contains(view)) throw new CommandFailure("`view` must be one of: " + string.Join(", ", ViewPresets) + ".");
      return view;
    }

    public static ScreenshotParams Screenshot(JsonObject p) {
      var c = new ScreenshotParams { Scene = S(p, "scene"), View = Preset(p) };
      if (p["width"] != null) {
        long w;
        // The width must be an integer from 200 to 4000 inclusive; when the key is absent, Width
        // is left unset.
        if (!J.IsInteger(p["width"], out w) || w < 200 || w > 4000) throw new CommandFailure("`width` must be a whole number of pixels, 200-4000.");
        c.Width = (int)w;
      }
      return c;
    }

    public static SetCameraParams SetCamera(JsonObject p) {
      var c = new SetCameraParams { Scene = S(p, "scene"), View = Preset(p) };
      // Giving either eye or target requires both, because Point3 on the missing one fails; up is
      // read only in this case.
      if (p["eye"] != null || p["target"] != null) {
        c.Eye = Point3(p["eye"], "eye"); c.Target = Point3(p["target"], "target");
        if (p["up"] != null) c.Up = Point3(p["up"], "up");
      }
      if (p["look_at"] != null) c.LookAt = TargetResolver.Normalize(p["look_at"]);
      // ContainsKey rather than a null check, so an explicit "perspective": null still counts as
      // given and goes through J.Truthy.
      if (p.ContainsKey("perspective")) c.Perspective = J.Truthy(p["perspective"]);
      if (p["fov"] != null) {
        double f;
        if (!J.TryNumber(p["fov"], out f) || f < 1 || f > 120) throw new CommandFailure("fov must be between 1 and 120 degrees");
        c.Fov = f;
      }
      // At least one camera setting is required; Target and Up need no check of their own because
      // they are only set together with Eye.
      if (c.Scene == null && c.View == null && c.Eye == null && c.LookAt == null && c.Perspective == null && c.Fov == null)
        throw new CommandFailure("set_camera needs one of: scene, view, eye + target, look_at (plus optional perspective, fov)");
      return c;
    }

    public static CreateSceneParams CreateScene(JsonObject p) {
      var name = S(p, "name");
      if (name == null) throw new CommandFailure("create_scene needs a name");
      return new CreateSceneParams { Name = name, Replace = J.Truthy(p["replace"]) };
    }

    public static SetTagsParams SetTags(JsonObject p) {
      var c = new SetTagsParams();
      var tags = p["tags"];
      if (tags is JsonArray arr) foreach (var t in arr) { var s = J.Str(t).Trim(); if (s.Length > 0) c.Tags.Add(s); }
      else if (tags is JsonValue) { var s = J.Str(tags).Trim(); if (s.Length > 0) c.Tags.Add(s); }
      if (c.Tags.Count == 0) throw new CommandFailure("set_tags needs tags: [category names]");
      // When the key is absent, visible defaults to true, so set_tags shows the listed categories;
      // tags may be one string or an array, and blank entries are dropped.
      c.Visible = p.ContainsKey("visible") ? J.Truthy(p["visible"]) : true;
      return c;
    }

    public static ReplaceMaterialParams ReplaceMaterial(JsonObject p) {
      var c = new ReplaceMaterialParams { Target = RequireTarget(p, "target"), All = J.Truthy(p["all"]) };
      var mat = p["material"];
      // A bare string such as "Oak" is treated as {"name": "Oak"}.
      if (mat is JsonValue) mat = new JsonObject { ["name"] = J.Str(mat) };   // bare string shorthand
      var obj = mat as JsonObject;
      if (obj == null || obj.Count == 0) throw new CommandFailure("replace_material needs material: {name | color | texture_url}");
      c.Material = new MaterialSpec {
        Name = S(obj, "name"), Color = S(obj, "color"), TextureUrl = S(obj, "texture_url"), NewName = S(obj, "new_name")
      };
      byte r, g, b;
      if (c.Material.Color != null && !Text.TryParseHexColor(c.Material.Color, out r, out g, out b))
        throw new CommandFailure("color must be '#rrggbb' (got \"" + c.Material.Color + "\")");
      // new_name alone is not enough: an object holding only new_name gets past the emptiness
      // check above and fails here.
      if (c.Material.Name == null && c.Material.Color == null && c.Material.TextureUrl == null)
        throw new CommandFailure("replace_material needs material: {name | color | texture_url}");
      return c;
    }

    public static PlaceComponentParams PlaceComponent(JsonObject p) {
      var c = new PlaceComponentParams();
      var src = p["source"];
      if (src is JsonValue) {
        var s = J.Str(src).Trim();
        src = s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
          ? new JsonObject { ["asset_url"] = s } : new JsonObject { ["definition"] = s };
      }
      var so = src as JsonObject;
      if (so == null) throw new CommandFailure("place_component needs source: {definition} (a loaded family type) or {asset_url} (.rfa)");
      // definition falls back to the "type" key and then to "family".
      c.Definition = S(so, "definition") ?? S(so, "type") ?? S(so, "family");
      c.AssetUrl = S(so, "asset_url");
      if (c.Definition == null && c.AssetUrl == null) throw new CommandFailure("place_component needs source: {definition} (a loaded family type) or {asset_url} (.rfa)");

      var pos = p["position"] as JsonObject ?? new JsonObject();
      // Position keys are looked up first inside "position" and then at the top level, so {"at":
      // [...]} and {"position": {"at": [...]}} behave the same.
      JsonNode Get(string k) => pos[k] ?? p[k];
      bool Has(string k) => Get(k) != null;
      var modes = new[] { "at", "on_top_of", "next_to", "replace" }.Where(Has).ToList();
      // Mode keys are counted across both places, e.g. "at" together with "next_to" throws; no
      // mode at all gives "origin".
      if (modes.Count > 1) throw new CommandFailure("`position` needs exactly one of: at [x,y,z], on_top_of, next_to (+ side), replace.");
      c.Mode = modes.Count == 0 ? "origin" : modes[0];
      switch (c.Mode) {
        case "at": c.At = Point3(Get("at"), "position.at"); break;
        case "on_top_of": case "replace": c.Anchor = TargetResolver.Normalize(Get(c.Mode)); break;
        case "next_to":
          c.Anchor = TargetResolver.Normalize(Get("next_to"));
          // The ?? guards a missing side before Trim.
          var side = (J.Str(Get("side")) ?? "").Trim().ToLowerInvariant();
          if (side.Length == 0) side = "right";
          if (!Sides.Contains(side)) throw new CommandFailure("side must be one of: " + string.Join(", ", Sides));
          c.Side = side;
          // A non-numeric gap is ignored rather than rejected, and so is a non-numeric
          // rotation_deg below.
          if (Get("gap") != null && J.TryNumber(Get("gap"), out var gp)) c.Gap = gp;
          break;
      }
      if (p["rotation_deg"] != null && J.TryNumber(p["rotation_deg"], out var rot)) c.RotationDeg = rot;
      c.Level = OptionalText(p, "level");
      c.Name = OptionalText(p, "name") ?? OptionalText(p, "mark");
      // Records only that a non-empty size object was sent; its contents are not parsed here.
      c.HasSize = p["size"] is JsonObject so2 && so2.Count > 0;
      return c;
    }

    public static MoveComponentParams MoveComponent(JsonObject p) {
      var c = new MoveComponentParams { Target = RequireTarget(p, "target"), All = J.Truthy(p["all"]) };
      if (p["to"] != null) c.To = Point3(p["to"], "to");
      if (p["by"] != null) c.By = Point3(p["by"], "by");
      if (p["rotate_deg"] != null && J.TryNumber(p["rotate_deg"], out var rd)) c.RotateDeg = rd;
      // to, by and rotate_deg may be combined; a rotation within 1e-12 of zero counts as absent,
      // so a payload holding only "rotate_deg": 0 throws.
      if (c.To == null && c.By == null && Math.Abs(c.RotateDeg) < 1e-12)
        throw new CommandFailure("move_component needs to: [x,y,z], by: [dx,dy,dz] or rotate_deg");
      return c;
    }

    /// <summary>
    /// Shared by delete_component, which needs only the target and the all flag.
    /// </summary>
    public static TargetParams Target(JsonObject p) =>
      new TargetParams { Target = RequireTarget(p, "target"), All = J.Truthy(p["all"]) };

    public static SetAttributesParams SetAttributes(JsonObject p) {
      var c = new SetAttributesParams { Target = RequireTarget(p, "target"), All = J.Truthy(p["all"]) };
      var attrs = p["attributes"] as JsonObject;
      if (attrs == null || attrs.Count == 0) throw new CommandFailure("set_attributes needs attributes: {\"Parameter name\": value}");
      foreach (var kv in attrs) {
        // Keys are trimmed and blank keys skipped; a JSON null value is stored as "", while
        // objects and arrays throw.
        var key = (kv.Key ?? "").Trim(); if (key.Length == 0) continue;
        if (kv.Value != null && !(kv.Value is JsonValue)) throw new CommandFailure("Attribute \"" + key + "\" must be text or a number.");
        c.Attributes.Add(new System.Collections.Generic.KeyValuePair<string, string>(key, kv.Value == null ? "" : J.Str(kv.Value)));
      }
      // Catches an attributes object whose keys were all blank.
      if (c.Attributes.Count == 0) throw new CommandFailure("set_attributes needs attributes: {\"Parameter name\": value}");
      return c;
    }

    // Attribute names -> common Revit parameter names.
    public static string RevitParameterName(string key) {
      // Matching is case-insensitive ("PRICE" gives "Cost"); any other key is returned trimmed
      // with its casing kept.
      switch ((key ?? "").Trim().ToLowerInvariant()) {
        case "price": return "Cost";
        case "url": return "URL";
        case "owner": return "Owner";
        case "status": return "Status";
        case "size": return "Size";
        default: return key.Trim();
      }
    }

    public static ListComponentsParams ListComponents(JsonObject p) {
      // A missing query becomes the empty string; limit, when given, must be an integer from 1 to
      // MaxListLimit.
      var c = new ListComponentsParams { Query = (J.Str(p["query"]) ?? "").Trim() };
      if (p["limit"] != null) {
        long lim;
        if (!J.IsInteger(p["limit"], out lim) || lim < 1 || lim > MaxListLimit) throw new CommandFailure("`limit` must be 1-1000.");
        c.Limit = (int)lim;
      }
      return c;
    }

    public static NewModelParams NewModel(JsonObject p) {
      var name = J.Str(p["name"]).Trim();
      // Text.CheckModelFileName returns an error message or null, and the check runs on the name
      // before any .rvt suffix is removed.
      var why = Text.CheckModelFileName(name, 120);
      if (why != null) throw new CommandFailure(why);
      // A trailing .rvt in any case is stripped, e.g. "House.rvt" becomes "House".
      if (name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4).Trim();
      return new NewModelParams { Name = name, Template = OptionalText(p, "template") };
    }

    public static CreateWallParams CreateWall(JsonObject p) {
      if (p["start"] == null || p["end"] == null) throw new CommandFailure("A create_wall command needs: start, end.");
      var c = new CreateWallParams { Start = PointXY(p["start"], "start"), End = PointXY(p["end"], "end") };
      // Only X and Y are compared, so endpoints that differ only in z still count as the same
      // point.
      if (Math.Abs(c.Start.X - c.End.X) < 1e-9 && Math.Abs(c.Start.Y - c.End.Y) < 1e-9)
        throw new CommandFailure("A wall's `start` and `end` must differ.");
      if (p["height"] != null) {
        // The height must lie in (0, MaxWallHeightIn]; when the key is absent, HeightIn is left
        // unset.
        if (!J.TryNumber(p["height"], out var h) || h <= 0 || h > MaxWallHeightIn) throw new CommandFailure("`height` must be a number of inches > 0 (max 12,000).");
        c.HeightIn = h;
      }
      c.Level = OptionalText(p, "level"); c.WallType = OptionalText(p, "wall_type");
      return c;
    }

    public static CreateFloorParams CreateFloor(JsonObject p) {
      var pts = p["points"] as JsonArray;
      // Bounds the raw point count before duplicates are removed; the distinct count is checked
      // again below.
      if (pts == null || pts.Count < 3 || pts.Count > DefaultListLimit)
        throw new CommandFailure("`points` must be a list of 3-200 {x, y} points (inches) outlining the floor.");
      var c = new CreateFloorParams { Level = OptionalText(p, "level"), FloorType = OptionalText(p, "floor_type") };
      for (var i = 0; i < pts.Count; i++) {
        var pt = PointXY(pts[i], "points[" + i + "]");
        // A corner within 1e-6 of the previous one is skipped, e.g.
        // (0,0),(100,0),(100,0),(100,100),(0,0) becomes (0,0),(100,0),(100,100),(0,0).
        if (c.Points.Count == 0 || !Close(c.Points[c.Points.Count - 1], pt)) c.Points.Add(pt);   // drop duplicated corners
      }
      // A closing corner equal to the first is dropped, so the example ends as three corners with
      // area 5000.
      if (c.Points.Count > 1 && Close(c.Points[0], c.Points[c.Points.Count - 1])) c.Points.RemoveAt(c.Points.Count - 1);  // drop a repeated closing corner
      if (c.Points.Count < 3) throw new CommandFailure("`points` needs at least 3 distinct corners.");
      // An outline under 1 square inch is rejected, which catches collinear points.
      if (Math.Abs(SignedArea(c.Points)) < 1) throw new CommandFailure("The floor outline has no area (are the points in a line?).");
      return c;
    }

    /// <summary>
    /// Compares X and Y only, with the same 1e-6 tolerance used for duplicate corners.
    /// </summary>
    static bool Close(Pt a, Pt b) => Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;

    /// <summary>
    /// Shoelace formula, with the last point wrapping to the first; the square
    /// (0,0),(10,0),(10,10),(0,10) gives terms 0, 100, 100, 0, so the result is 100. The sign
    /// follows the winding order, which is why callers take its absolute value.
    /// </summary>
    public static double SignedArea(System.Collections.Generic.IList<Pt> pts) {
      double sum = 0;
      for (int i = 0; i < pts.Count; i++) { var a = pts[i]; var b = pts[(i + 1) % pts.Count]; sum += a.X * b.Y - b.X * a.Y; }
      return sum / 2;
    }

    public static CreateRoomParams CreateRoom(JsonObject p) {
      if (p["point"] == null) throw new CommandFailure("A create_room command needs: point.");
      return new CreateRoomParams {
        Point = PointXY(p["point"], "point"),
        Level = OptionalText(p, "level"), Name = OptionalText(p, "name"), Number = OptionalText(p, "number")
      };
    }

    // Parse a wire command (kind + params) into its typed, validated form.
    public static object Parse(string kind, JsonObject p) {
      // Null parameters become an empty object so that builders can index safely, and CheckNoCode
      // runs before dispatch, so even sync_now payloads are scanned. Kind matching is exact and
      // case-sensitive.
      p = p ?? new JsonObject();
      CheckNoCode(p);
      switch (kind) {
        case "screenshot":        return Screenshot(p);
        case "set_camera":        return SetCamera(p);
        case "create_scene":      return CreateScene(p);
        case "set_tags":          return SetTags(p);
        case "replace_material":  return ReplaceMaterial(p);
        case "place_component":   return PlaceComponent(p);
        case "move_component":    return MoveComponent(p);
        case "delete_component":  return Target(p);
        case "set_attributes":    return SetAttributes(p);
        case "list_components":   return ListComponents(p);
        case "sync_now":          return new object();
        case "new_model":         return NewModel(p);
        case "create_wall":       return CreateWall(p);
        case "create_floor":      return CreateFloor(p);
        case "create_room":       return CreateRoom(p);
        default: throw new CommandFailure("Unknown command \"" + kind + "\". Known commands: " + string.Join(", ", CommandKinds.All) + ".");
      }
    }
  }
}
