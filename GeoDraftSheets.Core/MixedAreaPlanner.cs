/*
 * Finds a set of sheets that covers a whole polygon and uses the least total paper area it can
 * find, starting from an optional single-format plan. Plan tries each candidate angle with four
 * band directions. For each, SearchBands stacks overlapping strips across the rotated outline and
 * fills each strip with rows chosen by CoverInterval. Every complete result, and a copy whose
 * boundary sheets were shrunk by ShrinkBoundarySheets, goes to the local Consider. The running
 * best cost caps each later search, and both searches are bounded beams with transition caps, so
 * the outcome is heuristic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GeoDraftSheets.Core
{
    /// <summary>
    /// Поиск нескольких вариантов покрытия цельной области и выбор минимальной бумаги.
    /// </summary>
    internal static class MixedAreaPlanner
    {
        /// <summary>
        /// Absolute slack for comparing lengths, costs and angles; values within it count as equal.
        /// </summary>
        private const double Tolerance = 1e-7;
        /// <summary>
        /// Number of band states kept after each band layer in SearchBands.
        /// </summary>
        private const int BandBeam = 16;
        /// <summary>
        /// Cap on the (state, breadth) pairs tried across one SearchBands call; once it is reached
        /// the search stops expanding.
        /// </summary>
        private const int BandTransitions = 40 * 16;
        /// <summary>
        /// Number of partial rows kept after each sheet layer in CoverInterval.
        /// </summary>
        private const int RowBeam = 24;
        /// <summary>
        /// Cap on the (state, format) pairs tried in one CoverInterval call.
        /// </summary>
        private const int RowTransitions = 100 * 16;

        /// <summary>
        /// Partial row node: End is the covered length along the strip in paper mm, Format is null
        /// only at the root, and Previous links back to rebuild the format sequence.
        /// </summary>
        private sealed class RowState
        {
            public double End;
            public double Cost;
            public int Count;
            public RowState Previous;
            public PaperFormat Format;
        }

        /// <summary>
        /// A finished row: its formats in placement order and their total paper area.
        /// </summary>
        private sealed class RowPlan
        {
            public double Cost;
            public List<PaperFormat> Formats;
        }

        /// <summary>
        /// Partial band stack: NextY is where the next band starts, already pulled back by the
        /// overlap; Row holds that band's sheets and is null only at the root.
        /// </summary>
        private sealed class BandState
        {
            public double NextY;
            public double Cost;
            public int Count;
            public BandState Previous;
            public List<Sheet> Row;
        }

        /// <summary>
        /// When uniform is given, the result's paper area is at most uniform's. Throws when there
        /// is no uniform plan and no search yields a usable candidate.
        /// </summary>
        public static LayoutPlan Plan(
            List<Point2> polygon,
            LayoutOptions o,
            LayoutPlan uniform)
        {
            // Cheapest first, with deterministic tie-breaks, so FirstOrDefault in
            // ShrinkBoundarySheets picks the smallest fitting format and searches run in a stable
            // order.
            var formats = o.Formats
                .OrderBy(Cost)
                .ThenBy(f => f.WidthMm)
                .ThenBy(f => f.HeightMm)
                .ThenBy(f => f.Name, StringComparer.Ordinal)
                .ToList();
            // The single-format plan seeds the incumbent, so every search is capped by its cost.
            List<Sheet> best = uniform == null ? null : uniform.Sheets;
            double bestCost = best == null
                ? double.MaxValue
                : best.Sum(s => Cost(s.Format));
            if (best != null)
                Consider(ShrinkBoundarySheets(polygon, best, formats, o));
            // All angles rotate around the first vertex, and SearchBands places sheets relative to
            // this same origin.
            var origin = polygon[0];
            var angles = new List<double>();

            // The uniform plan's angle is added first, so its grid direction is always searched if
            // normalization accepts it.
            if (uniform != null) AddAngle(uniform.Sheets[0].AngleRadians);
            AddAngle(0);
            if (o.AllowRotation)
            {
                AddAngle(Math.PI / 4);
                AddAngle(-Math.PI / 4);
                // The directions of up to 12 longest edges become candidate angles; near-zero
                // edges are skipped.
                foreach (var edge in Enumerable.Range(0, polygon.Count)
                    .Select(i => polygon[(i + 1) % polygon.Count] - polygon[i])
                    .OrderByDescending(e => e.Length).Take(12))
                {
                    if (edge.Length > 1e-8) AddAngle(Math.Atan2(edge.Y, edge.X));
                }
            }

            foreach (double angle in angles)
            {
                // Rotates into the candidate frame and converts model units to paper mm; any
                // non-finite point skips the angle.
                var local = polygon.Select(p => Geometry.Rotate(p - origin, -angle)
                    * (1d / o.ModelPerPaperMm)).ToList();
                if (local.Any(p => !Geometry.Finite(p.X) || !Geometry.Finite(p.Y))) continue;
                // Four combinations: bands stacked along y or along x (cols), starting from either
                // side (reverse).
                foreach (bool cols in new[] { false, true })
                foreach (bool reverse in new[] { false, true })
                {
                    var searchPoly = local.Select(p => SearchPoint(p, cols, reverse)).ToList();
                    // bestCost is read at each call, so the cap tightens as earlier candidates
                    // win.
                    var sheets = SearchBands(searchPoly, origin, angle, cols,
                        reverse, formats, o, bestCost);
                    Consider(sheets);
                    // Граничные листы найденного полного варианта также можно
                    // заменить листами меньшего формата.
                    if (sheets != null)
                    {
                        Consider(ShrinkBoundarySheets(polygon, sheets,
                            formats, o));
                    }
                }
            }

            // Reached only when there was no uniform plan and every search returned null, nothing,
            // or more than MaxSheets sheets.
            if (best == null)
                throw new InvalidOperationException(
                    "Раскладка области превышает предел листов/сложности. Увеличьте масштаб или формат.");
            var result = LayoutEngine.BuildPlan(best,
                o.RestrictNorthRotation);
            // Counts distinct width/height pairs, so formats with different names but equal sizes
            // count once.
            int used = best.Select(s => Tuple.Create(s.Format.WidthMm,
                s.Format.HeightMm)).Distinct().Count();
            result.Warnings.Add(
                "Сравнены сетки одного формата, замена граничных листов и покрытие полосами разных высот в двух направлениях. " +
                (uniform == null ? "Контур покрыт полностью; одноформатный вариант не уложился в ограничения поиска. " :
                 "Контур покрыт полностью; площадь бумаги не больше исходного одноформатного варианта. ") +
                (used == 1 ? "Выбран один формат: среди проверенных вариантов смешивание не уменьшило расход бумаги. " : "Выбрано сочетание форматов: " + used + ". ") +
                "Поиск ограничен; глобальный минимум не гарантируется.");
            return result;

            // Normalizes through SheetOrientation under the north restriction; rejected directions
            // are dropped, and ones within Tolerance of a stored angle are not added again.
            void AddAngle(double value)
            {
                if (!SheetOrientation.TryNormalizeDirection(
                        value, o.RestrictNorthRotation, out value)) return;
                if (!angles.Any(a => Math.Abs(a - value) < Tolerance))
                    angles.Add(value);
            }

            // Takes candidate if its paper area is lower by more than Tolerance, or equal within
            // Tolerance with fewer sheets; empty lists and lists above MaxSheets are ignored.
            void Consider(List<Sheet> candidate)
            {
                if (candidate == null || candidate.Count == 0
                    || candidate.Count > o.MaxSheets) return;
                double area = candidate.Sum(s => Cost(s.Format));
                if (area < bestCost - Tolerance
                    || (Math.Abs(area - bestCost) <= Tolerance
                        && (best == null || candidate.Count < best.Count)))
                {
                    best = candidate;
                    bestCost = area;
                }
            }
        }

        /// <summary>
        /// Заменяет лист меньшим форматом, если попавшая на него часть области
        /// в этом формате умещается. Общее число листов не растёт.
        /// </summary>
        private static List<Sheet> ShrinkBoundarySheets(
            List<Point2> polygon,
            List<Sheet> source,
            List<PaperFormat> formats,
            LayoutOptions o)
        {
            double MapHeight(PaperFormat f) => LayoutEngine.MapHeightMm(f, o);
            var result = new List<Sheet>();
            foreach (var sheet in source)
            {
                // Moves the outline into the sheet's own frame (center at zero, unrotated, paper
                // mm) and clips it to the sheet rectangle to get the part this sheet covers.
                var part = Geometry.ClipPolygon(polygon.Select(p =>
                    Geometry.Rotate(p - sheet.Center, -sheet.AngleRadians)
                    * (1d / o.ModelPerPaperMm)).ToList(),
                    Geometry.Rectangle(new Point2(0, 0), sheet.ModelWidth
                        / o.ModelPerPaperMm, sheet.ModelHeight
                        / o.ModelPerPaperMm, 0));
                // A sheet that covers none of the outline is dropped, not kept, so the count can
                // shrink.
                if (part.Count == 0) continue;
                double minX = part.Min(p => p.X), maxX = part.Max(p => p.X);
                double minY = part.Min(p => p.Y), maxY = part.Max(p => p.Y);
                // formats is sorted cheapest first, so this picks the cheapest strictly smaller
                // format whose width minus 25 mm and map height both hold the part's bounding box.
                var replacement = formats.FirstOrDefault(f => Cost(f)
                    < Cost(sheet.Format) - Tolerance
                    && f.WidthMm - 25 + Tolerance >= maxX - minX
                    && MapHeight(f) + Tolerance >= maxY - minY);
                if (replacement == null) { result.Add(sheet); continue; }
                // The replacement is centered on the part's bounding box, scaled back to model
                // units and rotated by the sheet angle; the angle itself is kept.
                var mid = new Point2((minX + maxX) / 2, (minY + maxY) / 2);
                var center = sheet.Center + Geometry.Rotate(mid
                    * o.ModelPerPaperMm, sheet.AngleRadians);
                result.Add(LayoutEngine.CreateManualSheet(center,
                    sheet.AngleRadians, replacement, o));
            }
            return result;
        }

        /// <summary>
        /// Paper area in mm², the cost measure behind every comparison here.
        /// </summary>
        private static double Cost(PaperFormat format)
            => format.WidthMm * format.HeightMm;

        /// <summary>Доступная по полосе длина листа после зоны штампа и поля.</summary>
        private static double Along(PaperFormat f, LayoutOptions o, bool columns)
            => columns ? LayoutEngine.MapHeightMm(f, o) : f.WidthMm - 25;

        /// <summary>Доступная поперечная высота листа в полосе.</summary>
        private static double Across(PaperFormat f, LayoutOptions o, bool columns)
            => columns ? f.WidthMm - 25 : LayoutEngine.MapHeightMm(f, o);
        /// <summary>
        /// Maps into the search frame, where bands always advance along +y: columns swaps the axes,
        /// then reverse mirrors y. For example, (3, 5) with both flags set becomes (5, -3).
        /// </summary>
        private static Point2 SearchPoint(Point2 point, bool columns, bool reverse)
        {
            var p = columns ? new Point2(point.Y, point.X) : point;
            return new Point2(p.X, reverse ? -p.Y : p.Y);
        }

        /// <summary>
        /// Exact inverse of SearchPoint: mirror first, then swap; (5, -3) with both flags set
        /// returns (3, 5).
        /// </summary>
        private static Point2 FromSearch(Point2 point, bool columns, bool reverse)
        {
            var p = new Point2(point.X, reverse ? -point.Y : point.Y);
            return columns ? new Point2(p.Y, p.X) : p;
        }

        /// <summary>
        /// Beam search over stacked bands in the search frame. Returns the cheapest complete cover
        /// within costLimit, with ties going to fewer sheets, as model-space sheets, or null.
        /// </summary>
        private static List<Sheet> SearchBands(
            List<Point2> polygon,
            Point2 origin,
            double angle,
            bool columns,
            bool reverse,
            List<PaperFormat> formats,
            LayoutOptions o,
            double costLimit)
        {
            double minX = polygon.Min(p => p.X), maxX = polygon.Max(p => p.X);
            double minY = polygon.Min(p => p.Y), maxY = polygon.Max(p => p.Y);
            // Distinct usable band heights, largest first.
            var breadths = formats.Select(f => Across(f, o, columns)).Distinct()
                .OrderByDescending(h => h).ToList();
            double maxBreadth = breadths[0];
            // Rejects outlines too tall even for MaxSheets bands of the largest breadth: with
            // breadth 200, overlap 10 and MaxSheets 3, the limit is 200 + 2·190 = 580.
            if (maxY - minY > maxBreadth + Math.Max(0, o.MaxSheets - 1)
                * (maxBreadth - o.OverlapMm) + Tolerance) return null;

            // Полосы продвигаются по направлению их глубины, отсюда естественный
            // порядок по y. Состояние = уже покрыта граница до next y + расход.
            var states = new List<BandState>
                { new BandState { NextY = minY } };
            // Best complete stack so far; finding one also lowers costLimit for the rest of the
            // search.
            BandState ending = null;
            // Rows depend only on strip length, sheets left and eligible formats, so equal strips
            // reuse one CoverInterval result.
            var rowCache = new Dictionary<string, List<RowPlan>>(StringComparer.Ordinal);
            int transitions = 0;
            for (int layer = 0; layer <= o.MaxSheets && states.Count > 0
                && transitions < BandTransitions; layer++)
            {
                var next = new List<BandState>();
                foreach (var state in states)
                {
                    foreach (double h in breadths)
                    {
                        if (++transitions > BandTransitions) break;
                        // The last band is clamped to maxY, and a shorter band lets more formats
                        // qualify.
                        double height = Math.Min(h, maxY - state.NextY);
                        if (height <= Tolerance) continue;
                        double endY = state.NextY + height;
                        // Clips the outline to a strip spanning the full bounding-box width; only
                        // the strip's x extent is used.
                        var strip = Geometry.ClipPolygon(polygon,
                            Geometry.Rectangle(new Point2(
                                (minX + maxX) / 2, state.NextY + height / 2),
                                maxX - minX, height, 0));
                        if (strip.Count == 0) continue;
                        double stripMin = strip.Min(p => p.X);
                        double stripMax = strip.Max(p => p.X);
                        // Formats whose cross breadth reaches this band's height.
                        var eligible = formats.Where(
                            f => Across(f, o, columns) + Tolerance >= height)
                            .ToList();
                        int layersLeft = o.MaxSheets - state.Count;
                        if (layersLeft <= 0) continue;
                        // Моделируем внутренние горизонтальные перекрытия, как и
                        // остальной солвер: расчёт базируется на реальном длинном
                        // фрагменте, а следующий лист начинается за перекрытием.
                        double rawLength = Math.Max(0,
                            Math.Ceiling((stripMax - stripMin - Tolerance)
                                * 1e6) / 1e6);
                        // The length was rounded up to a 1e-6 grid, so near-equal strips share a
                        // key; eligible formats are keyed by their index in the sorted list.
                        string cacheKey = rawLength.ToString("R",
                            CultureInfo.InvariantCulture) + "/" + layersLeft
                            + "/" + string.Join(",", eligible.Select(
                                f => formats.IndexOf(f)));
                        if (!rowCache.TryGetValue(cacheKey, out var rows))
                        {
                            rows = CoverInterval(rawLength, eligible, o, columns,
                                layersLeft);
                            rowCache.Add(cacheKey, rows);
                        }
                        // Each row is laid from the strip's left end, and adjacent sheets overlap
                        // by OverlapMm.
                        foreach (var row in rows)
                        {
                            double cost = state.Cost + row.Cost;
                            if (cost > costLimit + Tolerance) continue;
                            var rowSheets = new List<Sheet>();
                            double at = stripMin;
                            foreach (var f in row.Formats)
                            {
                                double along = Along(f, o, columns);
                                // Sheet center in the search frame is mapped back, scaled to model
                                // units, rotated by angle and shifted by origin, undoing the
                                // transform in Plan.
                                var local = FromSearch(new Point2(
                                    at + along / 2, state.NextY + height / 2),
                                    columns, reverse);
                                var center = origin + Geometry.Rotate(
                                    local * o.ModelPerPaperMm, angle);
                                rowSheets.Add(LayoutEngine.CreateManualSheet(
                                    center, angle, f, o));
                                at += along - o.OverlapMm;
                            }
                            // The next band starts OverlapMm before this one ends, so bands
                            // overlap.
                            var banded = new BandState {
                                NextY = endY - o.OverlapMm, Cost = cost,
                                Count = state.Count + rowSheets.Count,
                                Previous = state, Row = rowSheets
                            };
                            // A band reaching maxY completes the cover; incomplete stacks continue
                            // only while below MaxSheets.
                            if (endY >= maxY - Tolerance)
                            {
                                if (ending == null || cost < ending.Cost - Tolerance
                                    || (Math.Abs(cost - ending.Cost) <= Tolerance
                                        && banded.Count < ending.Count))
                                { ending = banded; costLimit = cost; }
                            }
                            else if (banded.Count < o.MaxSheets)
                                next.Add(banded);
                        }
                    }
                }
                // Keeps the cheapest state per (rounded NextY, count), ranks states by cost
                // projected to the full height, and keeps BandBeam of them. For example, cost
                // 100000 after one 200 mm band with overlap 10 covers 190 + 10 = 200 mm, so for a
                // 580 mm outline the score is 100000·580/200 = 290000.
                states = next
                    .GroupBy(n => Tuple.Create(Math.Round(n.NextY, 6), n.Count))
                    .Select(g => g.OrderBy(n => n.Cost).First())
                    .OrderBy(n => n.Cost / Math.Max(Tolerance,
                        n.NextY - minY + o.OverlapMm) * (maxY - minY))
                    .ThenBy(n => n.Cost).ThenBy(n => n.Count)
                    .Take(BandBeam).ToList();
            }
            if (ending == null) return null;
            var rowsOut = new List<List<Sheet>>();
            // Walks back to the root, whose Row is null, then reverses to get the bands in order.
            for (var node = ending; node.Row != null; node = node.Previous)
                rowsOut.Add(node.Row);
            rowsOut.Reverse();
            return rowsOut.SelectMany(b => b).ToList();
        }

        /// <summary>
        /// Варианты ряда листов, покрывающего отрезок заданной длины вдоль полосы:
        /// самый дешёвый и, если у него больше листов, одноформатный с наименьшим числом листов.
        /// </summary>
        private static List<RowPlan> CoverInterval(
            double span,
            List<PaperFormat> formats,
            LayoutOptions o,
            bool columns,
            int maxSheets)
        {
            double Along(PaperFormat f) => MixedAreaPlanner.Along(f, o, columns);
            RowPlan best = null;
            RowPlan simple = null;

            // Only called with single-format rows, so cost is the count times the first format's
            // area; simple tracks the fewest sheets, taking the cheaper row on ties.
            void AddRow(List<PaperFormat> row)
            {
                if (row == null || row.Count == 0) return;
                var candidate = new RowPlan { Cost = row.Count * Cost(row[0]), Formats = row };
                if (BetterRow(candidate, best)) best = candidate;
                if (simple == null || row.Count < simple.Formats.Count
                    || (row.Count == simple.Formats.Count
                        && candidate.Cost < simple.Cost))
                    simple = candidate;
            }

            foreach (var f in formats)
            {
                double along = Along(f);
                // Sheets needed in one format: the first covers along, and each further sheet adds
                // along minus overlap. With span 1000, along 395 and overlap 10: ceil(605/385) + 1
                // = 3.
                double n = Math.Max(1,
                    Math.Ceiling((span - along - Tolerance)
                        / (along - o.OverlapMm)) + 1);
                // Counts that are not finite or exceed maxSheets are skipped.
                if (Geometry.Finite(n) && n <= maxSheets)
                    AddRow(Enumerable.Repeat(f, (int)n).ToList());
            }
            // No single-format row fits within maxSheets, so no mixed row is searched either.
            if (best == null) return new List<RowPlan>();

            var states = new List<RowState> { new RowState() };
            // Оценка оставшегося расхода для упорядочивания состояний
            // в ограниченном списке вариантов.
            double rate = formats.Min(f => Cost(f) / (Along(f) - o.OverlapMm));
            int transitions = 0;
            // Each layer appends one sheet; rate, the lowest area per effective length, prices the
            // remaining gap when states are ranked.
            for (int layer = 0; layer < maxSheets && states.Count > 0
                && transitions < RowTransitions; layer++)
            {
                var next = new List<RowState>();
                foreach (var state in states)
                {
                    foreach (var format in formats)
                    {
                        if (++transitions > RowTransitions) break;
                        double cost = state.Cost + Cost(format);
                        // Paths already costing more than the best row are cut.
                        if (cost > best.Cost + Tolerance) continue;
                        // The first sheet contributes its full length; every later one loses the
                        // overlap.
                        double end = state.End + Along(format)
                            - (state.Count == 0 ? 0 : o.OverlapMm);
                        var node = new RowState {
                            End = end, Cost = cost,
                            Count = state.Count + 1, Previous = state,
                            Format = format
                        };
                        // Reaching span ends the path; a cheaper row, or an equally cheap one with
                        // fewer sheets, replaces best after being rebuilt by walking back to the
                        // root, whose Format is null.
                        if (end >= span - Tolerance)
                        {
                            if (cost < best.Cost - Tolerance
                                || (Math.Abs(cost - best.Cost) <= Tolerance
                                    && node.Count < best.Formats.Count))
                            {
                                var rowFormats = new List<PaperFormat>();
                                for (var n = node; n.Format != null; n = n.Previous)
                                    rowFormats.Add(n.Format);
                                rowFormats.Reverse();
                                best = new RowPlan { Cost = cost, Formats = rowFormats };
                            }
                        }
                        else next.Add(node);
                    }
                }
                // Keeps the cheapest per (rounded end, count), ranks by cost plus remaining length
                // at rate, then by cost, then longer first, and keeps RowBeam.
                states = next
                    .GroupBy(n => Tuple.Create(Math.Round(n.End, 6), n.Count))
                    .Select(g => g.OrderBy(n => n.Cost).First())
                    .OrderBy(n => n.Cost + Math.Max(0, span - n.End) * rate)
                    .ThenBy(n => n.Cost).ThenByDescending(n => n.End).Take(RowBeam).ToList();
            }
            // simple is non-null here because AddRow set best.
            var result = new List<RowPlan> { best };
            // Ряд с меньшим числом листов возвращается отдельно: он может
            // оказаться нужен при ограничении общего числа листов.
            if (simple.Formats.Count < best.Formats.Count) result.Add(simple);
            return result;
        }

        /// <summary>
        /// Any row beats null; lower cost beyond Tolerance wins, and within Tolerance fewer sheets
        /// wins.
        /// </summary>
        private static bool BetterRow(RowPlan candidate, RowPlan current)
        {
            return current == null
                || candidate.Cost < current.Cost - Tolerance
                || (Math.Abs(candidate.Cost - current.Cost) <= Tolerance
                    && candidate.Formats.Count < current.Formats.Count);
        }
    }
}
