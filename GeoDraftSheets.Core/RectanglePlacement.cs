/*
 * Finds a centre at which a rotated width-by-height rectangle fits inside one of several regions.
 * Each region is shrunk edge by edge with a half-plane clip until only feasible centres remain.
 * The shrunk polygon's vertices are then tested against the original region, and the first one
 * that fits is returned, or null when none does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core;

public static class RectanglePlacement
{
    public static Point2? FindCenter(
        IReadOnlyList<List<Point2>> regions,
        double width,
        double height,
        double angleRadians)
    {
        if (regions == null) { throw new ArgumentNullException(nameof(regions)); }
        if (!Geometry.Finite(width) || !Geometry.Finite(height)
            || !Geometry.Finite(angleRadians) || width <= 0 || height <= 0)
        {
            throw new ArgumentException("Размеры символа должны быть конечными и положительными.");
        }
        if (regions.Any(p => p == null || p.Count < 3
            || p.Any(v => !Geometry.Finite(v.X) || !Geometry.Finite(v.Y))))
        {
            throw new ArgumentException("Нужны конечные выпуклые области обрезки.");
        }
        var xAxis = Geometry.Rotate(new Point2(1, 0), angleRadians);
        var yAxis = Geometry.Rotate(new Point2(0, 1), angleRadians);
        // Regions are tried by descending absolute area, and the first one that yields a fitting
        // vertex decides the result.
        foreach (var input in regions.OrderByDescending(p => Math.Abs(Geometry.SignedArea(p))))
        {
            // Reversing a polygon with negative area gives every input the same winding, so the
            // inside lies on the same side of every edge.
            var polygon = Geometry.SignedArea(input) >= 0
                ? input
                : input.AsEnumerable().Reverse().ToList();
            var region = polygon.ToList();
            for (var i = 0; i < polygon.Count && region.Count > 0; i++)
            {
                var anchor = polygon[i];
                var edge = polygon[(i + 1) % polygon.Count] - anchor;
                if (edge.Length < 1e-12) { continue; }
                var direction = edge * (1 / edge.Length);
                // This is half the rectangle's extent across this edge: at angle 0 a horizontal
                // edge gives |0|·w/2 + |1|·h/2 = h/2, so centres must stay h/2 inside it.
                var support = Math.Abs(Geometry.Cross(direction, xAxis)) * width / 2
                    + Math.Abs(Geometry.Cross(direction, yAxis)) * height / 2;
                region = Clip(region, p => Geometry.Cross(direction, p - anchor) - support);
            }
            // Highest Y, then lowest X, makes the choice deterministic, and each vertex is
            // rechecked as a full rectangle against the unshrunk polygon.
            foreach (var candidate in region.OrderByDescending(p => p.Y).ThenBy(p => p.X))
            {
                if (Geometry.Rectangle(candidate, width, height, angleRadians)
                    .All(p => Geometry.Contains(polygon, p)))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    private static List<Point2> Clip(List<Point2> polygon, Func<Point2, double> distance)
    {
        var result = new List<Point2>();
        if (polygon.Count == 0) { return result; }
        var previous = polygon[polygon.Count - 1];
        var previousDistance = distance(previous);
        foreach (var current in polygon)
        {
            var currentDistance = distance(current);
            // A sign change means the edge crosses the clip line, so the interpolated crossing
            // point is inserted there.
            if (previousDistance >= 0 != currentDistance >= 0)
            {
                result.Add(previous + (current - previous) * (previousDistance / (previousDistance - currentDistance)));
            }
            if (currentDistance >= 0) { result.Add(current); }
            previous = current;
            previousDistance = currentDistance;
        }
        // Walking backwards removes near-duplicate neighbours, including the last-first pair, and
        // never leaves fewer than one point.
        for (var i = result.Count - 1; i >= 0 && result.Count > 1; i--)
        {
            if ((result[i] - result[(i + 1) % result.Count]).Length < 1e-10)
            {
                result.RemoveAt(i);
            }
        }
        return result;
    }
}
