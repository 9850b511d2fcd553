// Stand-in for Revit's API (see README): the application, its documents and events, and the
// custom exporter that hands each element's box to an export context as a mesh.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// Fixed in this stub, whereas Revit gives the version of the running application.
        /// </summary>
        public string VersionNumber => "2025";
        public string VersionBuild => "25.0.0.0 (stand-in)";
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;

        internal void RaiseOpened(Document d) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
        internal void RaiseCreated(Document d) => DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(d));
        internal void RaiseClosed(Document d) => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(d));
        internal void RaiseSaved(Document d) => DocumentSaved?.Invoke(this, new DocumentSavedEventArgs(d));
        internal void RaiseSavedAs(Document d) => DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(d));
        /// Event handlers run one at a time, as on Revit's single API thread.
        internal void Raise(Action<ControlledApplication> a) { lock (this) a(this); }
    }

    public class Application : ControlledApplication
    {
        int _untitled;
        public DocumentSet Documents { get; } = new DocumentSet();
        public double ShortCurveTolerance => 0.00256;
        /// The stand-in has no template folders: new models start from its plain default template.
        public string DefaultProjectTemplate => "";

        public Document NewProjectDocument(string templateFileName)
        {
            var d = Document.Read(templateFileName);
            d.PathName = "";
            d.UnsavedTitle = "Project" + (++_untitled);
            return Created(d);
        }

        /// <summary>
        /// The unit system argument is ignored here, whereas Revit sets up the new project with
        /// imperial or metric defaults as asked.
        /// </summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => Created(Document.NewDefault("Project" + (++_untitled)));

        Document Created(Document d)
        {
            d.Application = this;
            Documents.Add(d);
            Raise(a => a.RaiseCreated(d));
            return d;
        }

        /// <summary>Opens a saved model, or returns it when it is already open.</summary>
        public Document OpenDocumentFile(string path)
        {
            var open = Documents.FirstOrDefault(x => x.PathName.Length > 0 && string.Equals(Path.GetFullPath(x.PathName), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            if (!File.Exists(path)) throw new Exceptions.InvalidOperationException("The file " + path + " does not exist.");
            var d = Document.Read(path);
            d.Application = this;
            Documents.Add(d);
            Raise(a => a.RaiseOpened(d));
            return d;
        }
    }

    public class DocumentSet : IEnumerable<Document>
    {
        readonly List<Document> _docs = new List<Document>();
        internal void Add(Document d) => _docs.Add(d);
        internal void Remove(Document d) => _docs.Remove(d);
        public IEnumerator<Document> GetEnumerator() => _docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class DocumentEventArgs : RevitAPIEventArgs { public Document Document { get; } internal DocumentEventArgs(Document d) { Document = d; } }
    public class DocumentOpenedEventArgs : DocumentEventArgs { internal DocumentOpenedEventArgs(Document d) : base(d) { } }
    public class DocumentCreatedEventArgs : DocumentEventArgs { internal DocumentCreatedEventArgs(Document d) : base(d) { } }
    public class DocumentSavedEventArgs : DocumentEventArgs { internal DocumentSavedEventArgs(Document d) : base(d) { } }
    public class DocumentSavedAsEventArgs : DocumentEventArgs { internal DocumentSavedAsEventArgs(Document d) : base(d) { } }
    /// <summary>The closed document is no longer usable, as in Revit.</summary>
    public class DocumentClosedEventArgs : RevitAPIEventArgs { internal DocumentClosedEventArgs(Document d) { } }
}

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }

    public class ViewNode { public ElementId ViewId { get; internal set; } }
    public class ElementNode { public ElementId ElementId { get; internal set; } }
    public class InstanceNode { internal Transform T; public Transform GetTransform() => T; }
    public class MaterialNode
    {
        public ElementId MaterialId { get; internal set; }
        public Color Color { get; internal set; }
        public double Transparency { get; internal set; }
    }

    public class PolymeshFacet { public int V1 { get; internal set; } public int V2 { get; internal set; } public int V3 { get; internal set; } }

    public class PolymeshTopology
    {
        internal List<XYZ> Points = new List<XYZ>();
        internal List<PolymeshFacet> Facets = new List<PolymeshFacet>();
        public int NumberOfPoints => Points.Count;
        public int NumberOfFacets => Facets.Count;
        public IList<XYZ> GetPoints() => Points;
        public IList<PolymeshFacet> GetFacets() => Facets;
    }

    /// <summary>What CustomExporter calls while it walks a 3D view.</summary>
    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    /// <summary>Walks the elements a 3D view shows; each one's box arrives as a mesh per face, with the
    /// face's material. Family instances come in their own frame inside OnInstanceBegin/End.</summary>
    public class CustomExporter
    {
        readonly Document _doc;
        readonly IExportContext _ctx;
        /// <summary>
        /// Stored but never read by this stub's Export, whereas in Revit it decides whether
        /// geometric objects such as curves and points are sent to the context.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; }
        /// <summary>
        /// Never read here, whereas in Revit, when it is true, the export stops at an unexpected
        /// error.
        /// </summary>
        public bool ShouldStopOnError { get; set; } = true;
        public CustomExporter(Document doc, IExportContext context) { _doc = doc; _ctx = context; }

        public void Export(View view)
        {
            if (!(view is View3D)) throw new Exceptions.InvalidOperationException("CustomExporter exports 3D views only.");
            if (!_ctx.Start()) return;
            _ctx.OnViewBegin(new ViewNode { ViewId = view.Id });
            foreach (var e in _doc.Elements.Where(x => view.Shows(x) && !(x is Architecture.Room)).ToList())
            {
                if (_ctx.IsCanceled()) break;
                var corners = e.Corners();
                if (corners == null || _ctx.OnElementBegin(e.Id) == RenderNodeAction.Skip) continue;
                InstanceNode inst = null;
                if (e is FamilyInstance fi)
                {
                    var t = Transform.CreateRotationAtPoint(XYZ.BasisZ, fi.Loc.Rotation, XYZ.Zero);
                    t.Origin = fi.Loc.Point;
                    inst = new InstanceNode { T = t };
                    // Corners in the instance's own frame: unrotated, about its origin.
                    var inv = Transform.CreateRotationAtPoint(XYZ.BasisZ, -fi.Loc.Rotation, XYZ.Zero);
                    corners = corners.Select(c => inv.OfVector(c - fi.Loc.Point)).ToArray();
                    _ctx.OnInstanceBegin(inst);
                }
                for (int f = 0; f < 6; f++)
                {
                    var mid = e.Painted.TryGetValue(f, out var pm) ? pm
                        : e.LookupParameter("Material")?.AsElementId() is ElementId im && im != ElementId.InvalidElementId ? im
                        : _doc.GetElement(e.TypeIdValue)?.LookupParameter("Material")?.AsElementId() ?? ElementId.InvalidElementId;
                    var m = _doc.GetElement(mid) as Material;
                    _ctx.OnMaterial(new MaterialNode { MaterialId = mid, Color = m?.Color ?? _doc.ColorOf(e), Transparency = (m?.Transparency ?? 0) / 100.0 });
                    var mesh = new PolymeshTopology();
                    foreach (var i in Solid.Quads[f]) mesh.Points.Add(corners[i]);
                    mesh.Facets.Add(new PolymeshFacet { V1 = 0, V2 = 1, V3 = 2 });
                    mesh.Facets.Add(new PolymeshFacet { V1 = 0, V2 = 2, V3 = 3 });
                    _ctx.OnPolymesh(mesh);
                }
                if (inst != null) _ctx.OnInstanceEnd(inst);
                _ctx.OnElementEnd(e.Id);
            }
            _ctx.OnViewEnd(view.Id);
            _ctx.Finish();
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionMode Mode { get; }
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    }
}
