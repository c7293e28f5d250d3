// Stand-in for the AutoCAD .NET API namespace Autodesk.AutoCAD.Geometry: points, vectors and the
// affine matrices, holding only what GeoDraftSheets.Cad and the stand-in host call.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public bool IsEqualTo(Vector3d v) => (this - v).Length <= 1e-10;
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double k) => new Vector3d(a.X * k, a.Y * k, a.Z * k);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Scale3d
    {
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>An affine transform kept as the upper 3 × 4 rows; no array means identity.</summary>
    public struct Matrix3d
    {
        private readonly double[] m;
        private Matrix3d(double[] m) { this.m = m; }
        /// <summary>
        /// A default(Matrix3d) has no array and so reads as identity here, whereas AutoCAD's
        /// default-constructed Matrix3d has all its entries zero.
        /// </summary>
        private double E(int r, int c) => m != null ? m[r * 4 + c] : r == c ? 1 : 0;
        public static Matrix3d Identity => new Matrix3d(null);
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis * (1 / axis.Length);
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var rotation = new Matrix3d(new[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0
            });
            return Displacement(center - rotation.Apply(center)) * rotation;
        }
        /// <summary>The product applies b first, then a.</summary>
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[12];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                    r[i * 4 + j] = a.E(i, 0) * b.E(0, j) + a.E(i, 1) * b.E(1, j) + a.E(i, 2) * b.E(2, j) + (j == 3 ? a.E(i, 3) : 0);
            return new Matrix3d(r);
        }
        internal Vector3d Apply(Vector3d v) => new Vector3d(
            E(0, 0) * v.X + E(0, 1) * v.Y + E(0, 2) * v.Z, E(1, 0) * v.X + E(1, 1) * v.Y + E(1, 2) * v.Z, E(2, 0) * v.X + E(2, 1) * v.Y + E(2, 2) * v.Z);
        internal Point3d Apply(Point3d p) => Point3d.Origin + Apply(p - Point3d.Origin) + new Vector3d(E(0, 3), E(1, 3), E(2, 3));
    }
}
