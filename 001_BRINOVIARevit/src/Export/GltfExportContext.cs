/*
 * Collects model geometry during a CustomExporter walk and feeds it to a GltfWriter as world-space
 * triangles. Revit calls these callbacks in nesting order. Instance begin and end push and pop
 * transforms on a stack. OnMaterial selects the current material, reusing one object per id,
 * colour and transparency. OnPolymesh maps each point through the whole stack, then adds each
 * facet with the current material. The element counter and material cache last for one export, and
 * Finish logs the totals.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BRINOVIA.Revit.Core.Gltf;

namespace BRINOVIA.Revit.Export
{
    /// <summary>
    /// Turns what CustomExporter hands over (elements, materials, meshes inside instance
    /// transforms) into GltfWriter triangles, in Revit feet, with the current material's colour.
    /// </summary>
    public class GltfExportContext : IExportContext
    {
        readonly Document _doc;
        readonly GltfWriter _writer;
        readonly Action<string> _log;
        /// <summary>
        /// Stack of instance transforms, outermost first. Each OnInstanceBegin pushes one and the
        /// matching OnInstanceEnd pops it, so nested instances compose correctly.
        /// </summary>
        readonly List<Transform> _transforms = new List<Transform>();
        readonly Dictionary<string, GltfMaterial> _materials = new Dictionary<string, GltfMaterial>();
        GltfMaterial _current;
        public int Elements { get; private set; }

        public GltfExportContext(Document doc, GltfWriter writer, Action<string> log)
        {
            _doc = doc;
            _writer = writer;
            _log = log ?? (_ => { });
        }

        public bool Start() => true;
        public void Finish() => _log("3D model: " + Elements + " element(s), " + _writer.TriangleCount + " triangles.");
        public bool IsCanceled() => false;
        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            Elements++;
            // Cleared so that meshes arriving before this element's first OnMaterial get a null
            // material rather than the previous element's.
            _current = null;
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId) { }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            _transforms.Add(node.GetTransform());
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node) => _transforms.RemoveAt(_transforms.Count - 1);

        /// <summary>sRGB 0..255 to glTF's linear 0..1.</summary>
        static float Linear(byte c)
        {
            var s = c / 255.0;
            // Standard sRGB decoding. For example, 255 gives 1.0, 128 gives about 0.216, and 10
            // gives 10/255/12.92 ≈ 0.0030 through the linear branch.
            return (float)(s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4));
        }

        public void OnMaterial(MaterialNode node)
        {
            var c = node.Color;
            // Key shape is id:r,g,b:transparency, so the same material id seen with a different
            // colour or transparency becomes its own glTF material.
            var key = node.MaterialId.Value + ":" + c.Red + "," + c.Green + "," + c.Blue + ":" + node.Transparency;
            if (!_materials.TryGetValue(key, out var m))
            {
                var name = (_doc.GetElement(node.MaterialId) as Material)?.Name ?? "Default";
                _materials[key] = m = new GltfMaterial
                {
                    Key = key, Name = name, R = Linear(c.Red), G = Linear(c.Green), B = Linear(c.Blue),
                    A = (float)(1 - node.Transparency),
                };
            }
            _current = m;
        }

        XYZ World(XYZ p)
        {
            // Innermost instance first, out to the model.
            for (int i = _transforms.Count - 1; i >= 0; i--) p = _transforms[i].OfPoint(p);
            return p;
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            var pts = node.GetPoints();
            var world = new double[pts.Count][];
            // Each point is transformed once per mesh, and facets then index into these world
            // coordinates, so shared vertices are not transformed again.
            for (int i = 0; i < pts.Count; i++) { var w = World(pts[i]); world[i] = new[] { w.X, w.Y, w.Z }; }
            foreach (var f in node.GetFacets())
                _writer.AddTriangle(_current, world[f.V1], world[f.V2], world[f.V3]);
        }
    }
}
