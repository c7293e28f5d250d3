/*
 * Named paper size; defaults give A3 landscape, 420 by 297 mm.
 */
namespace GeoDraftSheets.UI;

public sealed class PaperFormatOption
{
    public string Name { get; set; } = "A3";
    public double WidthMm { get; set; } = 420;
    public double HeightMm { get; set; } = 297;
}
