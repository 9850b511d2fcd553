/*
 * Read-only queries over a Revit document that wrap most API calls in Try, yielding empty strings,
 * null or a fallback instead of throwing. Describe builds an ElementDescriptor from the smaller
 * helpers: ids, family and type names, level, room, location and bounds in inches, plus material
 * names from parameters and painted faces. TargetRows applies Describe to each non-type, non-view
 * model element. FindLevel and SafeViewName serve commands that create things. FindLevel throws
 * CommandFailure when it cannot resolve a level, and SafeViewName substitutes a default name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BRINOVIA.Revit.Core.Control;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Export
{
    /// <summary>Read-only helpers over the Revit model, shared by the exporter and the command executor.</summary>
    public static class RevitUtil
    {
        /// <summary>The component categories listed in the sidecar (SidecarBuilder.ComponentCategories).</summary>
        public static readonly BuiltInCategory[] ComponentCategories =
        {
            BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
        };

        public static T Try<T>(Func<T> f, T fallback) => Infra.Guard.Try(f, fallback);

        public static string Id(Element e) => e == null ? "" : Id(e.Id);
        /// <summary>
        /// Invariant culture keeps the id digits free of locale formatting, so ids compare as plain
        /// strings.
        /// </summary>
        public static string Id(ElementId id) => id == null ? "" : id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        static readonly ViewType[] Imageable =
        {
            ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.Elevation, ViewType.ThreeD, ViewType.DrawingSheet,
            ViewType.DraftingView, ViewType.Legend, ViewType.EngineeringPlan, ViewType.Section, ViewType.Detail,
            ViewType.Walkthrough, ViewType.Rendering,
        };

        /// <summary>Whether Revit can export the view as an image; false for null, templates, schedules and browsers.</summary>
        public static bool IsImageable(this View v) =>
            v != null && Try(() => v.IsValidObject && !v.IsTemplate && Imageable.Contains(v.ViewType), false);

        /// <summary>The model's default 3D view ("{3D}"), else its first non-template 3D view.</summary>
        public static View3D Default3DView(Document doc)
        {
            var all = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate).ToList();
            // A name starting with "{3D" is preferred. Otherwise the first non-template 3D view is
            // used, and null is returned when the model has none.
            return all.FirstOrDefault(v => v.Name.StartsWith("{3D")) ?? all.FirstOrDefault();
        }

        /// <summary>A name Revit accepts for a view: without \ : { } [ ] | ; &lt; &gt; ? ` ~.</summary>
        public static string SafeViewName(string wanted)
        {
            // Drops the listed characters and control characters, then trims. For example, "Level
            // 1: {Plan}" becomes "Level 1 Plan". Input that is empty after cleaning, such as "{}"
            // or null, gets the fixed default name.
            var s = new string((wanted ?? "").Where(c => "\\:{}[]|;<>?`~".IndexOf(c) < 0 && !char.IsControl(c)).ToArray()).Trim();
            return s.Length == 0 ? "BRINOVIA View" : s;
        }

        /// <summary>The named level; without a name the anchor's, the active plan's or the lowest level.</summary>
        public static Level FindLevel(Document doc, string name, View active, List<string> warnings, Element near = null)
        {
            // Sorted by elevation so that levels[0] is the lowest level, which is the final
            // fallback below.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0) throw new CommandFailure("This model has no levels. Add a level in Revit first.");
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Name matching uses CiEq. On a miss, the failure carries level names ranked by
                // Fuzzy.Rank as candidates for the user.
                return levels.FirstOrDefault(l => l.Name.CiEq(name))
                    ?? throw new CommandFailure("Level \"" + name + "\" not found.", TargetResolver.Cands("level", Fuzzy.Rank(levels.Select(l => l.Name), name)));
            }
            // Without a name, the order is: the near element's level, then the active view's level
            // when it is a plan view, then the lowest level. A LevelId that is not a level, or a
            // lookup that throws, falls through to the next step.
            var fromNear = near == null ? null : Try(() => doc.GetElement(near.LevelId) as Level, null);
            if (fromNear != null) return fromNear;
            var fromView = Try(() => (active as ViewPlan)?.GenLevel, null);
            return fromView ?? levels[0];
        }

        /// <summary>The element's point, or the midpoint of its curve, in feet; null when it has neither.</summary>
        public static XYZ LocationFt(Element e)
        {
            var loc = Try(() => e?.Location, null);
            if (loc is LocationPoint lp) return lp.Point;
            // A curve reports the midpoint of its two end points. For example, a wall from (0,0,0)
            // to (10,4,0) gives (5,2,0). For an arc this is the chord midpoint, not a point on the
            // arc.
            if (loc is LocationCurve lc) return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) / 2.0;
            return null;
        }

        /// <summary>Every placed model element a chat command can act on, described for TargetResolver.</summary>
        public static List<ElementDescriptor> TargetRows(Document doc) =>
            new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => !(e is View) && Try(() => e.Category?.CategoryType == CategoryType.Model, false))
                .Select(e => Describe(doc, e)).Where(d => d != null).ToList();

        /// <summary>
        /// Returns null rather than zeros, so elements without a location or bounding box keep null
        /// coordinates in the descriptor.
        /// </summary>
        static double[] In(XYZ p) => p == null ? null : new[] { Units.FeetToInches(p.X), Units.FeetToInches(p.Y), Units.FeetToInches(p.Z) };

        /// <summary>One element as the matcher sees it; lengths in inches, Handle its ElementId.</summary>
        public static ElementDescriptor Describe(Document doc, Element e)
        {
            if (e == null) return null;
            // A null view asks for the model-space box. The result is null when the element has
            // none or the call throws.
            var bb = Try(() => e.get_BoundingBox(null), null);
            // Rooms use their room name as Name and leave Room empty. Other elements use their
            // Mark as Name and the room they stand in as Room.
            var d = new ElementDescriptor
            {
                Id = Id(e),
                UniqueId = Try(() => e.UniqueId, "") ?? "",
                Category = Try(() => e.Category?.Name, "") ?? "",
                Family = FamilyName(doc, e) ?? "",
                Type = TypeName(doc, e) ?? "",
                Name = e is Room ? RoomName(e) : BipText(e, BuiltInParameter.ALL_MODEL_MARK),
                Level = LevelName(doc, e),
                Room = e is Room ? "" : RoomName(e),
                Location = In(LocationFt(e)),
                BoundsMin = In(bb?.Min),
                BoundsMax = In(bb?.Max),
                Handle = e.Id,
            };
            var mats = new List<ElementId>();
            // Material-typed element-id parameters are collected from both the instance and its
            // type, since a material can be assigned on either.
            foreach (var holder in new[] { e, doc.GetElement(e.GetTypeId()) })
                if (holder != null) foreach (Parameter p in holder.Parameters)
                    if (p.StorageType == StorageType.ElementId && Try(() => p.Definition.GetDataType() == SpecTypeId.Reference.Material, false)) mats.Add(p.AsElementId());
            // Only host objects are searched for painted faces, each solid's faces in turn. A face
            // whose lookup throws contributes null, which is filtered out below.
            var geom = Try(() => e is HostObject ? e.get_Geometry(new Options()) : null, null);
            if (geom != null)
                foreach (var solid in geom.OfType<Solid>())
                    foreach (Face f in solid.Faces) mats.Add(Try(() => doc.GetPaintedMaterial(e.Id, f), null));
            // Null ids and ids that do not resolve to a Material are dropped. A material found on
            // several faces or on both instance and type appears once.
            d.Materials = mats.Where(id => id != null).Select(id => doc.GetElement(id) as Material).Where(m => m != null).Select(m => m.Name).Distinct().ToList();
            return d;
        }

        public static string UnitsLabel(Document doc) =>
            Try(() => doc.DisplayUnitSystem == DisplayUnit.METRIC ? "metric" : "imperial", "imperial");

        /// <summary>A built-in parameter as text: its string, else its display value; "" when missing.</summary>
        public static string BipText(Element e, BuiltInParameter bip)
        {
            var p = Try(() => e?.get_Parameter(bip), null);
            if (p == null) return "";
            // String parameters give their raw text. Other storage types give Revit's formatted
            // display value, for example a length with its units. A null result becomes "".
            return Try(() => p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(), "") ?? "";
        }

        /// <summary>The instance's value, else its type's.</summary>
        public static string BipTextOrType(Document doc, Element e, BuiltInParameter bip)
        {
            var v = BipText(e, bip);
            // The type is consulted only when the instance value is empty.
            return v.Length > 0 ? v : BipText(Try(() => doc.GetElement(e.GetTypeId()), null), bip);
        }

        public static string FamilyName(Document doc, Element e)
        {
            // Family instances read the family name from their symbol. Other elements read it from
            // their ElementType, and elements without one give "".
            if (e is FamilyInstance fi) return Try(() => fi.Symbol?.FamilyName, "");
            return Try(() => (doc.GetElement(e.GetTypeId()) as ElementType)?.FamilyName, "") ?? "";
        }

        public static string TypeName(Document doc, Element e) =>
            Try(() => doc.GetElement(e.GetTypeId())?.Name, "") ?? "";

        public static string LevelName(Document doc, Element e) =>
            Try(() => (doc.GetElement(e.LevelId) as Level)?.Name, "") ?? "";

        /// <summary>A room's own name, or the name of the room an instance stands in; "" otherwise.</summary>
        public static string RoomName(Element e)
        {
            if (e is Room r) return Try(() => r.get_Parameter(BuiltInParameter.ROOM_NAME).AsString(), "") ?? "";
            // Only family instances get a room here. Any other element, a missing room or a
            // failing read gives "".
            return Try(() => (e as FamilyInstance)?.Room?.get_Parameter(BuiltInParameter.ROOM_NAME).AsString(), "") ?? "";
        }
    }
}
