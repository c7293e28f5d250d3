/*
 * Plans rectangular drawing sheets over a polygon area or a polyline corridor, and turns a sheet
 * list into a numbered plan with matchlines. PlanArea and PlanLinear validate the input and call
 * Search. Search tries each allowed format, a set of grid angles and sixteen grid offsets, and
 * keeps the single-format grid with the least total paper area. When mixing several formats is
 * enabled, control passes to MixedAreaPlanner or LinearPlanner instead. BuildPlan normalises
 * angles, numbers sheets in list order and adds matchlines between sheets that overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core
{
    public static class LayoutEngine
    {
        /// <summary>
        /// Usable map height on paper is the format height less 10 mm, the title block and the top
        /// reserve, less a further 30 mm when the sheet is narrower than 300 mm. For example, a 420
        /// × 297 format with a 55 mm title block and no reserve gives 297 − 10 − 55 = 232 mm.
        /// </summary>
        public static double MapHeightMm(PaperFormat format, LayoutOptions options) { return format.HeightMm - 10.0 - options.TitleBlockHeightMm - options.TopReservedMm - (format.WidthMm < 300.0 ? 30 : 0); }
        /// <summary>
        /// Rejects null options, non-finite or non-positive scale factors, negative or non-finite
        /// margins, an empty format list and a sheet limit outside 1–10000, then checks every
        /// format against the same options.
        /// </summary>
        private static void Validate(LayoutOptions o) { if (o == null) throw new ArgumentNullException(nameof(o)); if (!Geometry.Finite(o.Scale) || o.Scale <= 0 || !Geometry.Finite(o.UnitsPerMeter) || o.UnitsPerMeter <= 0) throw new ArgumentException("Масштаб и коэффициент единиц должны быть положительными."); if (!Geometry.Finite(o.OverlapMm) || o.OverlapMm < 0 || !Geometry.Finite(o.TitleBlockHeightMm) || o.TitleBlockHeightMm < 0) throw new ArgumentException("Некорректный нахлёст или высота основной надписи."); if (!Geometry.Finite(o.TopReservedMm) || o.TopReservedMm < 0) throw new ArgumentException("Верхний резерв листа должен быть конечным неотрицательным числом."); if (o.Formats == null || o.Formats.Count == 0) throw new ArgumentException("Выберите хотя бы один формат."); if (o.MaxSheets < 1 || o.MaxSheets > 10000) throw new ArgumentException("Допустимый предел количества листов: 1–10000."); foreach (var f in o.Formats) ValidateFormat(f, o); }
        /// <summary>
        /// Each side must be at least 210 mm. The overlap must also be strictly smaller than both
        /// the map width (width less 25 mm) and MapHeightMm, so the grid step computed in Search
        /// stays positive.
        /// </summary>
        private static void ValidateFormat(PaperFormat f, LayoutOptions o) { if (f == null || !Geometry.Finite(f.WidthMm) || !Geometry.Finite(f.HeightMm) || f.WidthMm < 210 || f.HeightMm < 210) throw new ArgumentException("Формат должен быть не меньше 210 мм по каждой стороне."); if (f.WidthMm - 25 <= o.OverlapMm || MapHeightMm(f, o) <= o.OverlapMm) throw new ArgumentException("Нахлёст не оставляет рабочую область листа."); }
        public static Sheet CreateManualSheet(Point2 center, double angleRadians, PaperFormat format, LayoutOptions options)
        {
            // Options are revalidated on every call, including for each sheet that Search creates.
            Validate(options); ValidateFormat(format, options);
            if (!Geometry.Finite(center.X) || !Geometry.Finite(center.Y) || !Geometry.Finite(angleRadians)) throw new ArgumentException("Некорректные координаты рамки.");
            angleRadians = SheetOrientation.Normalize(angleRadians, options.RestrictNorthRotation);
            // Model frame size is the paper map area (width less 25 mm by MapHeightMm) multiplied
            // by ModelPerPaperMm.
            return new Sheet { Center = center, AngleRadians = angleRadians, Format = format, ModelWidth = (format.WidthMm - 25) * options.ModelPerPaperMm, ModelHeight = MapHeightMm(format, options) * options.ModelPerPaperMm };
        }
        public static LayoutPlan PlanArea(IReadOnlyList<Point2> polygon, LayoutOptions options)
        {
            Validate(options);
            var verts = Geometry.ValidatePolygon(polygon);
            LayoutPlan single = null;
            // A failed single-format search is tolerated only when mixing is enabled with more
            // than one format, leaving single null for MixedAreaPlanner; otherwise the exception
            // reaches the caller.
            try { single = Search(new List<List<Point2>> { verts }, verts, options); }
            catch (InvalidOperationException) when (options.AllowMixedFormats && options.Formats.Count > 1) { }
            if (options.AllowMixedFormats && options.Formats.Count > 1)
                return MixedAreaPlanner.Plan(verts, options, single);
            // Search's own warning is replaced with messages explaining why only one format was
            // used.
            single.Warnings.Clear();
            single.Warnings.Add(options.Formats.Count == 1
                ? "Выбран один разрешённый формат. Для смешанного комплекта отметьте несколько форматов на вкладке «Лист» и включите смешивание."
                : "Смешивание форматов выключено. Выбран наиболее экономичный единый формат среди отмеченных.");
            single.Warnings.Add("Найден лучший вариант из проверенных углов и смещений сетки; глобальный минимум не гарантируется.");
            return single;
        }
        public static LayoutPlan PlanLinear(IReadOnlyList<Point2> path, LayoutOptions options)
        {
            Validate(options);
            if (path == null || path.Count < 2 || path.Any(p => !Geometry.Finite(p.X) || !Geometry.Finite(p.Y))) throw new ArgumentException("Нужна трасса минимум из двух точек.");
            if (!Geometry.Finite(options.CorridorWidth) || options.CorridorWidth <= 0) throw new ArgumentException("Ширина коридора должна быть положительной.");
            // With rotation allowed, the corridor is planned entirely by LinearPlanner. The grid
            // search below therefore runs only at angle 0, since Search adds further angles only
            // when AllowRotation is set.
            if (options.AllowRotation)
                return LinearPlanner.Plan(path, options, null);
            var regions = new List<List<Point2>>();
            double half = options.CorridorWidth / 2;
            // Axis-aligned squares of side CorridorWidth at each vertex cover the corners between
            // segments.
            foreach (var p in path) regions.Add(Geometry.Rectangle(p, 2 * half, 2 * half, 0));
            // Each segment rectangle is centred on the segment midpoint, as long as the segment,
            // CorridorWidth wide and aligned with the segment; zero-length segments add nothing.
            for (int i = 1; i < path.Count; i++) { var seg = path[i] - path[i - 1]; if (seg.Length < 1e-8) continue; regions.Add(Geometry.Rectangle((path[i] + path[i - 1]) * 0.5, seg.Length, 2 * half, Math.Atan2(seg.Y, seg.X))); }
            LayoutPlan plan;
            try { plan = Search(regions, path, options); }
            catch (InvalidOperationException) when (options.AllowMixedFormats && options.Formats.Count > 1)
            {
                // Falls back to LinearPlanner with no single-format plan, only when mixing several
                // formats is allowed.
                return LinearPlanner.Plan(path, options, null);
            }
            // Number the sheets in the order of their chainage along the path,
            // so the first sheet follows the path direction chosen by the caller.
            plan.Sheets = plan.Sheets.OrderBy(s => Chainage(path, s.Center)).ToList();
            // Rebuilding renumbers the reordered sheets and recomputes matchlines. Because
            // BuildPlan returns a fresh plan, it also drops Search's warning.
            plan = BuildPlan(plan.Sheets, options.RestrictNorthRotation);
            if (options.AllowMixedFormats && options.Formats.Count > 1)
                return LinearPlanner.Plan(path, options, plan);
            plan.Warnings.Add("Трасса покрывается коридором с консервативным запасом на поворотах. Найден лучший вариант из проверенных сеток, глобальный минимум не гарантируется.");
            return plan;
        }
        /// <summary>
        /// Finds the nearest segment by clamped projection (t in [0,1]; the earlier segment wins
        /// ties) and returns the length before it plus t times its length. For path
        /// (0,0),(10,0),(10,10) and point (12,5), the first segment gives distance about 5.4 and
        /// the second gives 2 at t = 0.5, so the result is 10 + 5 = 15. A path of only zero-length
        /// segments returns 0.
        /// </summary>
        private static double Chainage(IReadOnlyList<Point2> path, Point2 p)
        {
            double acc = 0, best = double.MaxValue, result = 0;
            for (int i = 1; i < path.Count; i++)
            {
                var seg = path[i] - path[i - 1]; double len = seg.Length; if (len < 1e-8) continue;
                double t = Math.Max(0, Math.Min(1, Geometry.Dot(p - path[i - 1], seg) / (len * len)));
                double d = (p - (path[i - 1] + seg * t)).Length;
                if (d < best) { best = d; result = acc + t * len; }
                acc += len;
            }
            return result;
        }
        /// <summary>
        /// Cells are tested against worldRegions, while vertices only supply candidate directions.
        /// Throws InvalidOperationException when every candidate grid is empty, too complex or over
        /// MaxSheets.
        /// </summary>
        private static LayoutPlan Search(List<List<Point2>> worldRegions, IReadOnlyList<Point2> vertices, LayoutOptions o)
        {
            // All regions are rotated about this point, and sheet centres are rotated back about
            // it.
            var origin = worldRegions[0][0];
            var angles = new List<double> { 0 };
            if (o.AllowRotation)
            {
                // Test the diagonal directions and the dominant edge directions of
                // the whole area; restricted mode normalises each direction first.
                angles.Add(Math.PI / 4);
                angles.Add(-Math.PI / 4);
                // Long legs usually determine the optimal orientation for a coverage
                // area. Short spikes often introduce sub-degree grid families that
                // are geometrically irrelevant but expensive to evaluate.
                var directions = new List<Tuple<double, double>>();
                for (int i = 1; i < vertices.Count; i++)
                {
                    var edge = vertices[i] - vertices[i - 1]; if (edge.Length <= 1e-8) continue;
                    directions.Add(Tuple.Create(edge.Length, Math.Atan2(edge.Y, edge.X)));
                }
                // Only the twelve longest edges contribute. Directions the orientation rule
                // rejects, or within 1e-5 rad of one already listed, are skipped.
                foreach (var d in directions.OrderByDescending(x => x.Item1).Take(12))
                {
                    double a;
                    if (SheetOrientation.TryNormalizeDirection(d.Item2, o.RestrictNorthRotation, out a) && !angles.Any(x => Math.Abs(x - a) < 1e-5)) angles.Add(a);
                }
            }
            List<Sheet> best = null; double bestArea = double.MaxValue;
            foreach (var f in o.Formats)
            {
                foreach (var angle in angles)
                {
                    // Sheet size and grid step in model units. Neighbouring cells share OverlapMm
                    // of paper, which ValidateFormat keeps smaller than either side.
                    double width = (f.WidthMm - 25) * o.ModelPerPaperMm, height = LayoutEngine.MapHeightMm(f, o) * o.ModelPerPaperMm;
                    double dx = width - o.OverlapMm * o.ModelPerPaperMm, dy = height - o.OverlapMm * o.ModelPerPaperMm;
                    // Rotating by the negative angle puts the regions in the grid's frame, where
                    // cells are axis-aligned.
                    var local = worldRegions.Select(r => r.Select(p => Geometry.Rotate(p - origin, -angle)).ToList()).ToList();
                    var ps = local.SelectMany(r => r).ToList(); double minX = ps.Min(p => p.X), minY = ps.Min(p => p.Y), maxX = ps.Max(p => p.X), maxY = ps.Max(p => p.Y);
                    // Sixteen grid origins shifted by quarter steps; the bounding box minimum
                    // always falls in the first column and row.
                    foreach (var ox in new[] { 0, .25, .5, .75 })
                    foreach (var oy in new[] { 0, .25, .5, .75 })
                    {
                        double x0 = minX - ox * dx, y0 = minY - oy * dy;
                        // Gives enough cells to reach the bounding box maximum. With a span of 250
                        // from x0, width 100 and step 90, ceil(150 / 90) + 1 = 3 columns cover
                        // 0–100, 90–190 and 180–280.
                        double nxd = Math.Max(1, Math.Ceiling((maxX - x0 - width) / dx) + 1), nyd = Math.Max(1, Math.Ceiling((maxY - y0 - height) / dy) + 1);
                        // Huge counts, from a step that is tiny relative to the area, skip this
                        // offset rather than overflow the int cast.
                        if (!Geometry.Finite(nxd) || !Geometry.Finite(nyd) || nxd > 1000000 || nyd > 1000000) continue;
                        int nx = (int)nxd, ny = (int)nyd;
                        // Cells are deduplicated by their grid indices across
                        // overlapping search regions.
                        var cells = new HashSet<long>();
                        bool tooComplex = false;
                        foreach (var r in local)
                        {
                            // Index range of cells whose x extent [x0 + i·dx, x0 + i·dx + width]
                            // meets the region's bounding box, clamped to the grid; the row range
                            // is found the same way.
                            int i0 = Math.Max(0, (int)Math.Floor((r.Min(p => p.X) - x0 - width) / dx) + 1), i1 = Math.Min(nx - 1, (int)Math.Floor((r.Max(p => p.X) - x0) / dx));
                            int j0 = Math.Max(0, (int)Math.Floor((r.Min(p => p.Y) - y0 - height) / dy) + 1), j1 = Math.Min(ny - 1, (int)Math.Floor((r.Max(p => p.Y) - y0) / dy));
                            // More than two million candidate cells for one region marks this
                            // offset as too complex.
                            if (((long)(i1 - i0 + 1)) * (j1 - j0 + 1) > 2000000) { tooComplex = true; break; }
                            for (int j = j0; j <= j1 && !tooComplex; j++) for (int i = i0; i <= i1; i++)
                            {
                                // Row index goes in the high 32 bits and column in the low 32;
                                // both are non-negative after clamping.
                                long key = ((long)j << 32) | (uint)i;
                                if (cells.Contains(key)) continue;
                                // A cell counts only if its rectangle actually intersects the
                                // region, not just the region's bounding box.
                                var center = new Point2(x0 + i * dx + width / 2, y0 + j * dy + height / 2); if (Geometry.Intersects(r, Geometry.Rectangle(center, width, height, 0))) cells.Add(key);
                                // Exceeding MaxSheets abandons this offset entirely.
                                if (cells.Count > o.MaxSheets) { tooComplex = true; break; }
                            }
                            if (tooComplex) break;
                        }
                        if (tooComplex || cells.Count == 0) continue;
                        // Cost is paper area in mm², so fewer, larger sheets can win or lose
                        // against more, smaller ones.
                        double area = cells.Count * f.WidthMm * f.HeightMm;
                        if (area > bestArea + 1e-8) continue;
                        // On an exact area tie, the earlier candidate stays unless the new one
                        // needs fewer sheets, which can only happen between formats of different
                        // size.
                        if (Math.Abs(area - bestArea) < 1e-8 && best != null && cells.Count >= best.Count) continue;
                        // Sheets are ordered by row from the highest local y downward, then by
                        // column from the left. Each cell centre is rotated back into world
                        // coordinates.
                        var result = cells.OrderByDescending(k => (int)(k >> 32)).ThenBy(k => (int)(k & 0xffffffff)).Select(k => { int i = (int)(k & 0xffffffff), j = (int)(k >> 32); return CreateManualSheet(origin + Geometry.Rotate(new Point2(x0 + i * dx + width / 2, y0 + j * dy + height / 2), angle), angle, f, o); }).ToList();
                        bestArea = area; best = result;
                    }
                }
            }
            // PlanArea and PlanLinear catch this only when mixing several formats is enabled.
            if (best == null) throw new InvalidOperationException("Раскладка превышает предел листов/сложности. Увеличьте масштаб или формат, либо разделите область.");
            var plan = LayoutEngine.BuildPlan(best, o.RestrictNorthRotation);
            plan.Warnings.Add("Минимальная площадь бумаги среди проверенных форматов, углов и смещений сетки; глобальный минимум не гарантируется. В одном варианте используется один формат.");
            return plan;
        }
        /// <summary>
        /// Defaults to restricted north rotation.
        /// </summary>
        public static LayoutPlan BuildPlan(IEnumerable<Sheet> sheets) { return BuildPlan(sheets, true); }
        public static LayoutPlan BuildPlan(IEnumerable<Sheet> sheets, bool restrictNorthRotation)
        {
            if (sheets == null) throw new ArgumentNullException(nameof(sheets));
            // The list is new, but the sheets are not: angles and numbers below are written into
            // the caller's instances.
            var plan = new LayoutPlan { Sheets = sheets.ToList() };
            if (plan.Sheets.Any(s => s == null)) throw new ArgumentException("Список листов содержит пустую рамку.", nameof(sheets));
            var normalized = plan.Sheets.Select(s => SheetOrientation.Normalize(s.AngleRadians, restrictNorthRotation)).ToList();
            for (int i = 0; i < plan.Sheets.Count; i++) plan.Sheets[i].AngleRadians = normalized[i];
            // Numbers follow list order, so callers must sort first, as PlanLinear does.
            for (int i = 0; i < plan.Sheets.Count; i++) plan.Sheets[i].Number = i + 1;
            // Each pair is checked once, so the work grows with the square of the sheet count.
            for (int i = 0; i < plan.Sheets.Count; i++) for (int j = i + 1; j < plan.Sheets.Count; j++)
                {
                    var a = plan.Sheets[i]; var b = plan.Sheets[j];
                    // Exact duplicate frames get no matchline.
                    var d = b.Center - a.Center; if (d.Length < 1e-8 && Math.Abs(a.ModelWidth - b.ModelWidth) < 1e-8 && Math.Abs(a.ModelHeight - b.ModelHeight) < 1e-8 && Math.Abs(a.AngleRadians - b.AngleRadians) < 1e-8) continue;
                    // Centres further apart than the two half-diagonals combined mean the frames
                    // cannot overlap.
                    if (d.Length > 0.5 * (Math.Sqrt(a.ModelWidth * a.ModelWidth + a.ModelHeight * a.ModelHeight) + Math.Sqrt(b.ModelWidth * b.ModelWidth + b.ModelHeight * b.ModelHeight))) continue;
                    // The first candidate is the perpendicular bisector of the centre line,
                    // extended far enough to cross both frames before clipping. Coincident centres
                    // use a vertical line.
                    var mid = a.Center + d * 0.5; var direction = d.Length > 1e-8 ? new Point2(-d.Y, d.X) * (1 / d.Length) : new Point2(0, 1);
                    double ext = 2 * Math.Max(a.ModelWidth + a.ModelHeight, b.ModelWidth + b.ModelHeight);
                    var p0 = mid - direction * ext; var p1 = mid + direction * ext;
                    // Clipping to a and then to b leaves the part inside both frames. If the
                    // bisector misses either frame, the overlap polygon is used instead.
                    if (!Geometry.ClipSegment(a.Corners, ref p0, ref p1) || !Geometry.ClipSegment(b.Corners, ref p0, ref p1))
                    {
                        // The overlap is computed relative to a's centre; fewer than two points
                        // means there is no usable overlap.
                        var overlap = Geometry.ClipPolygon(a.Corners.Select(p => p - a.Center).ToList(), b.Corners.Select(p => p - a.Center).ToList()); if (overlap.Count < 2) continue;
                        // Shoelace centroid of the overlap; falls back to the bounding
                        // box centre for degenerate overlaps.
                        double q = 0, ox = 0, oy = 0; for (int k = 0; k < overlap.Count; k++) { var u = overlap[k]; var v = overlap[(k + 1) % overlap.Count]; var cr = Geometry.Cross(u, v); q += cr; ox += (u.X + v.X) * cr; oy += (u.Y + v.Y) * cr; }
                        // The shoelace sum q is twice the signed area, so each centroid coordinate
                        // is the sum of (u + v)·cross divided by 3q.
                        var cen = a.Center + (Math.Abs(q) > 1e-8 ? new Point2(ox / (3 * q), oy / (3 * q)) : new Point2((overlap.Min(p => p.X) + overlap.Max(p => p.X)) / 2, (overlap.Min(p => p.Y) + overlap.Max(p => p.Y)) / 2));
                        p0 = cen - direction * ext; p1 = cen + direction * ext;
                        // If a line through the centroid still misses, the longest chord between
                        // overlap vertices is used. A pair with no chord longer than 1e-8 gets no
                        // matchline.
                        if (!Geometry.ClipSegment(a.Corners, ref p0, ref p1) || !Geometry.ClipSegment(b.Corners, ref p0, ref p1)) { double best = 0; foreach (var u in overlap) foreach (var v in overlap) if ((v - u).Length > best) { best = (v - u).Length; p0 = a.Center + u; p1 = a.Center + v; } if (best < 1e-8) continue; }
                    }
                    // Identical grid sheets that touch only diagonally get no matchline
                    // when both orthogonal neighbours are present in the plan.
                    var localDelta = Geometry.Rotate(d, -a.AngleRadians);
                    bool sameGrid = Math.Abs(a.ModelWidth - b.ModelWidth) < 1e-7 &&
                        Math.Abs(a.ModelHeight - b.ModelHeight) < 1e-7 &&
                        Math.Abs(a.AngleRadians - b.AngleRadians) < 1e-7;
                    // Same size and angle, with offsets over half a frame on both local axes,
                    // means b is a diagonal neighbour of a.
                    if (sameGrid && Math.Abs(localDelta.X) > a.ModelWidth * 0.5 &&
                        Math.Abs(localDelta.Y) > a.ModelHeight * 0.5)
                    {
                        // These are the two orthogonal neighbour positions lying between a and b.
                        var alternateChoices = new[] { a.Center + Geometry.Rotate(new Point2(localDelta.X, 0), a.AngleRadians), a.Center + Geometry.Rotate(new Point2(0, localDelta.Y), a.AngleRadians) };
                        double tolerance = Math.Max(a.ModelWidth, a.ModelHeight) * 1e-7;
                        // Both positions must be held by another sheet of the same size and angle,
                        // within a size-relative tolerance, before the diagonal matchline is
                        // dropped.
                        bool alternateAlreadyCovered = alternateChoices.All(center => plan.Sheets.Any(s =>
                            !ReferenceEquals(s, a) && !ReferenceEquals(s, b) &&
                            (s.Center - center).Length < tolerance &&
                            Math.Abs(s.AngleRadians - a.AngleRadians) < 1e-7 &&
                            Math.Abs(s.ModelWidth - a.ModelWidth) < tolerance &&
                            Math.Abs(s.ModelHeight - a.ModelHeight) < tolerance));
                        if (alternateAlreadyCovered) continue;
                    }
                    // Matchlines refer to sheets by the numbers assigned above.
                    plan.MatchLines.Add(new MatchLine { SheetA = a.Number, SheetB = b.Number, Start = p0, End = p1 });
                }
            return plan;
        }
    }
}
