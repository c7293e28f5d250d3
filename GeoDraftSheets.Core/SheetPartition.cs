/*
 * Divides overlapping sheet frames between sheets and finds the border segments that neighbouring
 * sheets share. For each sheet, every overlapping frame is first cut to the part on the other
 * sheet's side of the perpendicular bisector between the two centres, and that part is then
 * subtracted. Sheets sharing a centre yield to the lower number. A second pass compares piece
 * edges of each overlapping pair and merges collinear overlaps into match lines. A shared Work
 * object supplies the tolerance and caps total effort.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core;

/// <summary>
/// Visible regions of each sheet after overlapping frames are split between sheets,
/// the border segments shared by neighbouring sheets, and the sheets left with no region.
/// </summary>
public sealed class SheetPartitionResult
{
    public Dictionary<int, List<List<Point2>>> VisibleRegions { get; } = new();
    public List<MatchLine> MatchLines { get; } = new();
    public List<int> EmptySheetNumbers { get; } = new();
}

public static class SheetPartition
{
    /// <summary>
    /// Exceeding any of these limits throws InvalidOperationException instead of returning a
    /// partial result.
    /// </summary>
    private const int MaxSheets = 1000;
    private const int MaxPiecesPerSheet = 512;
    private const int MaxTotalPieces = 50_000;
    private const long MaxOperations = 20_000_000L;

    public static SheetPartitionResult Build(IReadOnlyList<Sheet> sheets)
    {
        if (sheets == null) { throw new ArgumentNullException(nameof(sheets)); }
        if (sheets.Count > MaxSheets) { throw new InvalidOperationException("Разбиение поддерживает не более 1000 листов."); }
        var result = new SheetPartitionResult();
        if (sheets.Count == 0) { return result; }
        if (sheets.Any(s => s == null || !Geometry.Finite(s.Center.X) || !Geometry.Finite(s.Center.Y)
            || !Geometry.Finite(s.ModelWidth) || !Geometry.Finite(s.ModelHeight) || !Geometry.Finite(s.AngleRadians)
            || s.ModelWidth <= 0 || s.ModelHeight <= 0)
            || sheets.Select(s => s.Number).Distinct().Count() != sheets.Count)
        {
            throw new ArgumentException("Нужны конечные положительные размеры рамок и уникальные номера листов.");
        }

        // Sorting by number makes index order match number order, so tie-breaking and SheetA being
        // lower than SheetB follow from indices.
        var source = sheets.OrderBy(s => s.Number).ToList();
        // Rebase around the lowest-numbered source sheet: one translation is used consistently
        // across all polygons, avoiding large absolute coordinates in the Sutherland–Hodgman clips.
        var origin = source[0].Center;
        var centers = source.Select(s => s.Center - origin).ToList();
        var frames = source.Select((s, i) => Geometry.Rectangle(centers[i], s.ModelWidth, s.ModelHeight, s.AngleRadians)).ToList();
        // Rebased corners must stay finite with positive signed area, because the later clips rely
        // on that winding to tell inside from outside.
        if (frames.Any(r => r.Any(p => !Geometry.Finite(p.X) || !Geometry.Finite(p.Y))
            || !Geometry.Finite(Geometry.SignedArea(r)) || Geometry.SignedArea(r) <= 0))
        {
            throw new ArgumentException("Координаты и размеры рамок выходят за пределы точности геометрического расчёта.");
        }
        // The tolerance scales with the largest frame side but never drops below 1e-10: a 500-unit
        // side gives 5e-8.
        var work = new Work { Epsilon = Math.Max(1, source.Max(s => Math.Max(s.ModelWidth, s.ModelHeight))) * 1e-10 };
        // Short sides at or below the tolerance are refused, since every clip merges vertices that
        // are closer than it.
        if (source.Any(s => Math.Min(s.ModelWidth, s.ModelHeight) <= work.Epsilon))
        {
            throw new ArgumentException("Слишком большое различие размеров рамок для надёжного разбиения. Проверьте масштаб и единицы чертежа.");
        }
        var pieces = new List<List<List<Point2>>>();
        var total = 0;
        for (var i = 0; i < source.Count; i++)
        {
            var visible = new List<List<Point2>> { frames[i] };
            for (var j = 0; j < source.Count && visible.Count > 0; j++)
            {
                // Every pair is charged, even skipped ones, so the shared counter also bounds the
                // quadratic scan.
                work.Tick(frames[i].Count + frames[j].Count);
                if (i == j || !BoundsOverlap(frames[i], frames[j], work.Epsilon)) { continue; }
                work.Tick();
                var lineDirection = centers[j] - centers[i];
                List<Point2> competitor;
                // Exactly equal centres leave no bisector, so the lower-numbered sheet keeps the
                // overlap and the other gives up the whole of that frame.
                if (lineDirection.X == 0 && lineDirection.Y == 0)
                {
                    if (source[j].Number > source[i].Number) { continue; }
                    competitor = frames[j];
                }
                else
                {
                    var midpoint = centers[i] + lineDirection * 0.5;
                    var normal = lineDirection * (1 / lineDirection.Length);
                    // Keeps the part of frame j on j's side of the bisector, that is the points
                    // nearer j's centre, as the area sheet i must give up.
                    competitor = Clip(frames[j], p => Geometry.Dot(p - midpoint, normal), work);
                }
                // If nothing is left after clipping, j takes no area from i.
                if (competitor.Count < 3) { continue; }

                var next = new List<List<Point2>>();
                foreach (var region in visible)
                {
                    work.Tick(region.Count + competitor.Count);
                    // Pieces clear of the competitor's bounds are kept as they are; the others are
                    // split into the parts lying outside it.
                    if (!BoundsOverlap(region, competitor, work.Epsilon)) { next.Add(region); }
                    else { next.AddRange(Subtract(region, competitor, work)); }
                    if (next.Count > MaxPiecesPerSheet)
                    {
                        throw new InvalidOperationException("Разбиение листа превышает 512 видовых областей. Упростите перекрытия рамок.");
                    }
                }
                visible = next;
            }
            total += visible.Count;
            if (total > MaxTotalPieces) { throw new InvalidOperationException("Слишком много видовых областей в комплекте листов."); }
            pieces.Add(visible);
            // Output regions are shifted back by the origin, while the rebased pieces are kept for
            // the match-line search.
            result.VisibleRegions.Add(source[i].Number, visible.Select(p => p.Select(v => v + origin).ToList()).ToList());
            // A sheet fully claimed by other sheets gets an empty entry and is also listed as
            // empty.
            if (visible.Count == 0) { result.EmptySheetNumbers.Add(source[i].Number); }
        }

        // Each unordered pair is visited once with i below j, so SheetA always holds the lower
        // number.
        for (var i = 0; i < source.Count; i++)
        {
            for (var j = i + 1; j < source.Count; j++)
            {
                work.Tick(frames[i].Count + frames[j].Count);
                if (!BoundsOverlap(frames[i], frames[j], work.Epsilon)) { continue; }
                var candidates = new List<Segment>();
                foreach (var a in pieces[i])
                {
                    foreach (var b in pieces[j])
                    {
                        work.Tick(a.Count + b.Count);
                        if (!BoundsOverlap(a, b, work.Epsilon)) { continue; }
                        // Every edge pair is tested, and collinear overlaps longer than the
                        // tolerance become candidate segments for this pair.
                        for (var ai = 0; ai < a.Count; ai++)
                        {
                            for (var bi = 0; bi < b.Count; bi++)
                            {
                                work.Tick();
                                var first = new Segment(a[ai], a[(ai + 1) % a.Count]);
                                var second = new Segment(b[bi], b[(bi + 1) % b.Count]);
                                if (Overlap(first, second, work.Epsilon, out var overlap))
                                {
                                    AddMerged(candidates, overlap, work);
                                }
                            }
                        }
                    }
                }
                foreach (var segment in candidates)
                {
                    result.MatchLines.Add(new MatchLine
                    {
                        SheetA = source[i].Number, SheetB = source[j].Number,
                        Start = segment.A + origin, End = segment.B + origin
                    });
                }
            }
        }
        return result;
    }

    private static bool BoundsOverlap(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b, double epsilon)
    {
        // Empty polygons never overlap; otherwise the axis-aligned boxes are compared with the
        // tolerance, so touching boxes count as overlapping.
        if (a.Count == 0 || b.Count == 0) { return false; }
        return a.Min(p => p.X) <= b.Max(p => p.X) + epsilon
            && b.Min(p => p.X) <= a.Max(p => p.X) + epsilon
            && a.Min(p => p.Y) <= b.Max(p => p.Y) + epsilon
            && b.Min(p => p.Y) <= a.Max(p => p.Y) + epsilon;
    }

    /// <summary>
    /// For each cutter edge, peels off the part of the remaining polygon outside that edge, then
    /// narrows the remainder to the inside. What is left at the end lies inside the cutter and is
    /// dropped. The cutter must wind so that its inside is where side is non-negative.
    /// </summary>
    private static List<List<Point2>> Subtract(List<Point2> polygon, List<Point2> cutter, Work work)
    {
        var result = new List<List<Point2>>();
        var remaining = polygon;
        for (var i = 0; i < cutter.Count && remaining.Count >= 3; i++)
        {
            work.Tick();
            var anchor = cutter[i];
            var edge = cutter[(i + 1) % cutter.Count] - anchor;
            var edgeLength = edge.Length;
            if (edgeLength <= work.Epsilon)
            {
                throw new InvalidOperationException("Граница перекрытия меньше точности расчёта. Проверьте размеры и положение рамок.");
            }
            var direction = edge * (1 / edgeLength);
            Func<Point2, double> side = p => Geometry.Cross(direction, p - anchor);
            // Negating the distance keeps the outside half, and pieces that collapsed below three
            // vertices are not returned.
            var outside = Clip(remaining, p => -side(p), work);
            if (outside.Count >= 3) { result.Add(outside); }
            remaining = Clip(remaining, side, work);
        }
        return result;
    }

    /// <summary>
    /// Keeps the part where distance is non-negative, inserting the interpolated crossing at each
    /// sign change; output with fewer than three vertices or an area of at most epsilon squared
    /// comes back empty.
    /// </summary>
    private static List<Point2> Clip(IReadOnlyList<Point2> input, Func<Point2, double> distance, Work work)
    {
        var output = new List<Point2>();
        if (input.Count == 0) { return output; }
        var previous = input[input.Count - 1];
        var previousDistance = distance(previous);
        foreach (var current in input)
        {
            work.Tick();
            var currentDistance = distance(current);
            if (previousDistance >= 0 != currentDistance >= 0)
            {
                output.Add(previous + (current - previous) * (previousDistance / (previousDistance - currentDistance)));
            }
            if (currentDistance >= 0) { output.Add(current); }
            previous = current;
            previousDistance = currentDistance;
        }
        // Walking backwards lets RemoveAt drop near-duplicate neighbours, including the last-first
        // pair, without skipping indices.
        for (var i = output.Count - 1; i >= 0 && output.Count > 1; i--)
        {
            if ((output[i] - output[(i + 1) % output.Count]).Length <= work.Epsilon) { output.RemoveAt(i); }
        }
        if (output.Count < 3 || Math.Abs(Geometry.SignedArea(output)) <= work.Epsilon * work.Epsilon) { output.Clear(); }
        return output;
    }

    /// <summary>
    /// Returns true when both segments are longer than the tolerance and b's ends lie within the
    /// tolerance of a's line; direction is a's unit vector, or zero when a is too short.
    /// </summary>
    private static bool Collinear(Segment a, Segment b, double epsilon, out Point2 direction)
    {
        var delta = a.B - a.A;
        var length = delta.Length;
        direction = length > epsilon ? delta * (1 / length) : default;
        return length > epsilon
            && (b.B - b.A).Length > epsilon
            && Math.Abs(Geometry.Cross(direction, b.A - a.A)) <= epsilon
            && Math.Abs(Geometry.Cross(direction, b.B - a.A)) <= epsilon;
    }

    /// <summary>
    /// Projects b onto a's axis and intersects it with a's extent: a (0,0)-(10,0) and b
    /// (12,0)-(4,0) give 4..10, so the overlap is (4,0)-(10,0).
    /// </summary>
    private static bool Overlap(Segment a, Segment b, double epsilon, out Segment overlap)
    {
        overlap = default;
        if (!Collinear(a, b, epsilon, out var direction)) { return false; }
        var b0 = Geometry.Dot(b.A - a.A, direction);
        var b1 = Geometry.Dot(b.B - a.A, direction);
        var start = Math.Max(0, Math.Min(b0, b1));
        var end = Math.Min((a.B - a.A).Length, Math.Max(b0, b1));
        if (end - start <= epsilon) { return false; }
        overlap = new Segment(a.A + direction * start, a.A + direction * end);
        return true;
    }

    /// <summary>
    /// Unions the candidate with every collinear segment that overlaps or touches it within the
    /// tolerance. The scan restarts after each merge, because the grown segment may now reach
    /// earlier ones. For example, (0,0)-(4,0) with existing (4,0)-(9,0) gives e0 = 4 and e1 = 9,
    /// and becomes (0,0)-(9,0).
    /// </summary>
    private static void AddMerged(List<Segment> segments, Segment candidate, Work work)
    {
        for (var i = 0; i < segments.Count;)
        {
            work.Tick();
            var existing = segments[i];
            if (Collinear(candidate, existing, work.Epsilon, out var direction))
            {
                var e0 = Geometry.Dot(existing.A - candidate.A, direction);
                var e1 = Geometry.Dot(existing.B - candidate.A, direction);
                if (Math.Max(e0, e1) >= -work.Epsilon
                    && Math.Min(e0, e1) <= (candidate.B - candidate.A).Length + work.Epsilon)
                {
                    var start = Math.Min(0, Math.Min(e0, e1));
                    var end = Math.Max((candidate.B - candidate.A).Length, Math.Max(e0, e1));
                    candidate = new Segment(candidate.A + direction * start, candidate.A + direction * end);
                    segments.RemoveAt(i);
                    i = 0;
                    continue;
                }
            }
            i++;
        }
        segments.Add(candidate);
    }

    private struct Segment
    {
        public Point2 A, B;
        public Segment(Point2 a, Point2 b) { A = a; B = b; }
    }

    /// <summary>
    /// One instance serves a whole Build call: Operations accumulates across both passes and throws
    /// once it exceeds MaxOperations, and Epsilon is the shared tolerance.
    /// </summary>
    private sealed class Work
    {
        public long Operations;
        public double Epsilon;
        public void Tick(long count = 1)
        {
            Operations += count;
            if (Operations > MaxOperations) { throw new InvalidOperationException("Слишком сложное пересечение рамок: уменьшите количество перекрывающихся листов."); }
        }
    }
}
