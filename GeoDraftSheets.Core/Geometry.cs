using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core;

/// <summary>
/// Plane geometry shared by the planners. Polygons are vertex lists without a repeated closing
/// vertex; counter-clockwise order has a positive signed area.
/// </summary>
public static class Geometry
{
    public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Turns the vector counter-clockwise about the origin.</summary>
    public static Point2 Rotate(Point2 p, double angleRadians)
    {
        double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians);
        return new Point2(p.X * c - p.Y * s, p.X * s + p.Y * c);
    }

    public static double Dot(Point2 a, Point2 b) => a.X * b.X + a.Y * b.Y;

    public static double Cross(Point2 a, Point2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>Shoelace area, positive for counter-clockwise vertices.</summary>
    public static double SignedArea(IReadOnlyList<Point2> polygon)
    {
        double sum = 0;
        for (var i = 0; i < polygon.Count; i++) { sum += Cross(polygon[i], polygon[(i + 1) % polygon.Count]); }
        return sum / 2;
    }

    /// <summary>
    /// Corners counter-clockwise from the lower left of the unrotated rectangle, so corner 0 → 1
    /// runs along the width.
    /// </summary>
    public static List<Point2> Rectangle(Point2 center, double width, double height, double angleRadians)
    {
        double w = width / 2, h = height / 2;
        return new[] { new Point2(-w, -h), new Point2(w, -h), new Point2(w, h), new Point2(-w, h) }
            .Select(p => center + Rotate(p, angleRadians)).ToList();
    }

    /// <summary>
    /// Even–odd test, so concave polygons work; a point on the boundary counts as inside.
    /// </summary>
    public static bool Contains(IReadOnlyList<Point2> polygon, Point2 point)
    {
        var epsilon = 1e-9 * Math.Max(1, polygon.Max(p => Math.Max(Math.Abs(p.X - point.X), Math.Abs(p.Y - point.Y))));
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            Point2 a = polygon[j], b = polygon[i], edge = b - a;
            var t = edge.Length < 1e-300 ? 0 : Math.Max(0, Math.Min(1, Dot(point - a, edge) / Dot(edge, edge)));
            if ((a + edge * t - point).Length <= epsilon) { return true; }
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < a.X + edge.X * (point.Y - a.Y) / edge.Y) { inside = !inside; }
        }
        return inside;
    }

    /// <summary>
    /// Sutherland–Hodgman: the part of subject on the left of every edge of the convex,
    /// counter-clockwise clip polygon. Empty when they do not meet.
    /// </summary>
    public static List<Point2> ClipPolygon(IReadOnlyList<Point2> subject, IReadOnlyList<Point2> convexCounterClockwiseClip)
    {
        var result = subject.ToList();
        for (var i = 0; i < convexCounterClockwiseClip.Count && result.Count > 0; i++)
        {
            Point2 a = convexCounterClockwiseClip[i], edge = convexCounterClockwiseClip[(i + 1) % convexCounterClockwiseClip.Count] - a;
            var input = result;
            result = new List<Point2>();
            var previous = input[input.Count - 1];
            var previousSide = Cross(edge, previous - a);
            foreach (var current in input)
            {
                var side = Cross(edge, current - a);
                if (side >= 0 != previousSide >= 0)
                {
                    result.Add(previous + (current - previous) * (previousSide / (previousSide - side)));
                }
                if (side >= 0) { result.Add(current); }
                previous = current;
                previousSide = side;
            }
        }
        return result;
    }

    /// <summary>
    /// True only when the two share an area; touching along an edge or at a corner is not
    /// overlap.
    /// </summary>
    public static bool Intersects(IReadOnlyList<Point2> polygon, IReadOnlyList<Point2> convexPolygon)
    {
        var area = SignedArea(convexPolygon);
        var clip = area >= 0 ? convexPolygon : convexPolygon.Reverse().ToList();
        return Math.Abs(SignedArea(ClipPolygon(polygon, clip))) > 1e-9 * Math.Max(1, Math.Abs(area));
    }

    /// <summary>
    /// Cyrus–Beck: trims p0..p1 to the convex polygon, boundary included. False where nothing of
    /// the segment remains; then p0 and p1 are left unchanged.
    /// </summary>
    public static bool ClipSegment(IReadOnlyList<Point2> convexPolygon, ref Point2 p0, ref Point2 p1)
    {
        var orientation = SignedArea(convexPolygon) >= 0 ? 1 : -1;
        var direction = p1 - p0;
        var epsilon = 1e-9 * Math.Max(1, direction.Length);
        double t0 = 0, t1 = 1;
        for (var i = 0; i < convexPolygon.Count; i++)
        {
            Point2 a = convexPolygon[i], edge = convexPolygon[(i + 1) % convexPolygon.Count] - a;
            if (edge.Length == 0) { continue; }
            // Signed distance to the left of the edge (inside) at p0, and its rate along the segment.
            var start = orientation * Cross(edge, p0 - a) / edge.Length;
            var rate = orientation * Cross(edge, direction) / edge.Length;
            if (Math.Abs(rate) < 1e-15)
            {
                if (start < -epsilon) { return false; }
                continue;
            }
            var t = -start / rate;
            if (rate > 0) { t0 = Math.Max(t0, t); } else { t1 = Math.Min(t1, t); }
            if (t0 > t1 + 1e-12) { return false; }
        }
        var from = p0;
        p0 = from + direction * t0;
        p1 = from + direction * t1;
        return true;
    }

    /// <summary>
    /// Drops repeated neighbouring vertices, including a closing vertex equal to the first, and
    /// refuses polygons that cannot bound an area.
    /// </summary>
    public static List<Point2> ValidatePolygon(IReadOnlyList<Point2> polygon)
    {
        if (polygon == null) { throw new ArgumentException("Не задан контур области."); }
        if (polygon.Any(p => !Finite(p.X) || !Finite(p.Y))) { throw new ArgumentException("Контур содержит некорректные координаты."); }
        var result = new List<Point2>();
        foreach (var p in polygon)
        {
            if (result.Count == 0 || result[result.Count - 1].X != p.X || result[result.Count - 1].Y != p.Y) { result.Add(p); }
        }
        while (result.Count > 1 && result[0].X == result[result.Count - 1].X && result[0].Y == result[result.Count - 1].Y) { result.RemoveAt(result.Count - 1); }
        if (result.Count < 3) { throw new ArgumentException("Контур должен иметь минимум три различные вершины."); }
        var area = SignedArea(result);
        if (!Finite(area) || area == 0) { throw new ArgumentException("Контур области имеет нулевую площадь."); }
        return result;
    }
}
