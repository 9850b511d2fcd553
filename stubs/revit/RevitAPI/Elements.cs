// Stand-in for Revit's API (see README): the elements of a model, held in memory by Document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1, OST_Walls = -2000011, OST_Floors = -2000032, OST_Rooms = -2000160, OST_Furniture = -2000080,
        OST_FurnitureSystems = -2001100, OST_Casework = -2001000, OST_LightingFixtures = -2001120, OST_LightingDevices = -2008087,
        OST_PlumbingFixtures = -2001160, OST_SpecialityEquipment = -2001350, OST_ElectricalFixtures = -2001060,
        OST_GenericModel = -2000151, OST_Doors = -2000023, OST_Windows = -2000014, OST_Levels = -2000240,
        OST_Views = -2000279, OST_Sheets = -2003100, OST_Materials = -2000700, OST_ProjectInformation = -2003101,
        OST_RasterImages = -2000560,
    }

    public enum BuiltInParameter
    {
        INVALID = -1, ALL_MODEL_MARK, ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_COST, ALL_MODEL_MANUFACTURER, ALL_MODEL_MODEL,
        ALL_MODEL_URL, ALL_MODEL_DESCRIPTION, ALL_MODEL_TYPE_COMMENTS, KEYNOTE_PARAM, UNIFORMAT_CODE,
        PROJECT_NAME, PROJECT_NUMBER, CLIENT_NAME, PROJECT_ADDRESS, ROOM_NAME, ROOM_NUMBER,
        INSTANCE_ELEVATION_PARAM, INSTANCE_SILL_HEIGHT_PARAM, WALL_USER_HEIGHT_PARAM,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView, Legend, SystemBrowser, EngineeringPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, Drafting, Sheet }
    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }
    public enum ElementTypeGroup { WallType, FloorType, ViewTypeDrafting }

    public class ElementId : IEquatable<ElementId>
    {
        public long Value { get; }
        public ElementId(long value) { Value = value; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId o) => !(o is null) && o.Value == Value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class ForgeTypeId
    {
        public string TypeId { get; }
        public ForgeTypeId(string id) { TypeId = id; }
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a?.TypeId == b?.TypeId;
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override bool Equals(object o) => o is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => (TypeId ?? "").GetHashCode();
    }

    public static class SpecTypeId
    {
        public static readonly ForgeTypeId Length = new ForgeTypeId("autodesk.spec.aec:length");
        public static readonly ForgeTypeId Currency = new ForgeTypeId("autodesk.spec.aec:currency");
        public static class String { public static readonly ForgeTypeId Text = new ForgeTypeId("autodesk.spec:string"); }
        public static class Boolean { public static readonly ForgeTypeId YesNo = new ForgeTypeId("autodesk.spec:bool"); }
        public static class Reference { public static readonly ForgeTypeId Material = new ForgeTypeId("autodesk.spec:reference.material"); }
    }

    public class Definition
    {
        public string Name { get; internal set; }
        internal ForgeTypeId DataType;
        public ForgeTypeId GetDataType() => DataType;
    }

    public class Parameter
    {
        internal Element Owner;
        internal BuiltInParameter Bip = BuiltInParameter.INVALID;
        internal object Value;
        public Definition Definition { get; internal set; }
        public StorageType StorageType { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue => Value != null && !(Value is string s && s.Length == 0);

        public string AsString() => StorageType == StorageType.String ? (string)Value : null;
        public double AsDouble() => Value is double d ? d : 0;
        public int AsInteger() => Value is int i ? i : 0;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Lengths are always formatted as whole feet and decimal inches rounded to two places. For
        /// example, 3.5 gives floor 3 and (0.5 × 12) = 6, so "3' - 6"". Revit instead formats by
        /// the document's unit settings.
        /// </summary>
        public string AsValueString()
        {
            if (StorageType == StorageType.Double && Definition.DataType == SpecTypeId.Length)
            {
                var ft = AsDouble(); var whole = Math.Floor(ft); var inch = Math.Round((ft - whole) * 12, 2);
                return whole.ToString(CultureInfo.InvariantCulture) + "' - " + inch.ToString(CultureInfo.InvariantCulture) + "\"";
            }
            if (StorageType == StorageType.ElementId) return Owner?.Document?.GetElement(AsElementId())?.Name ?? "";
            return Value == null ? "" : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }

        bool Put(StorageType st, object v)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            if (st != StorageType) return false;
            var old = Value;
            Owner?.Change(() => Value = old);
            Value = v;
            Owner?.Changed(this);
            return true;
        }

        public bool Set(string v) => Put(StorageType.String, v ?? "");
        public bool Set(int v) => Put(StorageType.Integer, v);
        public bool Set(double v) => Put(StorageType.Double, v);
        public bool Set(ElementId v) => Put(StorageType.ElementId, v);

        /// <summary>Text with units: lengths with a foot (') or inch (") mark, else in feet; yes/no as Yes or No.</summary>
        public bool SetValueString(string text)
        {
            // Only yes/no integers and length doubles are parsed; every other parameter returns
            // false. Lengths are always read as feet and inches, where Revit parses by the
            // document's unit settings.
            var s = (text ?? "").Trim();
            if (StorageType == StorageType.Integer && Definition.DataType == SpecTypeId.Boolean.YesNo)
            {
                if (s.Equals("yes", StringComparison.OrdinalIgnoreCase)) return Set(1);
                if (s.Equals("no", StringComparison.OrdinalIgnoreCase)) return Set(0);
                return false;
            }
            if (StorageType != StorageType.Double || Definition.DataType != SpecTypeId.Length) return false;
            // A bare number is in the project's length unit, feet.
            if (!(s.Contains("'") || s.Contains("\""))) return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var ft) && Set(ft);
            double feet = 0;
            var parts = s.Replace("-", " ").Split(new[] { '\'' }, 2);
            string inchPart = s;
            if (s.Contains("'"))
            {
                if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out feet)) return false;
                inchPart = parts[1];
            }
            inchPart = inchPart.Replace("\"", "").Trim();
            double inches = 0;
            if (inchPart.Length > 0 && !double.TryParse(inchPart, NumberStyles.Float, CultureInfo.InvariantCulture, out inches)) return false;
            return Set(feet + inches / 12.0);
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> _list;
        internal ParameterSet(List<Parameter> list) { _list = list; }
        public IEnumerator<Parameter> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Category
    {
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
        public CategoryType CategoryType { get; internal set; }
        internal BuiltInCategory Bic;

        internal static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_Walls, "Walls" }, { BuiltInCategory.OST_Floors, "Floors" }, { BuiltInCategory.OST_Rooms, "Rooms" },
            { BuiltInCategory.OST_Furniture, "Furniture" }, { BuiltInCategory.OST_FurnitureSystems, "Furniture Systems" },
            { BuiltInCategory.OST_Casework, "Casework" }, { BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures" },
            { BuiltInCategory.OST_LightingDevices, "Lighting Devices" }, { BuiltInCategory.OST_PlumbingFixtures, "Plumbing Fixtures" },
            { BuiltInCategory.OST_SpecialityEquipment, "Specialty Equipment" }, { BuiltInCategory.OST_ElectricalFixtures, "Electrical Fixtures" },
            { BuiltInCategory.OST_GenericModel, "Generic Models" }, { BuiltInCategory.OST_Doors, "Doors" }, { BuiltInCategory.OST_Windows, "Windows" },
            { BuiltInCategory.OST_Levels, "Levels" }, { BuiltInCategory.OST_Views, "Views" }, { BuiltInCategory.OST_Sheets, "Sheets" },
            { BuiltInCategory.OST_Materials, "Materials" }, { BuiltInCategory.OST_ProjectInformation, "Project Information" },
            { BuiltInCategory.OST_RasterImages, "Raster Images" },
        };

        internal static readonly BuiltInCategory[] ModelCategories =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework, BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
        };
    }

    public class Categories : IEnumerable<Category>
    {
        internal readonly List<Category> List = Category.Names.Select(kv => new Category
        {
            Id = new ElementId((long)kv.Key), Name = kv.Value, Bic = kv.Key,
            CategoryType = Category.ModelCategories.Contains(kv.Key) ? CategoryType.Model : CategoryType.Internal,
        }).ToList();
        public IEnumerator<Category> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Element
    {
        string _name = "";
        bool _pinned;
        internal List<Parameter> Params = new List<Parameter>();
        internal BuiltInCategory Bic = BuiltInCategory.INVALID;
        internal ElementId TypeIdValue = ElementId.InvalidElementId;
        internal Dictionary<Guid, Dictionary<string, string>> Entities = new Dictionary<Guid, Dictionary<string, string>>();
        /// Face index -> painted material.
        internal Dictionary<int, ElementId> Painted = new Dictionary<int, ElementId>();

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public bool IsValidObject => Document != null && Document.Contains(this);
        public Category Category => Bic == BuiltInCategory.INVALID || Document == null ? null : Document.Settings.Categories.List.FirstOrDefault(c => c.Bic == Bic);
        public virtual Location Location => null;
        public ParameterSet Parameters => new ParameterSet(Params);
        public ElementId GetTypeId() => TypeIdValue;
        public ElementId LevelId => Document.LevelOf(this);

        public virtual string Name
        {
            get => _name;
            set { var old = _name; Change(() => _name = old); _name = value ?? ""; }
        }

        public bool Pinned
        {
            get => _pinned;
            set { var old = _pinned; Change(() => _pinned = old); _pinned = value; }
        }

        internal void Change(Action undo) => Document?.Record(undo);
        internal virtual void Changed(Parameter p) { }

        internal Parameter AddParam(string name, StorageType st, ForgeTypeId type, object value, BuiltInParameter bip = BuiltInParameter.INVALID, bool readOnly = false)
        {
            var p = new Parameter { Owner = this, Bip = bip, Value = value, StorageType = st, IsReadOnly = readOnly, Definition = new Definition { Name = name, DataType = type } };
            Params.Add(p);
            return p;
        }

        internal Parameter Text(string name, BuiltInParameter bip = BuiltInParameter.INVALID, string value = "") => AddParam(name, StorageType.String, SpecTypeId.String.Text, value, bip);
        internal Parameter Length(string name, double feet, BuiltInParameter bip = BuiltInParameter.INVALID) => AddParam(name, StorageType.Double, SpecTypeId.Length, feet, bip);
        internal Parameter MaterialParam(string name, ElementId id) => AddParam(name, StorageType.ElementId, SpecTypeId.Reference.Material, id ?? ElementId.InvalidElementId);
        internal double Num(string name) => LookupParameter(name)?.AsDouble() ?? 0;

        public Parameter get_Parameter(BuiltInParameter bip) => Params.FirstOrDefault(p => p.Bip == bip && bip != BuiltInParameter.INVALID);
        public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => string.Equals(p.Definition.Name, name, StringComparison.Ordinal));

        /// <summary>The eight corners of the element's box, bottom then top, counterclockwise from above; null when it has no shape.</summary>
        internal virtual XYZ[] Corners() => null;

        /// <summary>
        /// The view argument is ignored, and the box is always the extent of Corners. Revit can
        /// return a box specific to the given view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var c = Corners();
            if (c == null) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(c.Min(p => p.X), c.Min(p => p.Y), c.Min(p => p.Z)),
                Max = new XYZ(c.Max(p => p.X), c.Max(p => p.Y), c.Max(p => p.Z)),
            };
        }

        /// <summary>
        /// The Options argument is ignored, and the result is a single box solid built from
        /// Corners. Revit returns the element's real geometry, filtered by the options.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            var c = Corners();
            if (c == null) return null;
            var g = new GeometryElement();
            g.Objects.Add(Solid.Box(c));
            return g;
        }

        internal static XYZ[] Box(XYZ origin, XYZ along, double length, double width, double z0, double z1)
        {
            var u = along.Normalize();
            var v = new XYZ(-u.Y, u.X, 0);
            var a = origin - v * (width / 2);
            var pts = new[] { a, a + u * length, a + u * length + v * width, a + v * width };
            return pts.Select(p => new XYZ(p.X, p.Y, z0)).Concat(pts.Select(p => new XYZ(p.X, p.Y, z1))).ToArray();
        }

        internal virtual void MoveBy(XYZ d) { }
        internal virtual void RotateAbout(XYZ center, double angle) { }

        public void SetEntity(ExtensibleStorage.Entity e)
        {
            Entities.TryGetValue(e.Schema.GUID, out var old);
            Change(() => { if (old == null) Entities.Remove(e.Schema.GUID); else Entities[e.Schema.GUID] = old; });
            Entities[e.Schema.GUID] = new Dictionary<string, string>(e.Values);
        }

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema s)
        {
            var e = new ExtensibleStorage.Entity(s);
            if (Entities.TryGetValue(s.GUID, out var v)) foreach (var kv in v) e.Values[kv.Key] = kv.Value;
            else e.Valid = false;
            return e;
        }

        // ---- saving and opening
        internal virtual void Write(JsonObject o) { }
        internal virtual void Read(JsonObject o) { }
        internal static JsonArray Pt(XYZ p) => new JsonArray(p.X, p.Y, p.Z);
        internal static XYZ Pt(JsonNode n) => new XYZ((double)n[0], (double)n[1], (double)n[2]);
        internal static ElementId IdOf(JsonNode n) => n == null ? ElementId.InvalidElementId : new ElementId((long)n);
    }

    public class ElementType : Element
    {
        internal string FamilyNameValue = "";
        public virtual string FamilyName => FamilyNameValue;
    }

    public class ProjectInfo : Element
    {
        public ProjectInfo()
        {
            Bic = BuiltInCategory.OST_ProjectInformation;
            Text("Project Name", BuiltInParameter.PROJECT_NAME, "Project Name");
            Text("Project Number", BuiltInParameter.PROJECT_NUMBER, "Project Number");
            Text("Client Name", BuiltInParameter.CLIENT_NAME, "Owner");
            Text("Project Address", BuiltInParameter.PROJECT_ADDRESS, "Enter address here");
        }
    }

    public class Level : Element
    {
        internal double ElevationValue;
        public Level() { Bic = BuiltInCategory.OST_Levels; }
        public double Elevation => ElevationValue;
        internal override void Write(JsonObject o) => o["elevation"] = ElevationValue;
        internal override void Read(JsonObject o) => ElevationValue = (double)o["elevation"];
    }

    public class Material : Element
    {
        Color _color = new Color(128, 128, 128);
        public Material() { Bic = BuiltInCategory.OST_Materials; }
        public Color Color
        {
            get => _color;
            set { var old = _color; Change(() => _color = old); _color = value; }
        }
        public string MaterialClass { get; set; } = "Generic";
        public bool UseRenderAppearanceForShading { get; set; } = true;
        public int Transparency { get; set; }

        public static ElementId Create(Document doc, string name)
        {
            if (doc.Elements.OfType<Material>().Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Exceptions.ArgumentsInconsistentException("The name \"" + name + "\" is already in use.");
            return doc.Add(new Material { Name = name }).Id;
        }

        internal override void Write(JsonObject o) { o["color"] = new JsonArray(_color.Red, _color.Green, _color.Blue); o["material_class"] = MaterialClass; o["transparency"] = Transparency; }
        internal override void Read(JsonObject o) { _color = new Color((byte)o["color"][0], (byte)o["color"][1], (byte)o["color"][2]); MaterialClass = (string)o["material_class"]; Transparency = (int)o["transparency"]; }
    }

    public class Family : Element
    {
        internal BuiltInCategory FamilyCategoryValue = BuiltInCategory.OST_GenericModel;
        public Category FamilyCategory => Document?.Settings.Categories.List.FirstOrDefault(c => c.Bic == FamilyCategoryValue);
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id));
        internal override void Write(JsonObject o) => o["family_category"] = (int)FamilyCategoryValue;
        internal override void Read(JsonObject o) => FamilyCategoryValue = (BuiltInCategory)(int)o["family_category"];
    }

    public class FamilySymbol : ElementType
    {
        internal ElementId FamilyId = ElementId.InvalidElementId;
        bool _active;
        public Family Family => Document?.GetElement(FamilyId) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => _active;
        public void Activate() { Change(() => _active = false); _active = true; }

        internal static FamilySymbol Make(bool instanceMaterial)
        {
            var s = new FamilySymbol();
            s.Text("Manufacturer", BuiltInParameter.ALL_MODEL_MANUFACTURER);
            s.Text("Model", BuiltInParameter.ALL_MODEL_MODEL);
            s.AddParam("Cost", StorageType.Double, SpecTypeId.Currency, 0.0, BuiltInParameter.ALL_MODEL_COST);
            s.Text("Description", BuiltInParameter.ALL_MODEL_DESCRIPTION);
            s.Text("URL", BuiltInParameter.ALL_MODEL_URL);
            s.Text("Type Comments", BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
            s.Text("Keynote", BuiltInParameter.KEYNOTE_PARAM);
            s.Text("Assembly Code", BuiltInParameter.UNIFORMAT_CODE);
            s.Length("Width", 4); s.Length("Depth", 2); s.Length("Height", 2.5);
            if (!instanceMaterial) s.MaterialParam("Material", null);
            return s;
        }

        internal override void Write(JsonObject o) { o["family"] = FamilyId.Value; o["active"] = _active; }
        internal override void Read(JsonObject o) { FamilyId = IdOf(o["family"]); _active = (bool)o["active"]; }
    }

    public class FamilyInstance : Element
    {
        internal LocationPoint Loc = new LocationPoint { Point = XYZ.Zero };
        internal ElementId LevelIdValue = ElementId.InvalidElementId;
        public override Location Location => Loc;
        public FamilySymbol Symbol => Document?.GetElement(TypeIdValue) as FamilySymbol;
        /// <summary>
        /// Always null in this stub. In Revit, a nested shared component returns its parent
        /// instance here.
        /// </summary>
        public Element SuperComponent => null;
        /// <summary>The room whose enclosure holds the instance's point, on its level.</summary>
        public Architecture.Room Room => Document?.Elements.OfType<Architecture.Room>().FirstOrDefault(r => r.LevelIdValue == LevelIdValue && r.Box != null
            && Loc.Point.X >= r.Box[0] && Loc.Point.X <= r.Box[2] && Loc.Point.Y >= r.Box[1] && Loc.Point.Y <= r.Box[3]);

        internal FamilyInstance(bool instanceMaterial)
        {
            Text("Mark", BuiltInParameter.ALL_MODEL_MARK);
            Text("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            Length("Elevation from Level", 0, BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            if (instanceMaterial) MaterialParam("Material", null);
        }
        internal FamilyInstance() : this(false) { }

        internal override XYZ[] Corners()
        {
            var s = Symbol;
            double w = s?.Num("Width") ?? 1, d = s?.Num("Depth") ?? 1, h = s?.Num("Height") ?? 1;
            var dir = new XYZ(Math.Cos(Loc.Rotation), Math.Sin(Loc.Rotation), 0);
            return Box(Loc.Point - dir * (w / 2), dir, w, d, Loc.Point.Z, Loc.Point.Z + h);
        }

        internal override void Changed(Parameter p)
        {
            // The elevation parameter moves the instance above its level.
            if (p.Bip != BuiltInParameter.INSTANCE_ELEVATION_PARAM || !(Document?.GetElement(LevelIdValue) is Level l)) return;
            MoveBy(new XYZ(0, 0, l.Elevation + p.AsDouble() - Loc.Point.Z));
        }

        internal override void MoveBy(XYZ d)
        {
            var old = Loc.Point;
            Change(() => Loc.Point = old);
            Loc.Point = old + d;
        }

        internal override void RotateAbout(XYZ c, double angle)
        {
            var (p, r) = (Loc.Point, Loc.Rotation);
            Change(() => { Loc.Point = p; Loc.Rotation = r; });
            Loc.Point = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, c).OfPoint(p);
            Loc.Rotation = r + angle;
        }

        internal override void Write(JsonObject o) { o["point"] = Pt(Loc.Point); o["rotation"] = Loc.Rotation; o["level"] = LevelIdValue.Value; }
        internal override void Read(JsonObject o) { Loc.Point = Pt(o["point"]); Loc.Rotation = (double)o["rotation"]; LevelIdValue = IdOf(o["level"]); }
    }

    public class HostObject : Element { }

    public class WallType : ElementType
    {
        public WallType() { FamilyNameValue = "Basic Wall"; Length("Width", 0.5); }
        public double Width => Num("Width");
    }

    public class FloorType : ElementType
    {
        public FloorType() { FamilyNameValue = "Floor"; Length("Default Thickness", 1); }
    }

    public class Wall : HostObject
    {
        internal LocationCurve Loc = new LocationCurve();
        internal ElementId LevelIdValue = ElementId.InvalidElementId;
        public override Location Location => Loc;
        public Wall()
        {
            Bic = BuiltInCategory.OST_Walls;
            Text("Mark", BuiltInParameter.ALL_MODEL_MARK);
            Text("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            Length("Unconnected Height", 10, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        }
        public WallType WallType => Document?.GetElement(TypeIdValue) as WallType;
        public double Width => WallType?.Width ?? 0.5;

        /// <summary>
        /// The flip and structural arguments are ignored here, unlike in Revit. The curve is
        /// flattened to the level's elevation plus the offset.
        /// </summary>
        public static Wall Create(Document doc, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (!(doc.GetElement(wallTypeId) is WallType) || !(doc.GetElement(levelId) is Level level))
                throw new Exceptions.ArgumentsInconsistentException("The wall type or level is not valid.");
            if (height <= 0) throw new Exceptions.ArgumentsInconsistentException("The height must be positive.");
            var w = new Wall { TypeIdValue = wallTypeId, LevelIdValue = levelId };
            w.Loc.Curve = curve.Transformed(p => new XYZ(p.X, p.Y, level.Elevation + offset));
            w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Value = height;
            return doc.Add(w);
        }

        internal override XYZ[] Corners()
        {
            XYZ a = Loc.Curve.GetEndPoint(0), b = Loc.Curve.GetEndPoint(1);
            return Box(a, b - a, a.DistanceTo(b), Width, a.Z, a.Z + Num("Unconnected Height"));
        }

        internal override void MoveBy(XYZ d) { var old = Loc.Curve; Change(() => Loc.Curve = old); Loc.Curve = old.Transformed(p => p + d); }
        internal override void RotateAbout(XYZ c, double angle)
        {
            var old = Loc.Curve; Change(() => Loc.Curve = old);
            var t = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, c);
            Loc.Curve = old.Transformed(t.OfPoint);
        }

        internal override void Write(JsonObject o) { o["a"] = Pt(Loc.Curve.GetEndPoint(0)); o["b"] = Pt(Loc.Curve.GetEndPoint(1)); o["level"] = LevelIdValue.Value; }
        internal override void Read(JsonObject o) { Loc.Curve = Line.CreateBound(Pt(o["a"]), Pt(o["b"])); LevelIdValue = IdOf(o["level"]); }
    }

    public class Floor : HostObject
    {
        internal List<XYZ> Outline = new List<XYZ>();
        internal ElementId LevelIdValue = ElementId.InvalidElementId;
        public Floor()
        {
            Bic = BuiltInCategory.OST_Floors;
            Text("Mark", BuiltInParameter.ALL_MODEL_MARK);
            Text("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        }

        /// <summary>
        /// Only the first loop is used, so openings given as further loops are dropped, unlike in
        /// Revit. Only each curve's start point is kept, which turns arcs into straight edges.
        /// </summary>
        public static Floor Create(Document doc, IList<CurveLoop> loops, ElementId floorTypeId, ElementId levelId)
        {
            if (!(doc.GetElement(floorTypeId) is FloorType) || !(doc.GetElement(levelId) is Level level))
                throw new Exceptions.ArgumentsInconsistentException("The floor type or level is not valid.");
            var curves = loops.FirstOrDefault()?.ToList() ?? new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
                if (!curves[i].GetEndPoint(1).IsAlmostEqualTo(curves[(i + 1) % curves.Count].GetEndPoint(0)))
                    throw new Exceptions.ArgumentsInconsistentException("The curve loop is not closed.");
            if (curves.Count < 3) throw new Exceptions.ArgumentsInconsistentException("A floor needs a closed loop of at least three curves.");
            var f = new Floor { TypeIdValue = floorTypeId, LevelIdValue = levelId };
            f.Outline = curves.Select(c => new XYZ(c.GetEndPoint(0).X, c.GetEndPoint(0).Y, level.Elevation)).ToList();
            return doc.Add(f);
        }

        internal override XYZ[] Corners()
        {
            double t = (Document?.GetElement(TypeIdValue) as FloorType)?.Num("Default Thickness") ?? 1, z = Outline[0].Z;
            double x0 = Outline.Min(p => p.X), x1 = Outline.Max(p => p.X), y0 = Outline.Min(p => p.Y), y1 = Outline.Max(p => p.Y);
            return Box(new XYZ(x0, (y0 + y1) / 2, 0), XYZ.BasisX, x1 - x0, y1 - y0, z - t, z);
        }

        internal override void MoveBy(XYZ d) { var old = Outline; Change(() => Outline = old); Outline = old.Select(p => p + d).ToList(); }
        internal override void RotateAbout(XYZ c, double angle)
        {
            var old = Outline; Change(() => Outline = old);
            var t = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, c);
            Outline = old.Select(t.OfPoint).ToList();
        }

        internal override void Write(JsonObject o) { o["outline"] = new JsonArray(Outline.Select(p => (JsonNode)Pt(p)).ToArray()); o["level"] = LevelIdValue.Value; }
        internal override void Read(JsonObject o) { Outline = o["outline"].AsArray().Select(Pt).ToList(); LevelIdValue = IdOf(o["level"]); }
    }

    public class SpatialElement : Element { }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
        internal override void Write(JsonObject o) => o["view_family"] = (int)ViewFamily;
        internal override void Read(JsonObject o) => ViewFamily = (ViewFamily)(int)o["view_family"];
    }

    public class ImageType : ElementType
    {
        internal string PathValue = "";
        public string Path => PathValue;
        public int WidthInPixels { get; internal set; }
        public int HeightInPixels { get; internal set; }

        public static ImageType Create(Document doc, ImageTypeOptions options)
        {
            if (!System.IO.File.Exists(options.Path)) throw new Exceptions.ArgumentsInconsistentException("The image file does not exist.");
            using (var img = System.Drawing.Image.FromFile(options.Path))
                return doc.Add(new ImageType { Name = System.IO.Path.GetFileName(options.Path), PathValue = options.Path, WidthInPixels = img.Width, HeightInPixels = img.Height });
        }

        internal override void Write(JsonObject o) { o["path"] = PathValue; o["w"] = WidthInPixels; o["h"] = HeightInPixels; }
        internal override void Read(JsonObject o) { PathValue = (string)o["path"]; WidthInPixels = (int)o["w"]; HeightInPixels = (int)o["h"]; }
    }

    public enum ImageTypeSource { Import, Link }
    public enum BoxPlacement { Center, TopLeft }

    public class ImageTypeOptions
    {
        public string Path { get; set; }
        /// <summary>
        /// The useRelativePath and source arguments are ignored here; only the path is kept.
        /// </summary>
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; }
    }

    public class ImagePlacementOptions
    {
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
        public ImagePlacementOptions(XYZ location, BoxPlacement placement) { Location = location; PlacementPoint = placement; }
    }

    public class ImageInstance : Element
    {
        internal ElementId ViewId = ElementId.InvalidElementId;
        internal XYZ Point = XYZ.Zero;
        public ImageInstance() { Bic = BuiltInCategory.OST_RasterImages; }

        /// <summary>
        /// The PlacementPoint option is ignored, and the location is stored as given. Revit uses
        /// the placement point to position the image box.
        /// </summary>
        public static ImageInstance Create(Document doc, View view, ElementId typeId, ImagePlacementOptions options)
        {
            if (!(doc.GetElement(typeId) is ImageType)) throw new Exceptions.ArgumentsInconsistentException("Not an image type.");
            if (view is View3D) throw new Exceptions.ArgumentsInconsistentException("Images can't be placed in a 3D view.");
            return doc.Add(new ImageInstance { TypeIdValue = typeId, ViewId = view.Id, Point = options.Location });
        }

        internal override void Write(JsonObject o) { o["view"] = ViewId.Value; o["point"] = Pt(Point); }
        internal override void Read(JsonObject o) { ViewId = IdOf(o["view"]); Point = Pt(o["point"]); }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal LocationPoint Loc = new LocationPoint { Point = XYZ.Zero };
        internal ElementId LevelIdValue = ElementId.InvalidElementId;
        /// Enclosure found at the last regeneration: x0, y0, x1, y1 (feet), or null.
        internal double[] Box;
        public override Location Location => Loc;

        public Room()
        {
            Bic = BuiltInCategory.OST_Rooms;
            Text("Name", BuiltInParameter.ROOM_NAME, "Room");
            Text("Number", BuiltInParameter.ROOM_NUMBER, "1");
            Text("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        }

        /// <summary>As in Revit, the name followed by the number; the setter sets the name alone.</summary>
        public override string Name { get => get_Parameter(BuiltInParameter.ROOM_NAME).AsString() + " " + Number; set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value); }
        public string Number { get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString(); set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value); }
        public Level Level => Document?.GetElement(LevelIdValue) as Level;
        /// <summary>
        /// Area and perimeter come from the rectangle Compute finds between the nearest wall faces,
        /// not from real room boundaries as in Revit. For example, a box of 0, 0, 10, 12 gives an
        /// area of 120 and a perimeter of 44.
        /// </summary>
        public double Area => Box == null ? 0 : (Box[2] - Box[0]) * (Box[3] - Box[1]);
        public double Perimeter => Box == null ? 0 : 2 * ((Box[2] - Box[0]) + (Box[3] - Box[1]));

        /// <summary>The nearest wall faces around the room's point on its level, one in each of the four directions.</summary>
        internal void Compute()
        {
            var p = Loc.Point;
            var walls = Document.Elements.OfType<Wall>().Where(w => w.LevelIdValue == LevelIdValue).ToList();
            double? Hit(double dx, double dy)
            {
                double? best = null;
                foreach (var w in walls)
                {
                    XYZ a = w.Loc.Curve.GetEndPoint(0), b = w.Loc.Curve.GetEndPoint(1), e = b - a;
                    double den = dx * e.Y - dy * e.X;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = ((a.X - p.X) * e.Y - (a.Y - p.Y) * e.X) / den, s = ((a.X - p.X) * dy - (a.Y - p.Y) * dx) / den;
                    if (t <= 1e-9 || s < -1e-9 || s > 1 + 1e-9) continue;
                    var face = t - w.Width / 2 / Math.Abs(dx * e.Y / e.GetLength() - dy * e.X / e.GetLength());
                    if (best == null || face < best) best = face;
                }
                return best;
            }
            double? r = Hit(1, 0), l = Hit(-1, 0), u = Hit(0, 1), d = Hit(0, -1);
            Box = r == null || l == null || u == null || d == null ? null : new[] { p.X - l.Value, p.Y - d.Value, p.X + r.Value, p.Y + u.Value };
        }

        internal override XYZ[] Corners()
        {
            if (Box == null) return null;
            double z = Level?.Elevation ?? 0;
            // The height is fixed at 8 feet above the level, where Revit takes a room's height
            // from its upper limit and limit offset.
            return Element.Box(new XYZ(Box[0], (Box[1] + Box[3]) / 2, 0), XYZ.BasisX, Box[2] - Box[0], Box[3] - Box[1], z, z + 8);
        }

        internal override void MoveBy(XYZ d) { var old = Loc.Point; Change(() => Loc.Point = old); Loc.Point = old + d; }
        internal override void Write(JsonObject o) { o["point"] = Pt(Loc.Point); o["level"] = LevelIdValue.Value; }
        internal override void Read(JsonObject o) { Loc.Point = Pt(o["point"]); LevelIdValue = IdOf(o["level"]); }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        public Guid GUID { get; internal set; }
        public string SchemaName { get; internal set; }
        internal List<string> Fields = new List<string>();
        public static Schema Lookup(Guid guid) { lock (All) return All.TryGetValue(guid, out var s) ? s : null; }
        internal static Schema Register(Schema s) { lock (All) return All.TryGetValue(s.GUID, out var had) ? had : All[s.GUID] = s; }
    }

    public class SchemaBuilder
    {
        readonly Schema _s;
        public SchemaBuilder(Guid guid) { _s = new Schema { GUID = guid }; }
        public void SetSchemaName(string name) => _s.SchemaName = name;
        /// <summary>
        /// Any type other than string throws, and nothing is returned. Revit accepts many field
        /// types and returns a FieldBuilder.
        /// </summary>
        public void AddSimpleField(string name, Type type)
        {
            if (type != typeof(string)) throw new NotSupportedException("The Revit stand-in stores string fields only.");
            _s.Fields.Add(name);
        }
        public Schema Finish() => Schema.Register(_s);
    }

    public class Entity
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        internal bool Valid = true;
        public Schema Schema { get; }
        public Entity(Schema schema) { Schema = schema; }
        public bool IsValid() => Valid;
        public T Get<T>(string field) => Values.TryGetValue(field, out var v) ? (T)(object)v : default(T);
        public void Set<T>(string field, T value)
        {
            if (!Schema.Fields.Contains(field)) throw new ArgumentException("No field " + field + " in schema " + Schema.SchemaName);
            Values[field] = (string)(object)value;
            Valid = true;
        }
    }
}
