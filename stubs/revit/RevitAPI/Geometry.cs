// Stand-in for Revit's API (see README): geometry value types, plain math.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
        public static XYZ operator /(XYZ a, double k) => a.Multiply(1 / k);
        public XYZ Multiply(double k) => new XYZ(X * k, Y * k, Z * k);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : Multiply(1 / l); }
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        internal bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }
        public UV(double u, double v) { U = u; V = v; }
    }

    public class Transform
    {
        public XYZ Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        /// <summary>
        /// The axis argument is ignored here. This stub always turns about the Z axis through the
        /// point, while Revit rotates about the given axis. For example, a quarter turn at point
        /// (1,0,0) moves (2,0,0) to (1,1,0), whatever axis is passed.
        /// </summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            var t = new Transform { BasisX = new XYZ(c, s, 0), BasisY = new XYZ(-s, c, 0) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int i);
        internal abstract Curve Transformed(Func<XYZ, XYZ> f);
    }

    public class Line : Curve
    {
        readonly XYZ _a, _b;
        Line(XYZ a, XYZ b) { _a = a; _b = b; }
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 0.00256) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(a, b);
        }
        public override XYZ GetEndPoint(int i) => i == 0 ? _a : _b;
        internal override Curve Transformed(Func<XYZ, XYZ> f) => new Line(f(_a), f(_b));
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> _curves = new List<Curve>();
        public void Append(Curve c) => _curves.Add(c);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Location { }

    public class LocationPoint : Location
    {
        public XYZ Point { get; internal set; }
        public double Rotation { get; internal set; }
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; internal set; }
    }

    public class Color
    {
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// IsValid is fixed at true in this stub. In Revit it is false for a Color that holds no
        /// value, such as one returned for an unset override.
        /// </summary>
        public bool IsValid => true;
        public Color(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
    }

    public abstract class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> Objects = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A box-shaped solid: eight corners and six faces.</summary>
    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new FaceArray();
        internal XYZ[] Corners;

        internal static Solid Box(XYZ[] corners)
        {
            var s = new Solid { Corners = corners };
            for (int i = 0; i < 6; i++) s.Faces.Add(new Face { Index = i, Owner = s });
            return s;
        }

        /// Outward-facing quads (corner indices, counterclockwise from outside) of a box whose
        /// corners are bottom 0-3 then top 4-7, both counterclockwise seen from above.
        internal static readonly int[][] Quads =
        {
            new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
        };
    }

    public class Face : GeometryObject
    {
        internal int Index;
        internal Solid Owner;
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> _faces = new List<Face>();
        public int Size => _faces.Count;
        internal void Add(Face f) => _faces.Add(f);
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewOrientation3D
    {
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { EyePosition = eye; UpDirection = up; ForwardDirection = forward; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m) : base(m) { } }
    public class ArgumentsInconsistentException : ApplicationException { public ArgumentsInconsistentException(string m) : base(m) { } }
    public class ModificationForbiddenException : ApplicationException { public ModificationForbiddenException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
}
