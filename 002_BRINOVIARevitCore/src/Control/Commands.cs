using System;
using System.Collections.Generic;
using System.Linq;
using BRINOVIA.Revit.Core.Util;
using JN = System.Text.Json.Nodes;
using JO = System.Text.Json.Nodes.JsonObject;

namespace BRINOVIA.Revit.Core.Control
{
    /// <summary>Command names accepted by the bridge.</summary>
    public static class CommandKinds
    {
        public const string Screenshot = "screenshot";
        public const string SetCamera = "set_camera";
        public const string CreateScene = "create_scene";
        public const string SetTags = "set_tags";
        public const string ReplaceMaterial = "replace_material";
        public const string PlaceComponent = "place_component";
        public const string MoveComponent = "move_component";
        public const string DeleteComponent = "delete_component";
        public const string SetAttributes = "set_attributes";
        public const string ListComponents = "list_components";
        public const string SyncNow = "sync_now";
        public const string NewModel = "new_model";
        // Element creation: one command per element class.
        public const string CreateWall = "create_wall";
        public const string CreateFloor = "create_floor";
        public const string CreateRoom = "create_room";

        public static readonly string[] All =
        {
            Screenshot, SetCamera, CreateScene, SetTags, ReplaceMaterial,
            PlaceComponent, MoveComponent, DeleteComponent, SetAttributes, ListComponents, SyncNow, NewModel,
            CreateWall, CreateFloor, CreateRoom
        };

        /// Commands that do not change the model.
        public static readonly string[] ReadOnly = { Screenshot, ListComponents, SyncNow };

        /// <summary>
        /// A null kind is treated as "", which matches no command, so null is unknown rather than
        /// throwing.
        /// </summary>
        public static bool IsKnown(string kind) { return All.Contains(kind ?? ""); }
        public static bool IsReadOnly(string kind) { return ReadOnly.Contains(kind ?? ""); }
    }

    /// <summary>
    /// An (x, y, z) point in inches, Z up. The Ft properties give the same coordinates in feet.
    /// </summary>
    public struct Pt
    {
        public double X, Y, Z;
        public bool HasZ;

        /// <summary>
        /// HasZ only affects ToString; Z is still used by the Ft properties when HasZ is false.
        /// </summary>
        public Pt(double x, double y, double z = 0, bool hasZ = false)
        { X = x; Y = y; Z = z; HasZ = hasZ; }

        public double XFt { get { return Units.InchesToFeet(X); } }
        public double YFt { get { return Units.InchesToFeet(Y); } }
        public double ZFt { get { return Units.InchesToFeet(Z); } }

        public override string ToString()
        {
            // With Z the point prints in square brackets, without it in parentheses.
            return HasZ ? $"[{F(X)}, {F(Y)}, {F(Z)}]" : $"({F(X)}, {F(Y)})";
        }

        static string F(double v)
        {
            // Whole numbers print without decimals; others are rounded to two places, invariant
            // culture so the decimal separator is always a dot.
            return Math.Abs(v - Math.Round(v)) < 1e-9
                ? Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : Math.Round(v, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ScreenshotParams
    {
        public string Scene;
        public string View;
        /// <summary>
        /// Pixels; the height is not set here.
        /// </summary>
        public int Width = CommandParams.ScreenshotWidth;
    }

    public class SetCameraParams
    {
        public string Scene;
        public string View;
        public Pt? Eye, Target, Up;
        /// A target such as {"name": "..."}; the view zooms to show every match.
        public JO LookAt;
        public bool? Perspective;
        /// Vertical field of view, degrees.
        public double? Fov;
    }

    public class CreateSceneParams
    {
        public string Name;
        public bool Replace;
    }

    public class SetTagsParams
    {
        public List<string> Tags = new List<string>();
        public bool Visible = true;
    }

    public class MaterialSpec
    {
        public string Name;
        /// "#rrggbb" or "#rrggbbaa", in the authored (sRGB) space like the wire format.
        public string Color;
        public string TextureUrl;
        public string NewName;
    }

    public class ReplaceMaterialParams
    {
        /// {"name"}, {"pid"}, {"tag"}, {"material"} or {"selection": true}, as for every target.
        public JO Target;
        public MaterialSpec Material;
        /// True rewrites the model's material itself; false (the default) only paints the instances matched by
        /// Target.
        public bool All;
    }

    public class PlaceComponentParams
    {
        public string Definition; // by name (resolved through the catalog) ...
        public string AssetUrl;   // ... or directly by URL when already known
        /// <summary>
        /// "at" places at At; "on_top_of", "next_to" (with Side and Gap) and "replace" place
        /// against Anchor; "origin" when no position is given.
        /// </summary>
        public string Mode;       // "at" | "on_top_of" | "next_to" | "replace" | "origin"
        public Pt? At;
        public JO Anchor;         // a target: {"name": ...}, {"pid": ...}, ...
        public string Side = "right"; // "right" | "left" | "front" | "back"
        /// <summary>
        /// Inches, like every Pt here, not the writer's feet or meters.
        /// </summary>
        public double Gap;        // gap from the anchor face, inches
        public double RotationDeg; // rotation, degrees
        public string Level;
        public string Name;       // optional Name parameter for the instance
        public bool HasSize;      // bounding box meaningful (false for unsolved assets)
    }

    public class MoveComponentParams
    {
        public JO Target;
        /// <summary>
        /// To and By are separate optional fields; which one wins when both are set is left to the
        /// handler.
        /// </summary>
        public Pt? To, By;
        public double RotateDeg; // about world Z, degrees
        /// <summary>
        /// With All false, only a single singled-out match is meant to be acted on.
        /// </summary>
        public bool All;
    }

    public class TargetParams
    {
        public JO Target; // {"name": ...}, {"pid": ...}, {"tag": ...}, {"material": ...} or {"selection": true}
        public bool All;
    }

    public class SetAttributesParams
    {
        public JO Target;
        public bool All;
        /// Parameter name (as sent) and its value as text; "" clears.
        public List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
    }

    public class ListComponentsParams
    {
        public string Query = "";
        /// <summary>
        /// The default caps a listing at 200 entries.
        /// </summary>
        public int Limit = CommandParams.DefaultListLimit;
    }

    public class NewModelParams
    {
        /// Title for the new document; null keeps the default.
        public string Name;
        /// Project template path; null uses the default template.
        public string Template;
    }

    /// A straight wall between two points on a level, inches with Z up like every other point here.
    public class CreateWallParams
    {
        /// <summary>
        /// Start and End are inches; a conversion such as XFt is needed before the values are used
        /// as Revit feet.
        /// </summary>
        public Pt Start, End;
        /// Level name to host on; null or "" is the first level.
        public string Level;
        /// Unconnected height, inches; 0 or null is the document's default.
        public double? HeightIn;
        /// Wall type name, matching by substring; empty is the first wall type.
        public string WallType;
    }

    /// A floor outlined by its corners, inches with Z up like every other point here.
    public class CreateFloorParams
    {
        public List<Pt> Points = new List<Pt>();
        /// Level name to host on; null or "" is the first level.
        public string Level;
        /// Floor type name; null is the document's default floor type.
        public string FloorType;
    }

    /// A room with its boundary computed from the model rather than drawn: the elements enclosing the point on
    /// the level are the boundary.
    public class CreateRoomParams
    {
        public Pt Point;
        /// Level name to host on; null or "" is the first level.
        public string Level;
        public string Name;
        public string Number;
    }
}
