// Stand-in for the CAD host's geometry library VidLibNet: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VidLibNet
{
    public abstract class Geometry
    {
        /// <summary>Every point the geometry holds, for GeometryPacket.SwitchXy.</summary>
        internal abstract IEnumerable<Point3d> Points { get; }
    }

    public class Point3d : Geometry
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public double DistanceTo(Point3d p)
        {
            return Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        }

        internal override IEnumerable<Point3d> Points { get { return new[] { this }; } }
    }

    public class Line : Geometry
    {
        public Line(Point3d p1, Point3d p2)
        {
            Point1 = p1;
            Point2 = p2;
        }

        public Point3d Point1 { get; }
        public Point3d Point2 { get; }

        internal override IEnumerable<Point3d> Points { get { return new[] { Point1, Point2 }; } }
    }

    /// <summary>Circular arc from the chord's first end to its second, through a third point.</summary>
    public class Arc : Line
    {
        public Arc(Line chord, Point3d through) : base(chord.Point1, chord.Point2)
        {
            double ax = Point1.X, ay = Point1.Y, bx = through.X, by = through.Y, cx = Point2.X, cy = Point2.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (d == 0)
            {
                // Three points on a line: a straight segment.
                Curvature = 0;
                return;
            }
            double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
            double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
            double radius = Math.Sqrt((ax - ux) * (ax - ux) + (ay - uy) * (ay - uy));
            // d > 0 when the three points turn left, that is counterclockwise: positive curvature.
            Curvature = Math.Sign(d) / radius;
        }

        /// <summary>Signed 1/radius: positive counterclockwise from Point1 to Point2.</summary>
        public double Curvature { get; }
    }

    public class PolyLine : Geometry
    {
        protected readonly List<Point3d> points = new List<Point3d>();

        public void Append(Point3d p)
        {
            points.Add(p);
        }

        public bool IsClosed { get; private set; }

        public void MakeClosed()
        {
            IsClosed = true;
        }

        public double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < points.Count; i++) length += points[i - 1].DistanceTo(points[i]);
                if (IsClosed && points.Count > 1) length += points.Last().DistanceTo(points[0]);
                return length;
            }
        }

        internal override IEnumerable<Point3d> Points { get { return points; } }
    }

    /// <summary>A polyline whose segments may be arcs: each vertex keeps the curvature of the segment that ends at it.</summary>
    public class PolyArc : PolyLine
    {
        private readonly List<double> curvatures = new List<double>();

        public Point3d this[int i] { get { return points[i]; } }

        public int Count { get { return points.Count; } }

        public new void Append(Point3d p)
        {
            Append(p, 0, false);
        }

        public void Append(Point3d p, double curvature, bool isArc)
        {
            base.Append(p);
            curvatures.Add(isArc ? curvature : 0);
        }
    }
}
