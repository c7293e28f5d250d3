/*
 * Defines the value types shared by the layout code: a 2D point with vector arithmetic, a named
 * paper size in millimetres, a table of standard sizes, and the options that drive a layout. The
 * options derive the scale conversion between model units and paper millimetres and carry the
 * limits the planners enforce.
 */
using System;
using System.Collections.Generic;

namespace GeoDraftSheets.Core
{
    /// <summary>
    /// Immutable point also used as a vector: + and - act per component, * scales by a number,
    /// Length is the Euclidean norm.
    /// </summary>
    public struct Point2
    {
        public double X { get; }
        public double Y { get; }
        public Point2(double x, double y) { X = x; Y = y; }
        public static Point2 operator +(Point2 a, Point2 b)
            => new Point2(a.X + b.X, a.Y + b.Y);
        public static Point2 operator -(Point2 a, Point2 b)
            => new Point2(a.X - b.X, a.Y - b.Y);
        public static Point2 operator *(Point2 a, double k)
            => new Point2(a.X * k, a.Y * k);
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>
        /// Prints at most three decimals per coordinate.
        /// </summary>
        public override string ToString() => $"({X:0.###}; {Y:0.###})";
    }

    /// <summary>
    /// Plain size record; the planners use width times height as its paper cost.
    /// </summary>
    public sealed class PaperFormat
    {
        public string Name { get; }
        public double WidthMm { get; }
        public double HeightMm { get; }
        public PaperFormat(string name, double widthMm, double heightMm)
        {
            Name = name;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }
        public override string ToString() => $"{Name} ({WidthMm} × {HeightMm} мм)";
    }

    public static class StandardFormats
    {
        /// <summary>
        /// 24 sizes; every entry except A4 lists a width greater than its height.
        /// </summary>
        public static readonly IReadOnlyList<PaperFormat> All = new[]
        {
            new PaperFormat("A4", 210, 297),
            new PaperFormat("A3", 420, 297),
            new PaperFormat("A2", 594, 420),
            new PaperFormat("A1", 841, 594),
            new PaperFormat("A0", 1189, 841),
            new PaperFormat("A4×3", 630, 297),
            new PaperFormat("A4×4", 841, 297),
            new PaperFormat("A4×5", 1051, 297),
            new PaperFormat("A4×6", 1261, 297),
            new PaperFormat("A4×7", 1471, 297),
            new PaperFormat("A4×8", 1682, 297),
            new PaperFormat("A4×9", 1892, 297),
            new PaperFormat("A3×3", 891, 420),
            new PaperFormat("A3×4", 1189, 420),
            new PaperFormat("A3×5", 1486, 420),
            new PaperFormat("A3×6", 1783, 420),
            new PaperFormat("A3×7", 2080, 420),
            new PaperFormat("A2×3", 1261, 594),
            new PaperFormat("A2×4", 1682, 594),
            new PaperFormat("A2×5", 2102, 594),
            new PaperFormat("A1×3", 1783, 841),
            new PaperFormat("A1×4", 2378, 841),
            new PaperFormat("A0×2", 1682, 1189),
            new PaperFormat("A0×3", 2523, 1189),
        };
    }

    public sealed class LayoutOptions
    {
        /// <summary>
        /// Defaults to A3 only, index 1 of StandardFormats.All.
        /// </summary>
        public List<PaperFormat> Formats { get; set; } = new List<PaperFormat>
            { StandardFormats.All[1] };
        /// <summary>Знаменатель реального масштаба, например 1 : 5000.</summary>
        public double Scale { get; set; } = 500;
        public double UnitsPerMeter { get; set; } = 1; // 1 для Civil-метров
        /// <summary>
        /// Model units per paper millimetre: Scale 500 with 1 unit per metre gives 500·1/1000 =
        /// 0.5.
        /// </summary>
        public double ModelPerPaperMm => Scale * UnitsPerMeter / 1000.0;
        public double OverlapMm { get; set; } = 10;
        public double CorridorWidth { get; set; } = 20; // модельные единицы
        public double TitleBlockHeightMm { get; set; } = 55;
        public double TopReservedMm { get; set; } = 7;
        public bool AllowRotation { get; set; } = true;
        public bool RestrictNorthRotation { get; set; } = true;
        public bool AllowMixedFormats { get; set; } = true;
        /// <summary>
        /// Upper bound on sheets in any candidate the planners accept.
        /// </summary>
        public int MaxSheets { get; set; } = 1000;
    }
}
