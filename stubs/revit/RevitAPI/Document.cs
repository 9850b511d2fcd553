// Stand-in for Revit's API (see README): a model held in memory, its transactions with real
// rollback, saving to and opening from a file, and plain image, DWG and PDF exports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial, Metric }
    public enum DisplayUnit { IMPERIAL, METRIC }

    public class SaveAsOptions { public bool OverwriteExistingFile { get; set; } }

    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        readonly Dictionary<long, Element> _byId = new Dictionary<long, Element>();
        readonly Dictionary<ElementTypeGroup, ElementId> _defaults = new Dictionary<ElementTypeGroup, ElementId>();
        long _nextId = 1000;
        bool _closed;
        /// Open undo scopes: transaction groups and transactions, innermost last.
        internal readonly List<UndoScope> Scopes = new List<UndoScope>();
        internal readonly List<FailureMessageAccessor> Pending = new List<FailureMessageAccessor>();

        public ApplicationServices.Application Application { get; internal set; }
        public string PathName { get; internal set; } = "";
        internal string UnsavedTitle = "Project1";
        public string Title => PathName.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(PathName) : UnsavedTitle;
        /// <summary>
        /// This stub always answers false, whereas Revit answers true for a family document.
        /// </summary>
        public bool IsFamilyDocument => false;
        /// <summary>
        /// This stub always reports imperial, whereas Revit reports the display unit system the
        /// document is set to.
        /// </summary>
        public DisplayUnit DisplayUnitSystem => DisplayUnit.IMPERIAL;
        public bool IsValidObject => !_closed;
        public bool IsModifiable => Scopes.Any(s => s.IsTransaction);
        public bool IsModified { get; internal set; }
        public Settings Settings { get; } = new Settings();
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
        public Creation.Document Create { get; }

        public Document() { Create = new Creation.Document(this); }

        internal bool Contains(Element e) => !_closed && _byId.TryGetValue(e.Id.Value, out var had) && had == e;

        internal T Add<T>(T e) where T : Element
        {
            if (e.Id == ElementId.InvalidElementId) e.Id = new ElementId(_nextId++);
            e.Document = this;
            Record(() => { Elements.Remove(e); _byId.Remove(e.Id.Value); });
            Elements.Add(e);
            _byId[e.Id.Value] = e;
            return e;
        }

        /// <summary>Registers how to undo a change; changes need an open transaction.</summary>
        internal void Record(Action undo)
        {
            if (Loading) return;
            var scope = Scopes.LastOrDefault(s => s.IsTransaction);
            if (scope == null) throw new Exceptions.ModificationForbiddenException("Modifying the document is forbidden outside a transaction.");
            Scopes.Last().Undo.Add(undo);
            IsModified = true;
        }

        internal bool Loading;

        public Element GetElement(ElementId id) => id != null && _byId.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var gone = new List<Element>();
            void Take(Element e)
            {
                if (e == null || gone.Contains(e)) return;
                gone.Add(e);
                // Dependents go with their element: instances of a type, types of a family, images in a view.
                foreach (var d in Elements.Where(x => x.TypeIdValue == e.Id || x is FamilySymbol s && s.FamilyId == e.Id || x is ImageInstance i && i.ViewId == e.Id).ToList()) Take(d);
            }
            foreach (var id in ids) Take(GetElement(id) ?? throw new Exceptions.ArgumentsInconsistentException("Element " + id + " is not in the document."));
            foreach (var e in gone)
            {
                var at = Elements.IndexOf(e);
                Record(() => { Elements.Insert(Math.Min(at, Elements.Count), e); _byId[e.Id.Value] = e; });
                Elements.Remove(e);
                _byId.Remove(e.Id.Value);
            }
            return gone.Select(e => e.Id).ToList();
        }

        /// <summary>Recomputes what depends on other elements: room enclosures.</summary>
        public void Regenerate()
        {
            // Only rooms are recomputed here. Revit regeneration updates the whole model,
            // including geometry and the parameters that depend on it.
            foreach (var r in Elements.OfType<Room>()) r.Compute();
        }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            _defaults.TryGetValue(group, out var id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        internal void PostWarning(string text) => Pending.Add(new FailureMessageAccessor(text, FailureSeverity.Warning));

        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            var e = GetElement(elementId) ?? throw new Exceptions.ArgumentsInconsistentException("No such element.");
            if (!(e is HostObject)) throw new Exceptions.ArgumentsInconsistentException("Only walls, floors and other host elements can be painted.");
            if (!(GetElement(materialId) is Material)) throw new Exceptions.ArgumentsInconsistentException("Not a material.");
            e.Painted.TryGetValue(face.Index, out var old);
            Record(() => { if (old == null) e.Painted.Remove(face.Index); else e.Painted[face.Index] = old; });
            e.Painted[face.Index] = materialId;
        }

        public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
            GetElement(elementId)?.Painted.TryGetValue(face.Index, out var m) == true ? m : ElementId.InvalidElementId;

        /// <summary>Loads a family from a stand-in .rfa (JSON: category, instance_material, types with sizes in feet). False when already loaded.</summary>
        public bool LoadFamily(string path, out Family family)
        {
            family = null;
            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            if (Elements.OfType<Family>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))) return false;
            JsonObject spec;
            try { spec = (JsonObject)JsonNode.Parse(File.ReadAllText(path)); }
            catch (Exception) { throw new Exceptions.InvalidOperationException("The file is not a Revit family."); }
            var cat = Category.Names.FirstOrDefault(kv => kv.Value == ((string)spec["category"] ?? "Generic Models")).Key;
            family = Add(new Family { Name = name, FamilyCategoryValue = cat == 0 ? BuiltInCategory.OST_GenericModel : cat });
            bool instMat = spec["instance_material"] is JsonValue v && (bool)v;
            foreach (var t in (spec["types"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var s = FamilySymbol.Make(instMat);
                s.Name = (string)t["name"];
                s.FamilyId = family.Id;
                s.Bic = family.FamilyCategoryValue;
                foreach (var dim in new[] { "Width", "Depth", "Height" })
                    if (t[dim.ToLowerInvariant()] != null) s.LookupParameter(dim).Value = (double)t[dim.ToLowerInvariant()];
                Add(s);
            }
            return true;
        }

        // ------------------------------------------------------------------ exports

        public void ExportImage(ImageExportOptions options)
        {
            foreach (var id in options.Views)
            {
                var v = GetElement(id) as View ?? throw new Exceptions.ArgumentsInconsistentException("Not a view.");
                // Of all the options, only PixelSize is read here, and a PNG is always written.
                // Revit honours the export range, fit direction, zoom, resolution and the file
                // types chosen for each view kind.
                int w = Math.Max(16, options.PixelSize), h = Math.Max(16, w * 3 / 4);
                var kind = v is View3D ? "3D View" : v is ViewPlan ? "Floor Plan" : v is ViewSheet ? "Sheet" : "Drafting View";
                var file = options.FilePath + " - " + kind + " - " + string.Concat(v.Name.Split(System.IO.Path.GetInvalidFileNameChars())) + ".png";
                using (var bmp = Render(v, w, h)) bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>Draws the boxes of what the view shows, projected along its camera (top-down for plans); images as placed.</summary>
        internal Bitmap Render(View v, int w, int h)
        {
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                var img = Elements.OfType<ImageInstance>().FirstOrDefault(i => i.ViewId == v.Id);
                if (img != null && GetElement(img.TypeIdValue) is ImageType t && File.Exists(t.Path))
                {
                    using (var src = Image.FromFile(t.Path)) g.DrawImage(src, 0, 0, w, h);
                    return bmp;
                }
                XYZ right = XYZ.BasisX, up = XYZ.BasisY, fwd = new XYZ(0, 0, -1);
                if (v is View3D v3) { var o = v3.GetOrientation(); fwd = o.ForwardDirection.Normalize(); up = o.UpDirection.Normalize(); right = fwd.CrossProduct(up).Normalize(); }
                var shown = Elements.Where(e => v.Shows(e) && e.Corners() != null && (!(v is ViewPlan) || LevelOf(e) == v.LevelIdValue)).ToList();
                var polys = shown.Select(e => (e, e.Corners().Select(c => new PointF((float)c.DotProduct(right), (float)-c.DotProduct(up))).ToArray(),
                    e.Corners().Average(c => c.DotProduct(fwd)))).OrderByDescending(x => x.Item3).ToList();
                if (polys.Count == 0) return bmp;
                var all = polys.SelectMany(p => p.Item2).ToList();
                float x0 = all.Min(p => p.X), x1 = all.Max(p => p.X), y0 = all.Min(p => p.Y), y1 = all.Max(p => p.Y);
                float k = 0.9f * Math.Min(w / Math.Max(x1 - x0, 1e-3f), h / Math.Max(y1 - y0, 1e-3f));
                foreach (var (e, pts, _) in polys)
                {
                    var p = pts.Select(q => new PointF(w / 2f + (q.X - (x0 + x1) / 2) * k, h / 2f + (q.Y - (y0 + y1) / 2) * k)).ToArray();
                    var c = ColorOf(e);
                    using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(200, c.Red, c.Green, c.Blue)))
                        foreach (var quad in Solid.Quads) g.FillPolygon(brush, quad.Select(i => p[i]).ToArray());
                    foreach (var quad in Solid.Quads) g.DrawPolygon(Pens.Black, quad.Select(i => p[i]).ToArray());
                }
            }
            return bmp;
        }

        internal static ElementId LevelOf(Element e) =>
            e is Wall w ? w.LevelIdValue : e is Floor f ? f.LevelIdValue : e is FamilyInstance fi ? fi.LevelIdValue : e is Room r ? r.LevelIdValue : e is View v ? v.LevelIdValue : ElementId.InvalidElementId;

        /// <summary>The colour an element shows: painted, its own or its type's material, else a category grey.</summary>
        internal Color ColorOf(Element e)
        {
            Material m = e.Painted.Values.Select(GetElement).OfType<Material>().FirstOrDefault()
                ?? GetElement(e.LookupParameter("Material")?.AsElementId()) as Material
                ?? GetElement(GetElement(e.TypeIdValue)?.LookupParameter("Material")?.AsElementId()) as Material;
            return m?.Color ?? (e is Room ? new Color(200, 220, 255) : new Color(190, 190, 190));
        }

        /// <summary>A plain DWG stand-in: a text drawing listing the plan's walls and boxes.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            var sb = new StringBuilder("AC1018 BRINOVIA Revit stand-in drawing\n");
            foreach (var v in views.Select(GetElement).OfType<View>())
            {
                sb.Append("VIEW ").Append(v.Name).Append('\n');
                foreach (var e in Elements.Where(e => v.Shows(e) && e.Corners() != null && (!(v is ViewPlan) || LevelOf(e) == v.LevelIdValue)))
                {
                    var c = e.Corners();
                    sb.Append(e.Category.Name).Append(' ').Append(e.Id).Append(" POLYLINE");
                    foreach (var p in c.Take(4)) sb.Append(' ').Append(p.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(p.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append('\n');
                }
            }
            File.WriteAllText(System.IO.Path.Combine(folder, name + ".dwg"), sb.ToString());
            return true;
        }

        /// <summary>A plain PDF: one page per sheet with its number and name.</summary>
        public bool Export(string folder, IList<ElementId> views, PDFExportOptions options)
        {
            var sheets = views.Select(GetElement).OfType<ViewSheet>().ToList();
            if (sheets.Count == 0) return false;
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            foreach (var s in sheets)
            {
                var text = (s.SheetNumber + " - " + s.Name).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                var stream = "BT /F1 24 Tf 72 720 Td (" + text + ") Tj ET";
                objs.Add("<< /Length " + stream.Length + " >>\nstream\n" + stream + "\nendstream");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objs.Count + " 0 R >>");
                kids.Add(objs.Count);
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            var file = string.IsNullOrEmpty(options.FileName) ? Title : options.FileName;
            File.WriteAllBytes(System.IO.Path.Combine(folder, file + ".pdf"), Encoding.ASCII.GetBytes(pdf.ToString()));
            return true;
        }

        // ------------------------------------------------------------------ saving and opening

        public void SaveAs(string path, SaveAsOptions options)
        {
            if (File.Exists(path) && !(options?.OverwriteExistingFile ?? false))
                throw new Exceptions.InvalidOperationException("The file " + path + " already exists.");
            if (IsModifiable) throw new Exceptions.InvalidOperationException("The document cannot be saved while a transaction is open.");
            Write(path);
            PathName = path;
            Application?.Raise(a => a.RaiseSavedAs(this));
        }

        public void Save()
        {
            if (PathName.Length == 0) throw new Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
            if (IsModifiable) throw new Exceptions.InvalidOperationException("The document cannot be saved while a transaction is open.");
            Write(PathName);
            Application?.Raise(a => a.RaiseSaved(this));
        }

        public bool Close(bool saveModified)
        {
            if (saveModified && PathName.Length > 0) Save();
            _closed = true;
            Application?.Documents.Remove(this);
            Application?.Raise(a => a.RaiseClosed(this));
            return true;
        }

        void Write(string path)
        {
            var arr = new JsonArray();
            foreach (var e in Elements)
            {
                var o = new JsonObject
                {
                    ["class"] = e.GetType().FullName, ["id"] = e.Id.Value, ["unique_id"] = e.UniqueId, ["name"] = e.Name,
                    ["category"] = (int)e.Bic, ["type"] = e.TypeIdValue.Value, ["pinned"] = e.Pinned,
                    ["params"] = new JsonArray(e.Params.Select(p => (JsonNode)new JsonArray(p.Definition.Name, (int)p.StorageType,
                        p.Definition.DataType?.TypeId, (int)p.Bip, p.IsReadOnly,
                        p.Value is ElementId id ? id.Value : p.Value is double d ? d : p.Value is int i ? i : (JsonNode)(p.Value as string))).ToArray()),
                    ["entities"] = new JsonObject(e.Entities.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key.ToString(),
                        new JsonObject(kv.Value.Select(f => new KeyValuePair<string, JsonNode>(f.Key, f.Value)))))),
                    ["painted"] = new JsonObject(e.Painted.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key.ToString(), kv.Value.Value))),
                };
                if (e is ElementType t) o["family_name"] = t.FamilyNameValue;
                e.Write(o);
                arr.Add(o);
            }
            var root = new JsonObject
            {
                ["format"] = "brinovia-revit-standin/1", ["next_id"] = _nextId, ["elements"] = arr,
                ["defaults"] = new JsonObject(_defaults.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key.ToString(), kv.Value.Value))),
            };
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            File.WriteAllText(path, root.ToJsonString());
            IsModified = false;
        }

        internal static Document Read(string path)
        {
            JsonObject root;
            try { root = (JsonObject)JsonNode.Parse(File.ReadAllText(path)); }
            catch (Exception e) when (!(e is IOException)) { throw new Exceptions.InvalidOperationException("The file is not a Revit model: " + path); }
            var doc = new Document { PathName = path, Loading = true, _nextId = (long)root["next_id"] };
            var asm = typeof(Document).Assembly;
            foreach (JsonObject o in root["elements"].AsArray())
            {
                var e = (Element)Activator.CreateInstance(asm.GetType((string)o["class"]), true);
                e.Id = new ElementId((long)o["id"]);
                e.UniqueId = (string)o["unique_id"];
                e.Name = (string)o["name"];
                e.Bic = (BuiltInCategory)(int)o["category"];
                e.TypeIdValue = new ElementId((long)o["type"]);
                e.Pinned = (bool)o["pinned"];
                if (e is ElementType t) t.FamilyNameValue = (string)o["family_name"];
                e.Params.Clear();
                foreach (JsonArray a in o["params"].AsArray())
                {
                    var st = (StorageType)(int)a[1];
                    var v = a[5];
                    e.AddParam((string)a[0], st, new ForgeTypeId((string)a[2]), v == null ? null : st == StorageType.ElementId ? new ElementId((long)v)
                        : st == StorageType.Double ? (double)v : st == StorageType.Integer ? (int)v : (object)(string)v, (BuiltInParameter)(int)a[3], (bool)a[4]);
                }
                foreach (var kv in o["entities"].AsObject())
                    e.Entities[Guid.Parse(kv.Key)] = kv.Value.AsObject().ToDictionary(f => f.Key, f => (string)f.Value);
                foreach (var kv in o["painted"].AsObject()) e.Painted[int.Parse(kv.Key)] = new ElementId((long)kv.Value);
                e.Read(o);
                doc.Add(e);
            }
            foreach (var kv in root["defaults"].AsObject()) doc._defaults[(ElementTypeGroup)Enum.Parse(typeof(ElementTypeGroup), kv.Key)] = new ElementId((long)kv.Value);
            doc.Loading = false;
            doc.Regenerate();
            return doc;
        }

        /// <summary>The plain default template: two levels, a {3D} view, a plan per level, a sheet, a wall type,
        /// a floor type, a few materials and a furniture family with two types.</summary>
        internal static Document NewDefault(string title)
        {
            var d = new Document { UnsavedTitle = title, Loading = true };
            d.Add(new ProjectInfo { Name = "Project Information" });
            var l1 = d.Add(new Level { Name = "Level 1", ElevationValue = 0 });
            var l2 = d.Add(new Level { Name = "Level 2", ElevationValue = 10 });
            var t3 = d.Add(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional, FamilyNameValue = "3D View" });
            var tp = d.Add(new ViewFamilyType { Name = "Floor Plan", ViewFamily = ViewFamily.FloorPlan, FamilyNameValue = "Floor Plan" });
            var td = d.Add(new ViewFamilyType { Name = "Drafting View", ViewFamily = ViewFamily.Drafting, FamilyNameValue = "Drafting View" });
            d._defaults[ElementTypeGroup.ViewTypeDrafting] = td.Id;
            d.Add(new View3D { Name = "{3D}", TypeIdValue = t3.Id });
            d.Add(new ViewPlan { Name = "Level 1", LevelIdValue = l1.Id, TypeIdValue = tp.Id });
            d.Add(new ViewPlan { Name = "Level 2", LevelIdValue = l2.Id, TypeIdValue = tp.Id });
            d.Add(new ViewSheet { Name = "Unnamed", SheetNumber = "A101" });
            var wt = d.Add(new WallType { Name = "Generic - 8\"" });
            wt.LookupParameter("Width").Value = 8 / 12.0;
            var ft = d.Add(new FloorType { Name = "Generic 12\"" });
            d._defaults[ElementTypeGroup.WallType] = wt.Id;
            d._defaults[ElementTypeGroup.FloorType] = ft.Id;
            d.Add(new Material { Name = "Default", Color = new Color(128, 128, 128) });
            d.Add(new Material { Name = "Concrete", Color = new Color(170, 170, 165), MaterialClass = "Concrete" });
            var oak = d.Add(new Material { Name = "Oak", Color = new Color(180, 140, 90), MaterialClass = "Wood" });
            d.Add(new Material { Name = "Glass", Color = new Color(200, 230, 240), MaterialClass = "Glass", Transparency = 60 });
            var desk = d.Add(new Family { Name = "Desk", FamilyCategoryValue = BuiltInCategory.OST_Furniture });
            foreach (var (name, w, dep) in new[] { ("1200 x 600", 3.937, 1.969), ("1500 x 750", 4.921, 2.461) })
            {
                var s = FamilySymbol.Make(false);
                s.Name = name; s.FamilyId = desk.Id; s.Bic = BuiltInCategory.OST_Furniture;
                s.LookupParameter("Width").Value = w; s.LookupParameter("Depth").Value = dep;
                s.LookupParameter("Material").Value = oak.Id;
                d.Add(s);
            }
            d.Loading = false;
            return d;
        }
    }

    public class DWGExportOptions { public bool MergedViews { get; set; } }

    public class PDFExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; }
    }

    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }

    public class ImageExportOptions
    {
        internal List<ElementId> Views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public void SetViewsAndSheets(IList<ElementId> views) => Views = views.ToList();
    }

    // ---------------------------------------------------------------------- collector

    public abstract class ElementFilter { internal abstract bool Passes(Element e); }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<BuiltInCategory> _cats;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _cats = new HashSet<BuiltInCategory>(categories); }
        internal override bool Passes(Element e) => _cats.Contains(e.Bic);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> _q;
        public FilteredElementCollector(Document doc) { _q = doc.Elements.ToList(); }
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            var v = doc.GetElement(viewId) as View ?? throw new Exceptions.ArgumentsInconsistentException("Not a view.");
            _q = doc.Elements.Where(v.Shows).ToList();
        }
        public FilteredElementCollector OfClass(Type t) { _q = _q.Where(t.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory c) { _q = _q.Where(e => e.Bic == c); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _q = _q.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WherePasses(ElementFilter f) { _q = _q.Where(f.Passes); return this; }
        public IList<Element> ToElements() => _q.ToList();
        public IEnumerator<Element> GetEnumerator() => _q.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ translation) =>
            (doc.GetElement(id) ?? throw new Exceptions.ArgumentsInconsistentException("No such element.")).MoveBy(translation);

        public static void RotateElement(Document doc, ElementId id, Line axis, double angle) =>
            (doc.GetElement(id) ?? throw new Exceptions.ArgumentsInconsistentException("No such element.")).RotateAbout(axis.GetEndPoint(0), angle);
    }

    // ---------------------------------------------------------------------- transactions

    internal class UndoScope
    {
        public bool IsTransaction;
        public readonly List<Action> Undo = new List<Action>();
        public void Run() { for (int i = Undo.Count - 1; i >= 0; i--) Undo[i](); }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        readonly string _text;
        readonly FailureSeverity _severity;
        internal FailureMessageAccessor(string text, FailureSeverity severity) { _text = text; _severity = severity; }
        public string GetDescriptionText() => _text;
        public FailureSeverity GetSeverity() => _severity;
    }

    public class FailuresAccessor
    {
        readonly List<FailureMessageAccessor> _list;
        internal FailuresAccessor(List<FailureMessageAccessor> list) { _list = list; }
        public IList<FailureMessageAccessor> GetFailureMessages() => _list.ToList();
        public void DeleteWarning(FailureMessageAccessor f) => _list.Remove(f);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        internal bool ClearAfterRollback;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
    }

    public class Transaction : IDisposable
    {
        readonly Document _doc;
        UndoScope _scope;
        FailureHandlingOptions _options = new FailureHandlingOptions();
        TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document doc, string name) { _doc = doc; }
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) => _options = o;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_doc.IsModifiable) throw new Exceptions.InvalidOperationException("Another transaction is already open in this document.");
            _scope = new UndoScope { IsTransaction = true };
            _doc.Scopes.Add(_scope);
            _doc.Pending.Clear();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.Regenerate();
            if (_options.Preprocessor != null && _doc.Pending.Count > 0
                && _options.Preprocessor.PreprocessFailures(new FailuresAccessor(_doc.Pending)) == FailureProcessingResult.ProceedWithRollBack)
                return RollBack();
            _doc.Pending.Clear();
            _doc.Scopes.Remove(_scope);
            _doc.Scopes.LastOrDefault()?.Undo.AddRange(_scope.Undo);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _scope.Run();
            _doc.Scopes.Remove(_scope);
            _doc.Pending.Clear();
            _doc.Regenerate();
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        readonly Document _doc;
        UndoScope _scope;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document doc, string name) { _doc = doc; }

        /// <summary>
        /// Unlike Revit, this stub does not refuse to start a group while a transaction is already
        /// open. It also offers no Commit or Assimilate, so a started group only ends by RollBack
        /// or Dispose, which undoes everything recorded inside it.
        /// </summary>
        public TransactionStatus Start()
        {
            _scope = new UndoScope();
            _doc.Scopes.Add(_scope);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus RollBack()
        {
            _scope.Run();
            _doc.Scopes.Remove(_scope);
            _doc.Regenerate();
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Structure;

    public class Document
    {
        readonly DB.Document _doc;
        internal Document(DB.Document doc) { _doc = doc; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Exceptions.InvalidOperationException("The symbol is not active.");
            var cat = symbol.Family?.FamilyCategoryValue ?? BuiltInCategory.OST_GenericModel;
            if (cat == BuiltInCategory.OST_Doors || cat == BuiltInCategory.OST_Windows)
                throw new Exceptions.ArgumentsInconsistentException("This family needs a host.");
            var inst = new FamilyInstance(symbol.LookupParameter("Material") == null)
            {
                Bic = cat, TypeIdValue = symbol.Id, LevelIdValue = level?.Id ?? ElementId.InvalidElementId,
            };
            inst.Loc.Point = location;
            return _doc.Add(inst);
        }

        public Room NewRoom(Level level, UV point)
        {
            var n = _doc.Elements.OfType<Room>().Count() + 1;
            while (_doc.Elements.OfType<Room>().Any(r => r.Number == n.ToString())) n++;
            var room = new Room { LevelIdValue = level.Id };
            room.Loc.Point = new XYZ(point.U, point.V, level.Elevation);
            room.get_Parameter(BuiltInParameter.ROOM_NUMBER).Value = n.ToString();
            _doc.Add(room);
            room.Compute();
            if (room.Area <= 0) _doc.PostWarning("Room is not in a properly enclosed region");
            return room;
        }
    }
}
