/*
 * Covers a polyline route with a sequence of sheets whose map area, shrunk by a margin, must
 * contain the route. Plan shifts the route so its first point is at the origin and builds
 * cumulative chain lengths. For each paper format it then runs either a greedy walk (Follow) or,
 * when the margin leaves no room, a per-segment grid (WideCorridor), and keeps the result with the
 * least total paper area. An optional beam search (SearchMixed) then tries sequences that mix
 * formats. Both walkers rely on FitsAt, which tries candidate angles and uses Prefix to measure
 * how far along the chain one sheet reaches from a given station.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core
{
    /// <summary>
    /// Последовательное покрытие трассы листами. Положение каждого листа ищется вдоль цепи с учётом следующих вершин, поэтому протяжённые
    /// отрезки и повороты не разрывают бумагу на лишние листы.
    /// </summary>
    internal static class LinearPlanner
    {
        /// <summary>
        /// Expects at least one input point. A baseline plan, if given, is the result to beat: its
        /// sheets are kept unless some candidate uses strictly less paper area, or equal area with
        /// fewer sheets.
        /// </summary>
        public static LayoutPlan Plan(IReadOnlyList<Point2> input, LayoutOptions o, LayoutPlan baseline = null)
        {
            Point2 origin = input[0];
            // A point is dropped when it lies within 1e-8 of the last kept point, so every
            // remaining segment has nonzero length and At never divides by zero.
            var rel = new List<Point2> { new Point2(0, 0) };
            foreach (var p in input.Skip(1))
                if ((p - origin - rel[rel.Count - 1]).Length > 1e-8) rel.Add(p - origin);
            // chain[i] is the distance along the route from the first point to vertex i; every
            // station used later is a position on this scale.
            var chain = new double[rel.Count];
            for (int i = 1; i < rel.Count; i++)
            {
                chain[i] = chain[i - 1] + (rel[i] - rel[i - 1]).Length;
                if (!Geometry.Finite(chain[i])) throw new ArgumentException("Слишком большая длина трассы.");
            }

            // Margin kept between the route and each sheet border: the larger of half the corridor
            // width and half the overlap in model units. Two sheets meeting at a station therefore
            // together extend at least the overlap past it.
            double radius = Math.Max(o.CorridorWidth / 2, o.OverlapMm * o.ModelPerPaperMm / 2);
            if (!Geometry.Finite(radius) || !Geometry.Finite(o.ModelPerPaperMm))
                throw new ArgumentException("Размеры в единицах модели слишком велики.");
            List<Sheet> best = baseline?.Sheets;
            // The baseline area is in square metres; multiplying by 1,000,000 gives square
            // millimetres, matching WidthMm * HeightMm below.
            double bestArea = baseline == null ? double.MaxValue : baseline.PaperAreaSquareMeters * 1_000_000;
            // Formats are tried smallest area first, with width, height and ordinal name as
            // tie-breakers. Which of two equal results is kept therefore does not depend on input
            // order.
            var formats = o.Formats.OrderBy(f => f.WidthMm * f.HeightMm).ThenBy(f => f.WidthMm).ThenBy(f => f.HeightMm)
                .ThenBy(f => f.Name, StringComparer.Ordinal).ToList();
            foreach (var f in formats)
            {
                // 25 mm of the sheet width is left out of the map area, and both sides are scaled
                // to model units.
                double W = (f.WidthMm - 25) * o.ModelPerPaperMm, H = LayoutEngine.MapHeightMm(f, o) * o.ModelPerPaperMm;
                if (!Geometry.Finite(W) || !Geometry.Finite(H)) throw new ArgumentException("Размеры листа в единицах модели слишком велики.");
                List<Sheet> s = null;
                // Follow gets the map area shrunk by the margin on every side, so the route stays
                // at least radius from each border; this needs both sides to exceed twice the
                // margin.
                if (W > 2 * radius + 1e-8 && H > 2 * radius + 1e-8)
                {
                    s = Follow(rel, chain, origin, f, o, W - 2 * radius, H - 2 * radius);
                }
                else
                {
                    // Широкий коридор: полоса с запасом не помещается в лист как
                    // непрерывная полоса, поэтому участки покрываются сетками листов — это лучше, чем отказ.
                    s = o.AllowRotation ? WideCorridor(rel, origin, f, o, W, H) : null;
                }
                if (s != null)
                {
                    // Paper use in square millimetres, e.g. 3 sheets of 297 x 210 give 187,110.
                    double area = s.Count * f.WidthMm * f.HeightMm;
                    // A candidate replaces the current best on strictly smaller area, or on equal
                    // area (within 1e-8) with fewer sheets.
                    if (area < bestArea - 1e-8 || (Math.Abs(area - bestArea) < 1e-8 && (best == null || s.Count < best.Count)))
                    { best = s; bestArea = area; }
                }
            }
            // The mixed search needs at least two vertices, since Segment requires a chain with
            // two or more entries.
            if (o.AllowMixedFormats && formats.Count > 1 && rel.Count > 1)
                SearchMixed(rel, chain, origin, formats, o, radius, ref best, ref bestArea);
            if (best == null)
                throw new InvalidOperationException("Раскладка трассы превышает предел листов/сложности. Увеличьте масштаб или формат, либо разделите трассу.");
            var plan = LayoutEngine.BuildPlan(best, o.RestrictNorthRotation);
            plan.Warnings.Add(o.AllowMixedFormats && formats.Count > 1
                ? "Последовательное покрытие коридора с запасом на поворотах. Сравниваются однородные варианты и ограниченный поиск сочетаний форматов (до 48 состояний на шаг, 12000 переходов); глобальный минимум не гарантируется."
                : "Листы последовательно покрывают коридор с запасом на поворотах. Выбран один формат с наименьшим расходом бумаги среди проверенных вариантов; глобальный минимум не гарантируется.");
            return plan;
        }

        private static List<Sheet> Follow(List<Point2> path, double[] chain, Point2 origin, PaperFormat format, LayoutOptions o, double w, double h)
        {
            var result = new List<Sheet>();
            if (path.Count == 1)
            {
                result.Add(LayoutEngine.CreateManualSheet(origin, 0, format, o));
                return result;
            }
            // Greedy walk: each step places the sheet whose fit reaches farthest along the chain
            // from the current station, then resumes where that fit ends.
            double station = 0.0, total = chain[chain.Length - 1];
            while (station < total)
            {
                // Returns null rather than a partial layout when the sheet limit is hit or a fit
                // makes no progress, so Plan skips this format.
                if (result.Count >= o.MaxSheets) return null;
                var fit = FitsAt(path, chain, station, w, h, o).FirstOrDefault();
                if (fit == null || fit.End <= station + 1e-8) return null;
                result.Add(LayoutEngine.CreateManualSheet(origin + fit.Center, fit.Angle, format, o));
                station = fit.End;
            }
            return result;
        }

        /// <summary>
        /// End is the station where the sheet stops containing the route, Angle is its rotation,
        /// and Center is its position relative to origin.
        /// </summary>
        private sealed class Fit { public double End; public double Angle; public Point2 Center; }
        /// <summary>
        /// Collects candidate angles at a station and returns one Fit per distinct angle, farthest
        /// End first. LINQ ordering is stable, so equal reaches keep the order in which the angles
        /// were added, which favours directions of upcoming segments.
        /// </summary>
        private static List<Fit> FitsAt(List<Point2> path, double[] chain, double start, double width, double height, LayoutOptions options)
        {
            int segment = Segment(chain, start);
            Point2 anchor = At(path, chain, segment, start);
            var angles = new List<double>();
            void Add(double a)
            {
                // An angle is dropped when TryNormalizeDirection rejects it, and is kept only if
                // no listed angle lies within 1e-8 of it.
                if (!SheetOrientation.TryNormalizeDirection(a, options.RestrictNorthRotation, out a)) return;
                if (!angles.Any(x => Math.Abs(x - a) < 1e-8)) angles.Add(a);
            }
            // Scanning of the following vertices stops at the first vertex more than twice the
            // sheet diagonal along the chain from the station, or after 64 vertices.
            double diagonal = 2 * Math.Sqrt(width * width + height * height);
            if (!options.AllowRotation) Add(0);
            // Углы следующих участков позволяют развернуть лист по повороту заранее и затем дальше
            // перекрывать траекторию, а не подбирать направление уже после входа листа в поворот.
            for (int j = segment + 1; options.AllowRotation && j < path.Count && j <= segment + 64; j++)
            {
                // For each upcoming vertex, both the direction of the segment ending there and the
                // straight direction from the anchor to it are tried.
                var direction = path[j] - path[j - 1];
                var target = path[j] - anchor;
                Add(Math.Atan2(direction.Y, direction.X));
                if (target.Length > 1e-8) Add(Math.Atan2(target.Y, target.X));
                if (chain[j] - start > diagonal) break;
            }
            // Axis-aligned and both diagonal orientations are added as fallbacks whenever rotation
            // is allowed.
            if (options.AllowRotation) { Add(0); Add(Math.PI / 4); Add(-Math.PI / 4); }
            // Ends are rounded to 8 decimals before sorting, so floating-point noise does not
            // reorder near-equal reaches.
            return angles.Select(angle => Prefix(path, chain, segment, start, anchor, angle, width, height))
                .OrderByDescending(f => Math.Round(f.End, 8)).ToList();
        }

        /// <summary>
        /// Beam-search node holding the station reached, the accumulated paper area, the sheet
        /// count and a link to the state it extends. The root has a null Sheet, which ends the walk
        /// that rebuilds the sheet list.
        /// </summary>
        private sealed class State { public double Station; public double Cost; public int Count; public State Previous; public Sheet Sheet; }
        private static void SearchMixed(List<Point2> path, double[] chain, Point2 origin, List<PaperFormat> formats, LayoutOptions o, double radius, ref List<Sheet> best, ref double bestArea)
        {
            // Only formats with a positive margin-shrunk map area take part; this is the same test
            // Plan applies before calling Follow.
            var usable = formats.Where(f => (f.WidthMm - 25) * o.ModelPerPaperMm > 2 * radius + 1e-8 && LayoutEngine.MapHeightMm(f, o) * o.ModelPerPaperMm > 2 * radius + 1e-8).ToList();
            if (usable.Count == 0) return;
            double total = chain[chain.Length - 1], minCost = usable.Min(f => f.WidthMm * f.HeightMm);
            // minCost and maxReach feed an optimistic estimate of the remaining cost: the
            // remaining chain length divided by the largest shrunk diagonal, times the smallest
            // sheet area.
            double maxReach = usable.Max(f => Math.Sqrt(Math.Pow((f.WidthMm - 25) * o.ModelPerPaperMm - 2 * radius, 2) + Math.Pow(LayoutEngine.MapHeightMm(f, o) * o.ModelPerPaperMm - 2 * radius, 2)));
            var states = new List<State> { new State() };
            int transitions = 0;
            // Each round extends every state by one more sheet. The search stops after MaxSheets
            // rounds, when no state is left, or after 12000 format expansions in total.
            for (int k = 0; k < o.MaxSheets && states.Count > 0 && transitions < 12000; k++)
            {
                var next = new List<State>();
                foreach (var state in states)
                    foreach (var f in usable)
                    {
                        double cost = state.Cost + f.WidthMm * f.HeightMm;
                        // A state that already costs more than the best complete layout is pruned
                        // before any fit is computed.
                        if (cost > bestArea + 1e-8) continue;
                        if (++transitions > 12000) break;
                        // Only the two farthest-reaching fits that make progress are expanded per
                        // format.
                        foreach (var fit in FitsAt(path, chain, state.Station, (f.WidthMm - 25) * o.ModelPerPaperMm - 2 * radius, LayoutEngine.MapHeightMm(f, o) * o.ModelPerPaperMm - 2 * radius, o).Where(v => v.End > state.Station + 1e-8).Take(2))
                        {
                            var item = new State { Station = fit.End, Cost = cost, Count = state.Count + 1, Previous = state, Sheet = LayoutEngine.CreateManualSheet(origin + fit.Center, fit.Angle, f, o) };
                            // A state that reaches the end of the chain is a complete layout.
                            // Otherwise it survives only if adding even the cheapest sheet would
                            // not exceed the best area.
                            if (item.Station >= total)
                            {
                                if (cost < bestArea - 1e-8 || (Math.Abs(cost - bestArea) < 1e-8 && (best == null || item.Count < best.Count)))
                                {
                                    // Rebuilds the layout by following Previous links back to the
                                    // root, then reverses it into route order.
                                    var list = new List<Sheet>(); for (var n = item; n.Sheet != null; n = n.Previous) list.Add(n.Sheet); list.Reverse();
                                    best = list; bestArea = cost;
                                }
                            }
                            else if (cost + minCost <= bestArea + 1e-8) next.Add(item);
                        }
                    }
                // States at the same station (rounded to 7 decimals) collapse to the cheapest, and
                // the 48 with the lowest cost plus estimate are kept. E.g. cost 100,000 at station
                // 40 of 100, with minCost 60,000 and maxReach 120, ranks as 100,000 + 60 * 60,000
                // / 120 = 130,000.
                states = next.GroupBy(n => Math.Round(n.Station, 7)).Select(g => g.OrderBy(n => n.Cost).First())
                    .OrderBy(n => n.Cost + (total - n.Station) * minCost / maxReach).ThenBy(n => n.Cost).ThenByDescending(n => n.Station).Take(48).ToList();
            }
        }

        /// <summary>
        /// Binary search for the last vertex whose chain value is at most the station, clamped to
        /// chain.Length - 2 so that segment + 1 is a valid vertex. With chain [0, 5, 12], station 3
        /// gives 0 and station 12 gives 1. Needs at least two entries.
        /// </summary>
        private static int Segment(double[] chain, double station)
        {
            int low = 0, high = chain.Length - 1;
            while (high - low > 1) { int mid = (low + high) / 2; if (chain[mid] <= station) low = mid; else high = mid; }
            return Math.Min(low, chain.Length - 2);
        }

        /// <summary>
        /// Linear interpolation of the point at a station within the given segment.
        /// </summary>
        private static Point2 At(List<Point2> path, double[] chain, int segment, double station)
        {
            return path[segment] + (path[segment + 1] - path[segment]) * ((station - chain[segment]) / (chain[segment + 1] - chain[segment]));
        }

        /// <summary>
        /// Works in a frame rotated by -angle with the anchor at (0, 0). Vertices are added to a
        /// bounding box that starts at the anchor, until one would make the box wider than width or
        /// taller than height. The sheet is centred on the final box and rotated back.
        /// </summary>
        private static Fit Prefix(List<Point2> path, double[] chain, int segment, double start, Point2 anchor, double angle, double width, double height)
        {
            double minX = 0, maxX = 0, minY = 0, maxY = 0;
            bool Fits(Point2 p) => Math.Max(maxX, p.X) - Math.Min(minX, p.X) <= width &&
                Math.Max(maxY, p.Y) - Math.Min(minY, p.Y) <= height;
            double end = start;
            Point2 current = new Point2(0, 0);
            for (int i = segment + 1; i < path.Count; i++)
            {
                Point2 relTarget = Geometry.Rotate(path[i] - anchor, -angle), relAccepted = relTarget;
                bool complete = Fits(relTarget);
                if (!complete)
                {
                    // Bisects the fraction of the current segment that still fits; 55 halvings
                    // narrow it to about 2^-55. E.g. width 10, height 4, angle 0, with the next
                    // vertex 20 ahead on the x axis: lo comes out near 0.5, the box ends at x = 10
                    // and End is start + 10.
                    double lo = 0, hi = 1;
                    for (int n = 0; n < 55; n++)
                    {
                        double mid = (lo + hi) / 2;
                        if (Fits(current + (relTarget - current) * mid)) lo = mid; else hi = mid;
                    }
                    relAccepted = current + (relTarget - current) * lo;
                    // end holds the previous vertex's station, or the start on the first segment,
                    // so this moves it the same fraction along the chain.
                    end += (chain[i] - end) * lo;
                }
                else end = chain[i];
                minX = Math.Min(minX, relAccepted.X); maxX = Math.Max(maxX, relAccepted.X);
                minY = Math.Min(minY, relAccepted.Y); maxY = Math.Max(maxY, relAccepted.Y);
                if (!complete) break; current = relTarget;
            }
            Point2 local = new Point2((minX + maxX) / 2, (minY + maxY) / 2);
            return new Fit { End = end, Angle = angle, Center = anchor + Geometry.Rotate(local, angle) };
        }

        /// <summary>
        /// Used when the margin-shrunk map area would be empty. Each segment is covered on its own
        /// by a grid of full-size map areas in one orientation. Here the margin is only half the
        /// corridor width, and w and h are not shrunk.
        /// </summary>
        private static List<Sheet> WideCorridor(List<Point2> path, Point2 origin, PaperFormat format, LayoutOptions o, double w, double h)
        {
            var result = new List<Sheet>();
            double radius = o.CorridorWidth / 2, overlap = o.OverlapMm * o.ModelPerPaperMm;
            // A single-point path is treated as one zero-length segment.
            for (int s = 0; s < Math.Max(1, path.Count - 1); s++)
            {
                Point2 from = path[s], to = path.Count == 1 ? from : path[s + 1], chord = to - from;
                // Каждый участок покрывается сеткой листов вдоль хорды; ниже выбирается направление,
                // дающее минимум листов с учётом перекрытия и ширины коридора.
                var prefs = new List<double>();
                double preferred = chord.Length > 1e-8 ? Math.Atan2(chord.Y, chord.X) : 0;
                if (SheetOrientation.TryNormalizeDirection(preferred, o.RestrictNorthRotation, out double p1)) prefs.Add(p1);
                if (SheetOrientation.TryNormalizeDirection(preferred + Math.PI / 2, o.RestrictNorthRotation, out double p2)) prefs.Add(p2);
                prefs.Add(0); prefs.Add(Math.PI / 4); prefs.Add(-Math.PI / 4);
                double best = 0, bestU = 0, bestV = 0, bestX = 0, bestY = 0, bestCost = double.MaxValue;
                foreach (var angle in prefs.Distinct())
                {
                    Point2 local = Geometry.Rotate(chord, -angle);
                    double startU = Math.Min(0, local.X) - radius, startV = Math.Min(0, local.Y) - radius;
                    double spanU = Math.Abs(local.X) + 2 * radius, spanV = Math.Abs(local.Y) + 2 * radius;
                    // Sheets needed along one axis: the first covers w and each further one adds w
                    // - overlap. E.g. span 250, w 100, overlap 20 gives ceil(150 / 80) + 1 = 3
                    // sheets, reaching 100 + 2 * 80 = 260.
                    double nU = Math.Max(1, Math.Ceiling((spanU - w) / (w - overlap)) + 1);
                    double nV = Math.Max(1, Math.Ceiling((spanV - h) / (h - overlap)) + 1);
                    double cost = nU * nV;
                    // Only a strictly lower count replaces the current angle, so a tie keeps the
                    // earlier candidate, starting with the chord direction.
                    if (!Geometry.Finite(cost) || cost >= bestCost) continue;
                    best = angle; bestU = nU; bestV = nV; bestX = startU; bestY = startV; bestCost = cost;
                }
                // Returns null as soon as this segment's grid would exceed the sheets left under
                // MaxSheets.
                if (bestCost > o.MaxSheets - result.Count) return null;
                for (int u = 0; u < (int)bestU; u++)
                    for (int v = 0; v < (int)bestV; v++)
                    {
                        // Grid centres start half a sheet inside the corner (startU, startV) and
                        // step by sheet size minus overlap. They are then rotated back and moved
                        // to model coordinates.
                        Point2 localCenter = new Point2(bestX + w / 2 + u * (w - overlap), bestY + h / 2 + v * (h - overlap));
                        result.Add(LayoutEngine.CreateManualSheet(origin + from + Geometry.Rotate(localCenter, best), best, format, o));
                    }
            }
            return result;
        }
    }
}
