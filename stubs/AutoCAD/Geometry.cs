/*
 * Stands in for AutoCAD: the plane and space points and the extents box of
 * Autodesk.AutoCAD.Geometry, and Autodesk.AutoCAD.Colors for layer colours.
 */
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Provides immutable plane and space points, a min and max box that widens to take in points
    /// or other boxes, and colours built from a colour method and an index.
    /// </summary>
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }

        public double GetDistanceTo(Point2d point)
        {
            return Math.Sqrt((point.X - X) * (point.X - X) + (point.Y - Y) * (point.Y - Y));
        }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d point)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
        }

        public void AddExtents(Extents3d extents)
        {
            AddPoint(extents.MinPoint);
            AddPoint(extents.MaxPoint);
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByAci = 195
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short colorIndex)
        {
            ColorMethod = method;
            ColorIndex = colorIndex;
        }

        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            return new Color(colorMethod, colorIndex);
        }
    }
}
