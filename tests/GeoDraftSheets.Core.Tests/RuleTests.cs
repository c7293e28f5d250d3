/*
 * Checks the input rules the core planner keeps. Boundaries must be finite polygons with at least
 * three distinct vertices and some area. Options must leave a usable sheet within the sheet limit.
 * Angles are folded by half turns or refused under the north rule. The geometry helpers treat
 * touching shapes as not overlapping and boundary points as inside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeoDraftSheets.Core;
using Xunit;

namespace GeoDraftSheets.Core.Tests;

public class RuleTests
{
    static List<Point2> Box(double x0, double y0, double x1, double y1) =>
        new List<Point2> { new Point2(x0, y0), new Point2(x1, y0), new Point2(x1, y1), new Point2(x0, y1) };

    [Fact]
    public void PlanAreaRefusesBoundariesThatHoldNoArea()
    {
        var options = new LayoutOptions();
        // A null boundary is an ArgumentException, like any other bad boundary.
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(null, options));
        // An infinite coordinate is refused.
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(new[] { new Point2(0, 0), new Point2(1, double.PositiveInfinity), new Point2(2, 0) }, options));
        // The closing vertex repeats the first, so only two distinct vertices remain.
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(new[] { new Point2(0, 0), new Point2(5, 5), new Point2(5, 5), new Point2(0, 0) }, options));
        // Three collinear points hold no area.
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(new[] { new Point2(0, 0), new Point2(5, 5), new Point2(10, 10) }, options));
        // The closing vertex that repeats the first is dropped, leaving 3.
        Assert.Equal(3, Geometry.ValidatePolygon(new[] { new Point2(0, 0), new Point2(5, 0), new Point2(5, 5), new Point2(0, 0) }).Count);
    }

    [Fact]
    public void PlanningRefusesOptionsWithoutAWorkingSheet()
    {
        var area = Box(0, 0, 100, 100);
        // Scale 0, an empty format list, A5 alone, and a 400 mm overlap are each refused before
        // planning.
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(area, new LayoutOptions { Scale = 0 }));
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(area, new LayoutOptions { Formats = new List<PaperFormat>() }));
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(area, new LayoutOptions { Formats = new List<PaperFormat> { new PaperFormat("A5", 148, 210) } }));
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanArea(area, new LayoutOptions { OverlapMm = 400 }));
        // A zero corridor width is refused for a route.
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanLinear(new[] { new Point2(0, 0), new Point2(10, 0) }, new LayoutOptions { CorridorWidth = 0 }));
        // A 100000-unit square with at most 2 sheets and no mixing fails with
        // InvalidOperationException: the options pass, the plan exceeds the limit.
        Assert.Throws<InvalidOperationException>(() => LayoutEngine.PlanArea(Box(0, 0, 100000, 100000), new LayoutOptions { MaxSheets = 2, AllowMixedFormats = false }));
    }

    [Fact]
    public void NorthRuleFoldsHalfTurnsAndRefusesQuarterTurns()
    {
        // π − 0.2 is the same frame as −0.2 turned a half turn, so it folds to −0.2.
        Assert.Equal(-0.2, SheetOrientation.Normalize(Math.PI - 0.2), 12);
        // Just past π/4 has no fold within ±45°, so it is refused.
        Assert.False(SheetOrientation.TryNormalize(Math.PI / 4 + 1e-6, out _));
        // With the north rule off, π/2 is kept.
        Assert.True(SheetOrientation.TryNormalize(Math.PI / 2, false, out var free));
        Assert.Equal(Math.PI / 2, free, 12);
        // With the rule off, 3π/2 wraps to −π/2.
        Assert.Equal(-Math.PI / 2, SheetOrientation.Normalize(3 * Math.PI / 2, false), 12);
        // NaN is refused even with the rule off.
        Assert.Throws<ArgumentException>(() => SheetOrientation.Normalize(double.NaN, false));
    }

    [Fact]
    public void OverlapNeedsAreaAndBoundaryPointsCountAsInside()
    {
        var square = Box(0, 0, 10, 10);
        // Sharing only an edge is no overlap; neither is sharing only a corner.
        Assert.False(Geometry.Intersects(square, Box(10, 0, 20, 10)));
        Assert.False(Geometry.Intersects(square, Box(10, 10, 20, 20)));
        // A 0.1-wide strip of common area counts as overlap.
        Assert.True(Geometry.Intersects(square, Box(9.9, 0, 20, 10)));
        // A clockwise clip polygon is accepted as well.
        Assert.True(Geometry.Intersects(square, Box(9.9, 0, 20, 10).AsEnumerable().Reverse().ToList()));
        // A concave pentagon whose notch reaches down to (5, 2) from the top.
        var concave = new List<Point2> { new Point2(0, 0), new Point2(10, 0), new Point2(10, 10), new Point2(5, 2), new Point2(0, 10) };
        // (10, 5) lies on the right edge and counts as inside.
        Assert.True(Geometry.Contains(concave, new Point2(10, 5)));
        Assert.True(Geometry.Contains(concave, new Point2(2, 5)));
        // (5, 5) lies in the notch, outside the polygon.
        Assert.False(Geometry.Contains(concave, new Point2(5, 5)));
        // Clipping by a disjoint square leaves nothing.
        Assert.Empty(Geometry.ClipPolygon(square, Box(20, 20, 30, 30)));
    }

    [Fact]
    public void ClipSegmentKeepsThePartInsideAConvexPolygon()
    {
        // A 10 × 10 square centred on the origin and turned 30°.
        var square = Geometry.Rectangle(new Point2(0, 0), 10, 10, Math.PI / 6);
        Point2 p0 = new Point2(-100, 0), p1 = new Point2(100, 0);
        Assert.True(Geometry.ClipSegment(square, ref p0, ref p1));
        Assert.All(new[] { p0, p1 }, p => Assert.True(Geometry.Contains(square, p)));
        // The line through the centre meets two opposite sides at 30°, so the kept chord is 10 /
        // cos 30° ≈ 11.547.
        Assert.Equal(10 / Math.Cos(Math.PI / 6), (p1 - p0).Length, 9);
        Point2 q0 = new Point2(-100, 50), q1 = new Point2(100, 50);
        // The square reaches at most about 7.07 from its centre, so the line y = 50 misses it.
        Assert.False(Geometry.ClipSegment(square, ref q0, ref q1));
    }
}
