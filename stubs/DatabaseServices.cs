// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices), which no registry serves:
// a drawing held in memory with its transactions and the entities that ArcEdit edits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Colors
{
    public class Color
    {
        public short ColorIndex { get; set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DxfCode { Start = 0 }

    public enum LineWeight { ByLayer = -1 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer
    {
        readonly List<TypedValue> values;

        public ResultBuffer(params TypedValue[] values) { this.values = values.ToList(); }

        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }

        internal DBObject Object { get; }

        /// <summary>
        /// With no transaction started this fails on a null TopTransaction, where AutoCAD throws
        /// eNoActiveTransactions.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Object.Database.TransactionManager.TopTransaction.GetObject(this, mode);
    }

    public class Database
    {
        public Database()
        {
            TransactionManager = new TransactionManager();
            CurrentSpaceId = new BlockTableRecord { Database = this }.ObjectId;
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId CurrentSpaceId { get; }
    }

    public class TransactionManager
    {
        readonly Stack<Transaction> transactions = new Stack<Transaction>();

        public Transaction TopTransaction => transactions.Count > 0 ? transactions.Peek() : null;

        public Transaction StartTransaction()
        {
            transactions.Push(new Transaction(transactions));
            return transactions.Peek();
        }

        /// <summary>Nothing is drawn here.</summary>
        public void QueueForGraphicsFlush() { }
    }

    /// <summary>
    /// Disposed without Commit, it gives every object opened for write its earlier state back: an
    /// erased object comes back, and an owner loses the entities appended to it.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly Stack<Transaction> transactions;
        readonly Dictionary<DBObject, DBObject> saved = new Dictionary<DBObject, DBObject>();
        bool ended;

        internal Transaction(Stack<Transaction> transactions) { this.transactions = transactions; }

        /// <summary>
        /// Both modes hand back the same object and no member checks the mode, unlike AutoCAD,
        /// which throws eNotOpenForWrite when an object opened for read is changed or erased.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (mode == OpenMode.ForWrite && !saved.ContainsKey(id.Object))
                saved[id.Object] = id.Object.Snapshot();
            return id.Object;
        }

        /// <summary>The owner, opened for write, already undoes the append.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        /// <summary>
        /// Commit drops the snapshots, so aborting an enclosing transaction restores only the
        /// objects that it opened for write itself, unlike AutoCAD, where aborting the outer
        /// transaction also undoes committed inner ones.
        /// </summary>
        public void Commit()
        {
            saved.Clear();
            Dispose();
        }

        public void Dispose()
        {
            if (ended)
                return;
            foreach (KeyValuePair<DBObject, DBObject> pair in saved)
                pair.Key.Restore(pair.Value);
            transactions.Pop();
            ended = true;
        }
    }

    public abstract class DBObject : RXObject, IDisposable
    {
        public Database Database { get; internal set; }
        public ObjectId ObjectId => Database == null ? default : new ObjectId(this);
        public bool IsErased { get; private set; }

        public void Erase() => IsErased = true;
        public void Dispose() { }

        internal DBObject Snapshot() => (DBObject)MemberwiseClone();

        internal void Restore(DBObject saved)
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(saved));
        }
    }

    /// <summary>A space of the drawing; listing it gives the entities that are not erased.</summary>
    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        ImmutableList<Entity> entities = ImmutableList<Entity>.Empty;

        public ObjectId AppendEntity(Entity entity)
        {
            entity.Database = Database;
            entities = entities.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(e => !e.IsErased).Select(e => e.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTableRecord
    {
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    }

    public abstract class Entity : DBObject
    {
        public Color Color { get; set; }
        public string Layer { get; set; } = "0";
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1.0;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public ResultBuffer XData { get; set; }

        /// <summary>Nothing is drawn here.</summary>
        public void Highlight() { }
        public void Unhighlight() { }
    }

    public abstract class Curve : Entity
    {
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Matrix3d Ecs => Matrix3d.PlaneToWorld(Normal);

        /// <summary>The angle brought into [0, 2π).</summary>
        protected static double Normalize(double angle)
        {
            angle %= 2 * Math.PI;
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
    }

    public class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    /// <summary>Its angles are measured from the X axis of its ECS.</summary>
    public class Arc : Curve
    {
        double startAngle, endAngle;

        public Arc(Point3d center, double radius, double startAngle, double endAngle)
            : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }

        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get => startAngle; set => startAngle = Normalize(value); }
        public double EndAngle { get => endAngle; set => endAngle = Normalize(value); }
    }

    /// <summary>Its angles are measured from the major axis; equal angles make the full ellipse.</summary>
    public class Ellipse : Curve
    {
        double startAngle, sweep;

        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Set(center, unitNormal, majorAxis, radiusRatio, startAngle, endAngle);
        }

        public Point3d Center { get; private set; }
        public Vector3d MajorAxis { get; private set; }
        public Vector3d MinorAxis => Normal.CrossProduct(MajorAxis) * RadiusRatio;
        public double RadiusRatio { get; private set; }
        public bool Closed => sweep == 2 * Math.PI;
        public double StartAngle { get => startAngle; set => SetAngles(value, EndAngle); }
        public double EndAngle { get => startAngle + sweep; set => SetAngles(startAngle, value); }

        public void Set(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center; Normal = unitNormal; MajorAxis = majorAxis; RadiusRatio = radiusRatio;
            this.startAngle = Normalize(startAngle);
            sweep = Sweep(startAngle, endAngle);
            if (sweep == 0)
                sweep = 2 * Math.PI;
        }

        /// <summary>Setting one angle is refused where it would leave no sweep.</summary>
        void SetAngles(double start, double end)
        {
            double d = Sweep(start, end);
            if (d == 0)
                throw new ArgumentException("eInvalidInput: the start and end angles are equal.");
            startAngle = Normalize(start);
            sweep = d;
        }

        static double Sweep(double start, double end)
        {
            double d = Normalize(end - start);
            return d < 1e-9 || d > 2 * Math.PI - 1e-9 ? 0 : d;
        }
    }

    /// <summary>Lightweight polyline: 2D vertices in its OCS, at elevation 0, with their bulges.</summary>
    public class Polyline : Curve
    {
        ImmutableList<(Point2d Point, double Bulge)> vertices = ImmutableList<(Point2d, double)>.Empty;

        public bool Closed { get; set; }
        public int NumberOfVertices => vertices.Count;

        /// <summary>
        /// Both widths are dropped in this stub, while AutoCAD stores them for each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => vertices = vertices.Insert(index, (pt, bulge));
        public Point2d GetPoint2dAt(int index) => vertices[index].Point;
        public Point3d GetPoint3dAt(int index) => Ocs(index).TransformBy(Ecs);
        public double GetBulgeAt(int index) => vertices[index].Bulge;
        public void SetBulgeAt(int index, double bulge) => vertices = vertices.SetItem(index, (vertices[index].Point, bulge));

        /// <summary>The point goes along the direction onto the polyline's plane, then to its closest point.</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            // The extend argument is ignored and the closest point never lies beyond the ends,
            // whereas AutoCAD extends the curve when it is true.
            Point3d p = givenPoint + direction * (-givenPoint.GetAsVector().DotProduct(Normal) / direction.DotProduct(Normal));
            return Closest(p.TransformBy(Ecs.Inverse()), out _).TransformBy(Ecs);
        }

        /// <summary>The segment's index plus the fraction along it: a whole number at a vertex.</summary>
        public double GetParameterAtPoint(Point3d point)
        {
            Closest(point.TransformBy(Ecs.Inverse()), out double param);
            return param;
        }

        Point3d Ocs(int index) => new Point3d(vertices[index].Point.X, vertices[index].Point.Y, 0);

        Point3d Closest(Point3d point, out double param)
        {
            Point3d p = new Point3d(point.X, point.Y, 0), best = p;
            double distance = double.MaxValue;
            param = 0;
            for (int i = 0; i < (Closed ? NumberOfVertices : NumberOfVertices - 1); i++)
            {
                Point3d a = Ocs(i), b = Ocs((i + 1) % NumberOfVertices), q;
                Vector3d chord = b - a;
                double bulge = vertices[i].Bulge, t;
                if (bulge == 0)
                {
                    t = Math.Max(0, Math.Min(1, (p - a).DotProduct(chord) / chord.DotProduct(chord)));
                    q = a + chord * t;
                }
                else
                {
                    // The centre lies off the chord's midpoint, on its left for a positive bulge.
                    Point3d c = a + chord / 2 + Vector3d.ZAxis.CrossProduct(chord) * ((1 - bulge * bulge) / (4 * bulge));
                    double sweep = 4 * Math.Abs(Math.Atan(bulge));
                    double phi = (a - c).GetAngleTo(p - c, bulge > 0 ? Vector3d.ZAxis : -Vector3d.ZAxis);
                    t = phi <= sweep ? phi / sweep : phi - sweep < 2 * Math.PI - phi ? 1 : 0;
                    q = phi <= sweep ? c + (p - c).GetNormal() * (a - c).Length : t == 1 ? b : a;
                }
                if (q.IsEqualTo(a))
                    t = 0;
                else if (q.IsEqualTo(b))
                    t = 1;
                double d = (p - q).Length;
                if (d < distance)
                {
                    distance = d;
                    best = q;
                    param = i + t;
                }
            }
            return best;
        }
    }
}
