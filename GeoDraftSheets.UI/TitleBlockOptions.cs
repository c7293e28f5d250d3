/*
 * Title block text fields for drawing sheets, each a settable string defaulting to empty except
 * the drawing title and font name.
 */
namespace GeoDraftSheets.UI;

public sealed class TitleBlockOptions
{
    public const string DefaultFontName = "OpenGostTypeB-Regular.ttf";
    public const string DemoFontFamily = "OpenGost Type B TT";

    public string Organization { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string ObjectName { get; set; } = "";
    public string DrawingTitle { get; set; } = "Инженерно-топографический план";
    public string DocumentCode { get; set; } = "";
    public string Stage { get; set; } = "";
    public string DesignedBy { get; set; } = "";
    public string CheckedBy { get; set; } = "";
    public string ApprovedBy { get; set; } = "";
    public string Date { get; set; } = "";
    /// <summary>
    /// Starts as the font file name in DefaultFontName, not the family name held in DemoFontFamily.
    /// </summary>
    public string FontName { get; set; } = DefaultFontName;
}
