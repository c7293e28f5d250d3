/*
 * Names three planning modes, with implicit values zero through two.
 */
namespace GeoDraftSheets.UI;

public enum PlanningMode
{
    /// <summary>
    /// Area is zero, so default(PlanningMode) yields Area.
    /// </summary>
    Area,
    Route,
    Manual
}
