/*
 * Stands in for AutoCAD: the entities of Autodesk.AutoCAD.DatabaseServices that the plug-in
 * creates or reads, with their geometry computed for real: polylines with bulged segments, lines,
 * arcs, circles, single-line text and block references. Explode gives a polyline's lines and arcs
 * and a block reference's entities moved to its position; what AutoCAD cannot explode throws.
 * MText, Spline, Ellipse, Hatch and Dimension exist for type checks only. Text extents take each
 * character as 0.6 of the text height wide, since there are no fonts here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Supplies drawing entities whose extents come from their own points. Polylines turn each
    /// bulge into an arc to get their length, area, extents and explode result. Block references
    /// explode by cloning their block's entities and moving each one by Position minus the block's
    /// origin through the internal Move override. CheckWritable refuses an entity whose layer in
    /// the owning database is locked.
    /// </summary>
    public enum TextHorizontalMode
    {
        TextLeft = 0,
        TextCenter = 1
    }

    public enum TextVerticalMode
    {
        TextBase = 0,
        TextVerticalMid = 2
    }

    public abstract class Entity : DBObject
    {
        private readonly string _className;
        private readonly string _dxfName;

        protected Entity(string className, string dxfName)
        {
            _className = className;
            _dxfName = dxfName;
            Layer = "0";
        }

        public string Layer { get; set; }

        public ObjectId LayerId
        {
            get
            {
                LayerTableRecord layer = Database == null ? null : Database.FindLayer(Layer);
                return layer == null ? ObjectId.Null : layer.ObjectId;
            }
        }

        /// <summary>
        /// Entities with no override of their own, which here means MText, Hatch, Spline, Ellipse
        /// and Dimension, throw InvalidExtents in this stub, unlike AutoCAD, which computes a box
        /// for them.
        /// </summary>
        public virtual Extents3d GeometricExtents
        {
            get { throw new Exception(ErrorStatus.InvalidExtents); }
        }

        public RXClass GetRXClass()
        {
            return new RXClass(_className, _dxfName);
        }

        public virtual void Explode(DBObjectCollection entitySet)
        {
            throw new Exception(ErrorStatus.NotApplicable);
        }

        internal virtual void Move(double dx, double dy)
        {
        }

        internal override void CheckWritable()
        {
            LayerTableRecord layer = Database == null ? null : Database.FindLayer(Layer);
            if (layer != null && layer.IsLocked)
            {
                throw new Exception(ErrorStatus.OnLockedLayer);
            }
        }

        internal static Extents3d ExtentsOf(IEnumerable<Point2d> points)
        {
            List<Point2d> list = points.ToList();
            return new Extents3d(
                new Point3d(list.Min(point => point.X), list.Min(point => point.Y), 0),
                new Point3d(list.Max(point => point.X), list.Max(point => point.Y), 0));
        }
    }

    /// <summary>
    /// Parameters and distances are given by Line and Arc; the other curves refuse them.
    /// </summary>
    public abstract class Curve : Entity
    {
        protected Curve(string className, string dxfName)
            : base(className, dxfName)
        {
        }

        public virtual Point3d StartPoint
        {
            get { throw new Exception(ErrorStatus.NotApplicable); }
            set { throw new Exception(ErrorStatus.NotApplicable); }
        }

        public virtual Point3d EndPoint
        {
            get { throw new Exception(ErrorStatus.NotApplicable); }
            set { throw new Exception(ErrorStatus.NotApplicable); }
        }

        public virtual double StartParam
        {
            get { throw new Exception(ErrorStatus.NotApplicable); }
        }

        public virtual double EndParam
        {
            get { throw new Exception(ErrorStatus.NotApplicable); }
        }

        /// <summary>
        /// Polyline, Circle, Spline and Ellipse throw NotApplicable for start and end points,
        /// parameters and distances in this stub, unlike AutoCAD, where every curve answers these
        /// queries.
        /// </summary>
        public virtual double GetDistanceAtParameter(double value)
        {
            throw new Exception(ErrorStatus.NotApplicable);
        }
    }

    public sealed class Line : Curve
    {
        public Line()
            : base("AcDbLine", "LINE")
        {
        }

        public Line(Point3d startPoint, Point3d endPoint)
            : this()
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public override Point3d StartPoint { get; set; }
        public override Point3d EndPoint { get; set; }

        public override double StartParam
        {
            get { return 0; }
        }

        public override double EndParam
        {
            get { return new Point2d(StartPoint.X, StartPoint.Y).GetDistanceTo(new Point2d(EndPoint.X, EndPoint.Y)); }
        }

        public override Extents3d GeometricExtents
        {
            get { return ExtentsOf(new[] { new Point2d(StartPoint.X, StartPoint.Y), new Point2d(EndPoint.X, EndPoint.Y) }); }
        }

        public override double GetDistanceAtParameter(double value)
        {
            return value - StartParam;
        }

        internal override void Move(double dx, double dy)
        {
            StartPoint = new Point3d(StartPoint.X + dx, StartPoint.Y + dy, StartPoint.Z);
            EndPoint = new Point3d(EndPoint.X + dx, EndPoint.Y + dy, EndPoint.Z);
        }
    }

    /// <summary>
    /// Runs counterclockwise from StartAngle to EndAngle, both in radians; the parameter is the
    /// angle, so the end parameter passes 2π when the arc crosses angle 0.
    /// </summary>
    public sealed class Arc : Curve
    {
        public Arc()
            : base("AcDbArc", "ARC")
        {
        }

        public Arc(Point3d center, double radius, double startAngle, double endAngle)
            : this()
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        public override Point3d StartPoint
        {
            get { return PointAt(StartAngle); }
        }

        public override Point3d EndPoint
        {
            get { return PointAt(EndAngle); }
        }

        public override double StartParam
        {
            get { return StartAngle; }
        }

        public override double EndParam
        {
            get { return EndAngle > StartAngle ? EndAngle : EndAngle + 2 * Math.PI; }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var points = new List<Point2d> { ToPoint2d(StartPoint), ToPoint2d(EndPoint) };
                // Each quarter point of the circle that the sweep passes widens the box.
                for (double angle = 0; angle < EndParam; angle += Math.PI / 2)
                {
                    if (angle > StartParam)
                    {
                        points.Add(ToPoint2d(PointAt(angle)));
                    }
                }
                return ExtentsOf(points);
            }
        }

        public override double GetDistanceAtParameter(double value)
        {
            return Radius * (value - StartParam);
        }

        internal override void Move(double dx, double dy)
        {
            Center = new Point3d(Center.X + dx, Center.Y + dy, Center.Z);
        }

        private Point3d PointAt(double angle)
        {
            return new Point3d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);
        }

        private static Point2d ToPoint2d(Point3d point)
        {
            return new Point2d(point.X, point.Y);
        }
    }

    public sealed class Circle : Curve
    {
        public Circle()
            : base("AcDbCircle", "CIRCLE")
        {
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }

        public override Extents3d GeometricExtents
        {
            get { return ExtentsOf(new[] { new Point2d(Center.X - Radius, Center.Y - Radius), new Point2d(Center.X + Radius, Center.Y + Radius) }); }
        }

        internal override void Move(double dx, double dy)
        {
            Center = new Point3d(Center.X + dx, Center.Y + dy, Center.Z);
        }
    }

    /// <summary>
    /// A lightweight polyline: vertices with the bulge of the segment that starts at each, the
    /// bulge being the tangent of a quarter of the segment's signed sweep.
    /// </summary>
    public sealed class Polyline : Curve
    {
        private List<Point2d> _points = new List<Point2d>();
        private List<double> _bulges = new List<double>();

        public Polyline()
            : base("AcDbPolyline", "LWPOLYLINE")
        {
        }

        public bool Closed { get; set; }

        public int NumberOfVertices
        {
            get { return _points.Count; }
        }

        public double Length
        {
            get { return Segments().Sum(segment => segment.Length); }
        }

        /// <summary>
        /// The enclosed area as if the polyline were closed: the polygon of the vertices plus or
        /// minus each arc segment's cap.
        /// </summary>
        public double Area
        {
            get
            {
                double area = 0;
                for (int index = 0; index < _points.Count; index++)
                {
                    Point2d start = _points[index];
                    Point2d end = _points[(index + 1) % _points.Count];
                    area += (start.X * end.Y - end.X * start.Y) / 2.0;
                }
                foreach (BulgeSegment segment in Segments().Where(segment => segment.Sweep != 0))
                {
                    double sweep = Math.Abs(segment.Sweep);
                    area += Math.Sign(segment.Sweep) * segment.Radius * segment.Radius * (sweep - Math.Sin(sweep)) / 2.0;
                }
                return Math.Abs(area);
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var points = new List<Point2d>(_points);
                foreach (BulgeSegment segment in Segments().Where(segment => segment.Sweep != 0))
                {
                    Extents3d extents = segment.ToArc().GeometricExtents;
                    points.Add(new Point2d(extents.MinPoint.X, extents.MinPoint.Y));
                    points.Add(new Point2d(extents.MaxPoint.X, extents.MaxPoint.Y));
                }
                return ExtentsOf(points);
            }
        }

        /// <summary>
        /// This stub ignores the start and end widths, unlike AutoCAD, which stores both widths
        /// with each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            _points.Insert(index, point);
            _bulges.Insert(index, bulge);
        }

        public Point2d GetPoint2dAt(int index)
        {
            return _points[index];
        }

        public double GetBulgeAt(int index)
        {
            return _bulges[index];
        }

        /// <summary>
        /// Gives one Line or Arc per segment, on the polyline's layer.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (BulgeSegment segment in Segments())
            {
                Entity child = segment.Sweep == 0
                    ? new Line(new Point3d(segment.Start.X, segment.Start.Y, 0), new Point3d(segment.End.X, segment.End.Y, 0))
                    : segment.ToArc();
                child.Layer = Layer;
                entitySet.Add(child);
            }
        }

        public override object Clone()
        {
            var copy = (Polyline)base.Clone();
            copy._points = new List<Point2d>(_points);
            copy._bulges = new List<double>(_bulges);
            return copy;
        }

        internal override void Move(double dx, double dy)
        {
            _points = _points.Select(point => new Point2d(point.X + dx, point.Y + dy)).ToList();
        }

        private IEnumerable<BulgeSegment> Segments()
        {
            int count = Closed ? _points.Count : _points.Count - 1;
            for (int index = 0; index < count; index++)
            {
                yield return new BulgeSegment(_points[index], _points[(index + 1) % _points.Count], _bulges[index]);
            }
        }

        private struct BulgeSegment
        {
            public BulgeSegment(Point2d start, Point2d end, double bulge)
            {
                Start = start;
                End = end;
                Sweep = Math.Abs(bulge) < 1e-12 ? 0 : 4 * Math.Atan(bulge);
            }

            public Point2d Start { get; private set; }
            public Point2d End { get; private set; }
            public double Sweep { get; private set; }

            public double Radius
            {
                get { return Start.GetDistanceTo(End) / (2 * Math.Abs(Math.Sin(Sweep / 2))); }
            }

            public double Length
            {
                get { return Sweep == 0 ? Start.GetDistanceTo(End) : Radius * Math.Abs(Sweep); }
            }

            /// <summary>
            /// The centre lies on the chord's perpendicular bisector, to the left of the chord for
            /// a counterclockwise sweep under 180 degrees. AutoCAD's arcs always run
            /// counterclockwise, so a clockwise segment becomes an arc from its end to its start.
            /// </summary>
            public Arc ToArc()
            {
                double chord = Start.GetDistanceTo(End);
                double offset = chord / (2 * Math.Tan(Sweep / 2));
                double centerX = (Start.X + End.X) / 2 - (End.Y - Start.Y) / chord * offset;
                double centerY = (Start.Y + End.Y) / 2 + (End.X - Start.X) / chord * offset;
                double startAngle = Math.Atan2(Start.Y - centerY, Start.X - centerX);
                double endAngle = Math.Atan2(End.Y - centerY, End.X - centerX);
                if (Sweep < 0)
                {
                    double swap = startAngle;
                    startAngle = endAngle;
                    endAngle = swap;
                }
                return new Arc(new Point3d(centerX, centerY, 0), Radius, Normalize(startAngle), Normalize(endAngle));
            }

            private static double Normalize(double angle)
            {
                return angle < 0 ? angle + 2 * Math.PI : angle;
            }
        }
    }

    public sealed class DBText : Entity
    {
        public DBText()
            : base("AcDbText", "TEXT")
        {
            TextString = "";
        }

        public string TextString { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }

        /// <summary>
        /// Centred text spans its box around AlignmentPoint; other text starts at Position. The
        /// box turns with Rotation.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                double width = TextString.Length * Height * 0.6;
                bool centred = HorizontalMode == TextHorizontalMode.TextCenter;
                Point3d anchor = centred ? AlignmentPoint : Position;
                double left = centred ? -width / 2 : 0;
                double bottom = VerticalMode == TextVerticalMode.TextVerticalMid ? -Height / 2 : 0;
                var corners = new[]
                {
                    new Point2d(left, bottom),
                    new Point2d(left + width, bottom),
                    new Point2d(left + width, bottom + Height),
                    new Point2d(left, bottom + Height)
                };
                return ExtentsOf(corners.Select(corner => new Point2d(
                    anchor.X + corner.X * Math.Cos(Rotation) - corner.Y * Math.Sin(Rotation),
                    anchor.Y + corner.X * Math.Sin(Rotation) + corner.Y * Math.Cos(Rotation))));
            }
        }

        internal override void Move(double dx, double dy)
        {
            Position = new Point3d(Position.X + dx, Position.Y + dy, Position.Z);
            AlignmentPoint = new Point3d(AlignmentPoint.X + dx, AlignmentPoint.Y + dy, AlignmentPoint.Z);
        }
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
            : base("AcDbBlockReference", "INSERT")
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; private set; }

        public string Name
        {
            get { return Block.Name; }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var children = new DBObjectCollection();
                Explode(children);
                if (children.Count == 0)
                {
                    throw new Exception(ErrorStatus.InvalidExtents);
                }
                Extents3d extents = ((Entity)children[0]).GeometricExtents;
                foreach (Entity child in children)
                {
                    extents.AddExtents(child.GeometricExtents);
                }
                return extents;
            }
        }

        private BlockTableRecord Block
        {
            get { return (BlockTableRecord)BlockTableRecord.Target; }
        }

        /// <summary>
        /// Gives a copy of each entity of the block, moved from the block's origin to Position.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            // This stub applies only a translation, unlike AutoCAD, which also applies the
            // reference's scale factors, rotation and normal when it explodes a block reference.
            foreach (Entity entity in Block.Entities)
            {
                var child = (Entity)entity.Clone();
                child.Move(Position.X - Block.Origin.X, Position.Y - Block.Origin.Y);
                entitySet.Add(child);
            }
        }

        internal override void Move(double dx, double dy)
        {
            Position = new Point3d(Position.X + dx, Position.Y + dy, Position.Z);
        }
    }

    public sealed class MText : Entity
    {
        public MText()
            : base("AcDbMText", "MTEXT")
        {
        }
    }

    public sealed class Spline : Curve
    {
        public Spline()
            : base("AcDbSpline", "SPLINE")
        {
        }
    }

    public sealed class Ellipse : Curve
    {
        public Ellipse()
            : base("AcDbEllipse", "ELLIPSE")
        {
        }
    }

    public sealed class Hatch : Entity
    {
        public Hatch()
            : base("AcDbHatch", "HATCH")
        {
        }
    }

    public abstract class Dimension : Entity
    {
        protected Dimension()
            : base("AcDbDimension", "DIMENSION")
        {
        }
    }
}
