/*
 * Data for a sheet layout: sheets with centre, rotation, model-space size and paper format; match
 * lines joining two sheet numbers along a segment; and a plan holding both plus warnings.
 */
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core;

public sealed class Sheet
{
    public int Number { get; set; }
    public Point2 Center { get; set; }
    public double AngleRadians { get; set; }
    public double ModelWidth { get; set; }
    public double ModelHeight { get; set; }
    public PaperFormat Format { get; set; }
    public List<Point2> Corners => Geometry.Rectangle(Center, ModelWidth, ModelHeight, AngleRadians);
}

public sealed class MatchLine
{
    public int SheetA { get; set; }
    public int SheetB { get; set; }
    public Point2 Start { get; set; }
    public Point2 End { get; set; }
}

public sealed class LayoutPlan
{
    public List<Sheet> Sheets { get; set; } = new();
    public List<MatchLine> MatchLines { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Format sizes are in millimetres, so the mm² sum divided by 1,000,000 is m²: one 210 by 297
    /// mm sheet adds 0.06237.
    /// </summary>
    public double PaperAreaSquareMeters =>
        Sheets.Sum(s => s.Format.WidthMm * s.Format.HeightMm) / 1_000_000.0;
}
