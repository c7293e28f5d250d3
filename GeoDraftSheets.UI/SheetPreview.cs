/*
 * Records one planned sheet: number, format, paper size, centre point and rotation.
 */
namespace GeoDraftSheets.UI;

public sealed class SheetPreview
{
    public int Number { get; set; }
    public string Format { get; set; } = "";
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    /// <summary>
    /// Left null when no separate view size is given.
    /// </summary>
    public double? ViewWidthMm { get; set; }
    public double? ViewHeightMm { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double RotationDegrees { get; set; }
}
