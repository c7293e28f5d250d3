/*
 * Groups sheet-planning settings: scale, overlap, corridor width, unit conversion, rotation and
 * format rules, page numbering, layout naming and title block.
 */
using System.Collections.Generic;

namespace GeoDraftSheets.UI;

public sealed class TopoPlanOptions
{
    public double ScaleDenominator { get; set; } = 500;
    public double OverlapMm { get; set; } = 10;
    public double CorridorWidth { get; set; } = 50;
    public double MillimetersPerDrawingUnit { get; set; } = 1000;
    public bool AllowRotation { get; set; } = true;
    public bool RestrictNorthRotation { get; set; } = true;
    public bool AllowMixedFormats { get; set; } = true;
    public bool IncludeIndexSheet { get; set; } = true;
    public int StartPageNumber { get; set; } = 1;
    public string LayoutPrefix { get; set; } = "ТП-";

    public PlanningMode Mode { get; set; }
    public double FixedRotationDegrees { get; set; }
    public bool IncludeApprovalStamp { get; set; }
    /// <summary>
    /// Starts as a new empty list for each instance; callers supply the formats.
    /// </summary>
    public IReadOnlyList<PaperFormatOption> AllowedFormats { get; set; } = new List<PaperFormatOption>();
    /// <summary>
    /// Each options object gets its own title block instance rather than a shared one.
    /// </summary>
    public TitleBlockOptions TitleBlock { get; set; } = new();
}
