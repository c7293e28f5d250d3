/*
 * Checks the core sheet planner with no CAD host. Area and route plans must cover their geometry
 * with numbered sheets. Manual frames must be sized from paper and scale and keep north within
 * 45°. The partition, contour, label and placement helpers must return the expected shapes or
 * refuse bad input. Options builds LayoutOptions at 1:500, one drawing unit per metre and a
 * 50-unit corridor from standard format names. Covered asks whether any sheet's corners contain a
 * point. Box lists an axis-aligned rectangle counter-clockwise from its lower-left corner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeoDraftSheets.Core;
using Xunit;

namespace GeoDraftSheets.Core.Tests;

public class PlanningTests
{
    /// <summary>
    /// Looked up once by name; Assert.Same below requires the planner to hand back this very
    /// instance.
    /// </summary>
    static readonly PaperFormat A3 = StandardFormats.All.Single(f => f.Name == "A3");

    static LayoutOptions Options(params string[] formats) => new LayoutOptions
    {
        Formats = formats.Select(n => StandardFormats.All.Single(f => f.Name == n)).ToList(),
        Scale = 500, UnitsPerMeter = 1, CorridorWidth = 50
    };

    /// <summary>
    /// Boundary points count as inside, so a point on a sheet's edge is covered.
    /// </summary>
    static bool Covered(LayoutPlan plan, Point2 p) => plan.Sheets.Any(s => Geometry.Contains(s.Corners, p));

    static List<Point2> Box(double x0, double y0, double x1, double y1) =>
        new List<Point2> { new Point2(x0, y0), new Point2(x1, y0), new Point2(x1, y1), new Point2(x0, y1) };

    [Fact]
    public void PlanAreaWithOneFormatCoversTheBoundaryWithNumberedSheets()
    {
        var area = Box(0, 0, 350, 170);
        var plan = LayoutEngine.PlanArea(area, Options("A3"));
        // An A3 frame at 1:500 covers 197.5 × 112.5 m, and both 350 and 170 exceed that, so one
        // sheet cannot hold the box.
        Assert.True(plan.Sheets.Count > 1);
        Assert.All(plan.Sheets, s => Assert.Same(A3, s.Format));
        // Sheets are numbered 1 to n in list order.
        Assert.Equal(Enumerable.Range(1, plan.Sheets.Count), plan.Sheets.Select(s => s.Number));
        // Samples every 25 units across and 17 up, edges included: 15 × 11 = 165 points, each of
        // which must lie on some sheet.
        for (var x = 0.0; x <= 350; x += 25) for (var y = 0.0; y <= 170; y += 17) Assert.True(Covered(plan, new Point2(x, y)));
        // The first warning notes that only one format was allowed.
        Assert.StartsWith("Выбран один разрешённый формат", plan.Warnings[0]);
    }

    [Fact]
    public void PlanAreaMixesFormatsWhenAllowed()
    {
        var options = Options("A4", "A3", "A2"); options.AllowRotation = false;
        // A 275 × 265 box far from the origin, with A4, A3 and A2 allowed and rotation off.
        var plan = LayoutEngine.PlanArea(Box(8000, 6000, 8275, 6265), options);
        // More than one format name must appear among the sheets.
        Assert.True(plan.Sheets.Select(s => s.Format.Name).Distinct().Count() > 1);
        foreach (var corner in Box(8000, 6000, 8275, 6265)) Assert.True(Covered(plan, corner));
    }

    [Fact]
    public void PlanLinearCoversTheRouteWithAndWithoutRotation()
    {
        var route = new[] { new Point2(0, 0), new Point2(220, 0), new Point2(380, 80) };
        foreach (var rotate in new[] { true, false })
        {
            var options = Options("A3"); options.AllowRotation = rotate;
            var plan = LayoutEngine.PlanLinear(route, options);
            // Samples points along both route segments by interpolation, for both rotation
            // settings.
            for (var t = 0.0; t <= 1; t += .05)
            {
                Assert.True(Covered(plan, route[0] + (route[1] - route[0]) * t));
                Assert.True(Covered(plan, route[1] + (route[2] - route[1]) * t));
            }
            // With rotation off every sheet angle is exactly 0.
            if (!rotate) Assert.All(plan.Sheets, s => Assert.Equal(0, s.AngleRadians));
            // Sheets follow the route: the first one holds its start.
            Assert.True(Geometry.Contains(plan.Sheets[0].Corners, route[0]));
        }
        // A route of one point has no segment and is refused.
        Assert.Throws<ArgumentException>(() => LayoutEngine.PlanLinear(new[] { new Point2(0, 0) }, Options("A3")));
        // A corridor too wide for a strip falls back to a grid, which keeps north within 45° too.
        var wide = Options("A3"); wide.CorridorWidth = 400;
        // A segment of length about 1000 at about 60° from the x axis, steeper than the 45° a
        // sheet may turn.
        var steep = new[] { new Point2(0, 0), new Point2(500, 866) };
        var grid = LayoutEngine.PlanLinear(steep, wide);
        // Each grid sheet's angle stays within ±45°, with 1e-9 of slack for rounding.
        Assert.All(grid.Sheets, s => Assert.InRange(Math.Abs(s.AngleRadians), 0, Math.PI / 4 + 1e-9));
        for (var t = 0.0; t <= 1; t += .05) Assert.True(Covered(grid, steep[0] + (steep[1] - steep[0]) * t));
    }

    [Fact]
    public void CreateManualSheetSizesTheFrameAndKeepsNorthWithin45Degrees()
    {
        var options = Options("A3");
        // The angle π + 0.3 must fold to 0.3, as the comment below explains.
        var sheet = LayoutEngine.CreateManualSheet(new Point2(10, 20), Math.PI + 0.3, A3, options);
        // 395 × 225 mm of map at 1:500 is 197.5 × 112.5 m; 180° + 0.3 is the same frame turned 0.3.
        Assert.Equal(197.5, sheet.ModelWidth, 9);
        Assert.Equal(112.5, sheet.ModelHeight, 9);
        Assert.Equal(0.3, sheet.AngleRadians, 12);
        // With the north rule on by default, a quarter turn is refused rather than folded.
        Assert.Throws<ArgumentException>(() => LayoutEngine.CreateManualSheet(new Point2(0, 0), Math.PI / 2, A3, options));
        options.RestrictNorthRotation = false;
        // With the rule off the quarter turn is kept as given.
        Assert.Equal(Math.PI / 2, LayoutEngine.CreateManualSheet(new Point2(0, 0), Math.PI / 2, A3, options).AngleRadians, 12);
        // A NaN centre is refused even with the north rule off.
        Assert.Throws<ArgumentException>(() => LayoutEngine.CreateManualSheet(new Point2(double.NaN, 0), 0, A3, options));
    }

    [Fact]
    public void BuildPlanNumbersSheetsAndDrawsOneMatchLineOnTheSharedBorder()
    {
        var options = Options("A3");
        var a = LayoutEngine.CreateManualSheet(new Point2(0, 0), 0, A3, options);
        // Centres 190 apart with frames 197.5 wide leave a 7.5 m overlap.
        var b = LayoutEngine.CreateManualSheet(new Point2(190, 0), 0, A3, options);
        // This sheet is 1000 up and shares a border with neither of the others.
        var far = LayoutEngine.CreateManualSheet(new Point2(0, 1000), 0, A3, options);
        // BuildPlan numbers the sheets in the order given, so a is 1 and b is 2.
        var plan = LayoutEngine.BuildPlan(new[] { a, b, far });
        // Only one match line: the distant sheet gets none.
        var line = Assert.Single(plan.MatchLines);
        Assert.Equal((1, 2), (line.SheetA, line.SheetB));
        // The 7.5 m overlap is split at x = 95 and the line runs across the whole frame height.
        Assert.Equal(95, line.Start.X, 6);
        Assert.Equal(95, line.End.X, 6);
        Assert.Equal(112.5, Math.Abs(line.End.Y - line.Start.Y), 6);
    }

    [Fact]
    public void SheetPartitionSplitsAnOverlapAndReportsTheSharedEdge()
    {
        var sheets = new[]
        {
            new Sheet { Number = 1, Center = new Point2(0, 0), ModelWidth = 100, ModelHeight = 50, Format = A3 },
            new Sheet { Number = 2, Center = new Point2(80, 0), ModelWidth = 100, ModelHeight = 50, Format = A3 },
            new Sheet { Number = 3, Center = new Point2(80, 0), ModelWidth = 100, ModelHeight = 50, Format = A3 },
        };
        var result = SheetPartition.Build(sheets);
        // Sheet 3 repeats sheet 2 exactly, so nothing of it stays visible.
        Assert.Equal(new[] { 3 }, result.EmptySheetNumbers);
        // Sheet 1 spans x −50..50 and sheet 2 spans 30..130; their 20-unit overlap is split at 40,
        // leaving each 90 × 50 = 4500.
        Assert.Equal(50 * 90, result.VisibleRegions[1].Sum(r => Geometry.SignedArea(r)), 6);
        Assert.Equal(50 * 90, result.VisibleRegions[2].Sum(r => Geometry.SignedArea(r)), 6);
        var line = Assert.Single(result.MatchLines);
        Assert.Equal((1, 2), (line.SheetA, line.SheetB));
        Assert.Equal(40, line.Start.X, 6);
        Assert.Equal(50, Math.Abs(line.End.Y - line.Start.Y), 6);
        // A NaN width is refused.
        sheets[1].ModelWidth = double.NaN;
        Assert.Throws<ArgumentException>(() => SheetPartition.Build(sheets));
    }

    [Fact]
    public void ViewportContoursMergeTouchingPiecesIntoOneRing()
    {
        // Two 10 × 10 squares sharing the edge at x = 10 merge into one 20 × 10 ring.
        var merged = ViewportContours.Build(new List<List<Point2>> { Box(0, 0, 10, 10), Box(10, 0, 20, 10) });
        var ring = Assert.Single(merged);
        Assert.Equal(200, Math.Abs(Geometry.SignedArea(ring)), 9);
        // Four vertices: the points of the shared edge do not remain in the merged ring.
        Assert.Equal(4, ring.Count);
        // Squares 20 apart stay two rings.
        Assert.Equal(2, ViewportContours.Build(new List<List<Point2>> { Box(0, 0, 10, 10), Box(30, 0, 40, 10) }).Count);
        // A box of zero height is refused.
        Assert.Throws<ArgumentException>(() => ViewportContours.Build(new List<List<Point2>> { Box(0, 0, 10, 0) }));
    }

    [Fact]
    public void MatchLabelsArePlacedOutsideTheMapBesideTheirLine()
    {
        // A map region on the left half of the paper; its right edge is the match line.
        var visible = new List<List<Point2>> { Box(20, 20, 200, 280) };
        var segments = new[] { new MatchLabelSegment(new Point2(200, 20), new Point2(200, 280)) };
        var label = MatchLabelLayout.TryPlace(segments, visible, new List<List<Point2>>(), 420, 297, 60, 4);
        Assert.NotNull(label);
        // The label is turned ±90° to run along the vertical match line.
        Assert.Equal(Math.PI / 2, Math.Abs(label.AngleRadians), 9);
        // Every label corner lies at or right of x = 200, outside the map region.
        Assert.True(label.Corners.All(p => p.X >= 200));
        Assert.False(Geometry.Intersects(visible[0], label.Corners));

        // With the paper beside the line blocked up to y = 250, no caption fits at the line: a
        // numbered marker takes the free corner there and the caption goes elsewhere.
        var blocked = new List<List<Point2>> { Box(200.5, 0, 420, 250) };
        Assert.Null(MatchLabelLayout.TryPlace(segments, visible, blocked, 420, 297, 60, 4));
        // Returns the caption and, through marker, the numbered marker placed beside the line.
        var caption = MatchLabelLayout.TryPlaceNumberedCaption(segments, visible, blocked, 420, 297, 60, 4, 5, out var marker);
        Assert.NotNull(caption);
        Assert.True(marker.Center.X > 200 && marker.Center.Y > 250);
        Assert.All(new[] { caption.Corners, marker.Corners }, c => Assert.False(Geometry.Intersects(visible[0], c) || Geometry.Intersects(blocked[0], c)));
        // Marker and caption must not overlap each other either.
        Assert.False(Geometry.Intersects(marker.Corners, caption.Corners));
        // The argument given as 60 above is refused when it is 0.
        Assert.Throws<ArgumentException>(() => MatchLabelLayout.TryPlace(segments, visible, blocked, 420, 297, 0, 4));
    }

    [Fact]
    public void RectanglePlacementFindsACentreInsideARegionOrNone()
    {
        var regions = new List<List<Point2>> { Box(0, 0, 30, 30), Box(100, 0, 110, 10) };
        // A 20 × 26 rectangle turned 0.2 rad must fit inside the 30 × 30 region; the 10 × 10 one
        // is too small.
        var center = RectanglePlacement.FindCenter(regions, 20, 26, 0.2);
        Assert.NotNull(center);
        Assert.All(Geometry.Rectangle(center.Value, 20, 26, 0.2), p => Assert.True(Geometry.Contains(regions[0], p)));
        // Width 40 fits in neither region, so no centre is returned.
        Assert.Null(RectanglePlacement.FindCenter(regions, 40, 26, 0));
        // A negative width is refused.
        Assert.Throws<ArgumentException>(() => RectanglePlacement.FindCenter(regions, -1, 26, 0));
    }
}
