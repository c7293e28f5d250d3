/*
 * Normalizes sheet frame angles, by default limiting them to within 45° of upright modulo a half
 * turn. The Try methods report unusable angles by returning false. Normalize turns the same
 * failures into exceptions, with separate messages for non-finite and over-rotated angles.
 */
using System;

namespace GeoDraftSheets.Core;

public static class SheetOrientation
{
    public const double MaxDeviationRadians = Math.PI / 4;
    private const double AngularTolerance = 1e-12;

    public static bool TryNormalize(double angleRadians, out double normalized) =>
        TryNormalize(angleRadians, true, out normalized);

    public static bool TryNormalize(
        double angleRadians,
        bool restrictNorthRotation,
        out double normalized)
    {
        normalized = 0;
        if (!Geometry.Finite(angleRadians)) { return false; }

        if (!restrictNorthRotation)
        {
            // Without the restriction the angle is only wrapped by a full turn, into −π..π.
            normalized = Math.IEEERemainder(angleRadians, Math.PI * 2);
            return true;
        }
        return TryNormalizeDirection(angleRadians, true, out normalized);
    }

    internal static bool TryNormalizeDirection(
        double angleRadians,
        bool restrictNorthRotation,
        out double normalized)
    {
        normalized = 0;
        if (!Geometry.Finite(angleRadians)) { return false; }

        // Rectangle orientations repeat every 180°; keep the signed representation
        // closest to upright. This accepts 135..180° as −45..0° but rejects 90° as horizontal.
        var direction = angleRadians % Math.PI;
        // C# % keeps the dividend's sign, so the result lies in (−π, π), and these two steps fold
        // it into (−π/2, π/2]: −200° gives −20°, while 100° gives −80° and is then rejected.
        if (direction > Math.PI / 2) { direction -= Math.PI; }
        if (direction <= -Math.PI / 2) { direction += Math.PI; }
        if (restrictNorthRotation && Math.Abs(direction) > MaxDeviationRadians + AngularTolerance)
        {
            return false;
        }
        // The clamp pulls values that are within the tolerance beyond 45° back to exactly ±45°.
        normalized = restrictNorthRotation
            ? Math.Max(-MaxDeviationRadians, Math.Min(MaxDeviationRadians, direction))
            : direction;
        // Tiny residues left by the modulo are snapped to exact zero.
        if (Math.Abs(normalized) < AngularTolerance) { normalized = 0; }
        return true;
    }

    public static double Normalize(double angleRadians) =>
        Normalize(angleRadians, true);

    public static double Normalize(double angleRadians, bool restrictNorthRotation)
    {
        if (!Geometry.Finite(angleRadians))
        {
            throw new ArgumentException(
                "Угол рамки должен быть конечным числом.",
                nameof(angleRadians));
        }
        if (TryNormalize(angleRadians, restrictNorthRotation, out var normalized)) { return normalized; }

        throw new ArgumentException(
            "Север (+Y модели) должен отклоняться от верха листа не более чем на 45°. "
            + "Допустимый угол рамки: от −45° до +45° (либо эквивалентный с поворотом на 180°). "
            + "Поворот на 90° требует новой раскладки.",
            nameof(angleRadians));
    }
}
