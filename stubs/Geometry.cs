// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), which no registry serves: only the
// members that ArcEdit calls, computed for real.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public bool IsEqualTo(Point2d point) => new Point3d(X, Y, 0).IsEqualTo(new Point3d(point.X, point.Y, 0));
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Vector3d GetVectorTo(Point3d point) => point - this;
        public Point3d TransformBy(Matrix3d matrix) => Origin + matrix.Apply(X, Y, Z, 1);
        public bool IsEqualTo(Point3d point) => (point - this).Length <= 1e-10;

        /// <summary>The point in the plane's own axes, chosen by the arbitrary axis algorithm.</summary>
        public Point2d Convert2d(Plane plane)
        {
            Point3d p = (Origin + (this - plane.Origin)).TransformBy(Matrix3d.PlaneToWorld(plane.Normal).Inverse());
            return new Point2d(p.X, p.Y);
        }

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => $"({X:0.###},{Y:0.###},{Z:0.###})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(DotProduct(this));
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d GetNormal() => this / Length;
        public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= 1e-10 * Length * v.Length;
        public Vector3d TransformBy(Matrix3d matrix) => matrix.Apply(X, Y, Z, 0);

        /// <summary>The angle from this vector to v, counter-clockwise about the reference, in [0, 2π).</summary>
        public double GetAngleTo(Vector3d v, Vector3d referenceVector)
        {
            Vector3d cross = CrossProduct(v);
            double angle = Math.Atan2(cross.Length, DotProduct(v));
            return cross.DotProduct(referenceVector) < 0 ? 2 * Math.PI - angle : angle;
        }

        public static Vector3d operator -(Vector3d v) => v * -1;
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator /(Vector3d v, double d) => v * (1 / d);
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin; Xaxis = xAxis; Yaxis = yAxis; Zaxis = zAxis;
        }

        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>An affine transform, its 16 values row by row.</summary>
    public struct Matrix3d
    {
        readonly double[] m;

        public Matrix3d(double[] data) { m = (double[])data.Clone(); }

        public static Matrix3d Identity => FromAxes(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Point3d.Origin.TransformBy(this),
            Vector3d.XAxis.TransformBy(this), Vector3d.YAxis.TransformBy(this), Vector3d.ZAxis.TransformBy(this));

        internal Vector3d Apply(double x, double y, double z, double w) => new Vector3d(
            m[0] * x + m[1] * y + m[2] * z + m[3] * w,
            m[4] * x + m[5] * y + m[6] * z + m[7] * w,
            m[8] * x + m[9] * y + m[10] * z + m[11] * w);

        static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new Matrix3d(new[] {
            x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1.0 });

        public Matrix3d Inverse()
        {
            // The rows of the inverse of the axes are the cross products of the other two axes.
            CoordinateSystem3d c = CoordinateSystem3d;
            // Only the axes and origin are read, so a bottom row other than 0 0 0 1 is ignored,
            // unlike AutoCAD's full inverse.
            Vector3d[] rows = { c.Yaxis.CrossProduct(c.Zaxis), c.Zaxis.CrossProduct(c.Xaxis), c.Xaxis.CrossProduct(c.Yaxis) };
            double det = c.Xaxis.DotProduct(rows[0]);
            double[] r = new double[16];
            r[15] = 1;
            for (int i = 0; i < 3; i++)
            {
                Vector3d row = rows[i] / det;
                r[4 * i] = row.X; r[4 * i + 1] = row.Y; r[4 * i + 2] = row.Z;
                r[4 * i + 3] = -row.DotProduct(c.Origin.GetAsVector());
            }
            return new Matrix3d(r);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] r = new double[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++)
                    r[i] += a.m[i / 4 * 4 + k] * b.m[k * 4 + i % 4];
            return new Matrix3d(r);
        }

        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            return FromAxes(toOrigin, toXAxis, toYAxis, toZAxis) * FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();
        }

        /// <summary>The object coordinate system of a normal, by the DXF arbitrary axis algorithm.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d n = normal.GetNormal();
            Vector3d x = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(n).GetNormal();
            return FromAxes(Point3d.Origin, x, n.CrossProduct(x), n);
        }
    }

    public class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal; }

        internal Point3d Origin { get; }
        internal Vector3d Normal { get; }
    }

    /// <summary>The unbounded line through two points.</summary>
    public class Line2d
    {
        readonly Point2d point1, point2;

        public Line2d(Point2d point1, Point2d point2) { this.point1 = point1; this.point2 = point2; }

        public bool IsOn(Point2d point) => Math.Abs((point2.X - point1.X) * (point.Y - point1.Y) - (point.X - point1.X) * (point2.Y - point1.Y))
            <= 1e-10 * Math.Sqrt(Math.Pow(point2.X - point1.X, 2) + Math.Pow(point2.Y - point1.Y, 2));
    }

    /// <summary>The arc from a start point through a point to an end point.</summary>
    public class CircularArc2d
    {
        public CircularArc2d(Point2d startPoint, Point2d point, Point2d endPoint)
        {
            if (new Line2d(startPoint, endPoint).IsOn(point))
                throw new ArgumentException("No circle passes through three collinear points.");
            // The arc through the middle point sweeps 2π less twice the angle that the ends make
            // at that point (the inscribed angle).
            double angle = Math.Atan2(startPoint.Y - point.Y, startPoint.X - point.X) - Math.Atan2(endPoint.Y - point.Y, endPoint.X - point.X);
            EndAngle = 2 * Math.PI - 2 * Math.Abs(Math.IEEERemainder(angle, 2 * Math.PI));
        }

        /// <summary>Angles are measured from the start point.</summary>
        public double StartAngle => 0;
        public double EndAngle { get; }
    }
}
