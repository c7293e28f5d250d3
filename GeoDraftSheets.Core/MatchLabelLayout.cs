/*
 * Places a rotated text label beside one of a set of boundary segments on a paper sheet. The text
 * sits on the side facing away from the visible regions and overlaps neither those regions nor any
 * obstacle. TryPlace first scans stations along each segment at a few fixed offsets. If that finds
 * nothing or hits its step cap, it falls back to ExactPlacement, which removes each polygon's
 * forbidden zone for the text centre from the paper's feasible area and tries points on the
 * remaining convex cells. With leaders allowed, the text may leave its segment, and FindLeader
 * routes a polyline from a visible-boundary point to it. Budget counts vertex work per search and
 * throws SearchLimit, which each search catches to return what it has found so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core
{
    public static class MatchLabelLayout
    {
        /// <summary>
        /// PaperMargin is the border kept clear on every paper edge. Gap is the minimum distance
        /// from the boundary line to the text's near edge. Probe is the tiny step to each side of a
        /// boundary point used to test which side is visible; it also keeps stations off segment
        /// ends. AreaTolerance lets corners graze the margin and ignores overlaps of negligible
        /// area.
        /// </summary>
        private const double PaperMargin = .5, Gap = 1, Probe = .0001, AreaTolerance = 1e-8;
        /// <summary>
        /// Segments no longer than this are dropped by OrderSegments. Because this is twice Probe,
        /// the last evenly spaced station in Stations falls exactly Probe short of the segment end.
        /// </summary>
        public const double MinimumSegmentLengthMm = .0002;
        /// <summary>
        /// Returns the first station placement that passes, else the result of the exact searches,
        /// which may be null. Every polygon needs at least three finite vertices and both paper
        /// sides must exceed 1. The fast pass never attaches a leader.
        /// </summary>
        public static MatchLabelPlacement TryPlace(IReadOnlyList<MatchLabelSegment> segments, IReadOnlyList<List<Point2>> visibleRegions, IReadOnlyList<List<Point2>> obstacles, double paperWidth, double paperHeight, double textWidth, double textHeight)
        {
            if (segments == null || visibleRegions == null || obstacles == null) throw new ArgumentNullException("Нужны границы, видимые области и препятствия.");
            if (!Geometry.Finite(paperWidth) || !Geometry.Finite(paperHeight) || !Geometry.Finite(textWidth) || !Geometry.Finite(textHeight) || paperWidth <= 1 || paperHeight <= 1 || textWidth <= 0 || textHeight <= 0)
                throw new ArgumentException("Некорректные размеры бумаги или подписи.");
            if (visibleRegions.Any(p => p == null || p.Count < 3 || p.Any(v => !Finite(v)))) throw new ArgumentException("Нужны конечные выпуклые полигоны видимости и препятствий.");
            if (obstacles.Any(p => p == null || p.Count < 3 || p.Any(v => !Finite(v)))) throw new ArgumentException("Нужны конечные выпуклые полигоны видимости и препятствий.");
            if (segments.Any(s => s == null || !Finite(s.Start) || !Finite(s.End))) throw new ArgumentException("Некорректный отрезок совмещения.");
            // Ordering is deterministic: longest segments first, with ties broken by coordinates,
            // so the same input yields the same label.
            var ordered = OrderSegments(segments);
            var budget = new Budget();
            // Counts stations tried across all segments; past 4096 the fast scan gives up and the
            // exact search takes over.
            int visited = 0;
            try
            {
                foreach (var seg in ordered)
                {
                    // dir is the unit tangent from the canonical start A, and normal is dir turned
                    // a quarter turn counterclockwise. Because A is the left end, or the lower end
                    // when X ties, angle lies in (-π/2, π/2].
                    var dir = (seg.B - seg.A) * (1 / seg.Length); var normal = new Point2(-dir.Y, dir.X); double angle = Math.Atan2(dir.Y, dir.X);
                    var stations = Stations(seg.Length, textWidth);
                    // Offsets form the outer loop, so every station at the closest offset is tried
                    // before moving farther out.
                    foreach (double offset in new[] { 0.0, 1, 2, 3, 5 }) foreach (double along in stations)
                    {
                        if (++visited > 4096) throw new SearchLimit();
                        var anchor = seg.A + dir * along;
                        // A station qualifies only where the segment separates visible from hidden
                        // space. The points Probe to each side must differ in visibility; if both
                        // are visible or both hidden, the station is skipped.
                        bool plusVisible = InsideAny(anchor + normal * Probe, visibleRegions, budget), minusVisible = InsideAny(anchor - normal * Probe, visibleRegions, budget);
                        if (plusVisible == minusVisible) continue;
                        // outward points to the hidden side, where the label goes.
                        var outward = normal * (plusVisible ? -1 : 1);
                        // The near edge of the text sits Gap + offset from the boundary. For example,
                        // textHeight 4 and offset 2 give a centre 5 away and an edge 3 away.
                        var center = anchor + outward * (textHeight / 2 + Gap + offset);
                        var rectangle = Geometry.Rectangle(center, textWidth, textHeight, angle);
                        // Every corner must stay within the paper margin, give or take
                        // AreaTolerance.
                        if (rectangle.Any(p => p.X < PaperMargin - AreaTolerance || p.X > paperWidth - PaperMargin + AreaTolerance || p.Y < PaperMargin - AreaTolerance || p.Y > paperHeight - PaperMargin + AreaTolerance)) continue;
                        // Touching a region or obstacle with negligible area is allowed; real
                        // overlap rejects the station.
                        if (IntersectsAny(rectangle, visibleRegions, budget)) continue;
                        if (IntersectsAny(rectangle, obstacles, budget)) continue;
                        return new MatchLabelPlacement { Center = center, AngleRadians = angle, Corners = rectangle, SourceSegment = seg.Source };
                    }
                }
            }
            catch (SearchLimit) { }
            // The exact search runs first with the text kept beside its segment, then again
            // allowing a detached label joined by a leader.
            return ExactPlacement(ordered, visibleRegions, obstacles, paperWidth, paperHeight, textWidth, textHeight, false) ?? ExactPlacement(ordered, visibleRegions, obstacles, paperWidth, paperHeight, textWidth, textHeight, true);
        }
        /// <summary>
        /// Places a square marker of markerDiameter with a leader, then a caption near some segment
        /// that avoids the marker and its leader. If the caption fails, marker is reset to null and
        /// null is returned, so callers get either both results or neither.
        /// </summary>
        public static MatchLabelPlacement TryPlaceNumberedCaption(IReadOnlyList<MatchLabelSegment> segments, IReadOnlyList<List<Point2>> visibleRegions, IReadOnlyList<List<Point2>> obstacles, double paperWidth, double paperHeight, double textWidth, double textHeight, double markerDiameter, out MatchLabelPlacement marker)
        {
            var ordered = OrderSegments(segments); marker = ExactPlacement(ordered, visibleRegions, obstacles, paperWidth, paperHeight, markerDiameter, markerDiameter, true);
            if (marker == null) return null;
            // The marker rectangle and the padded rectangles around each leader part become extra
            // obstacles, so the caption cannot cover them.
            var completeObstacles = obstacles.Concat(new[] { marker.Corners }).Concat(marker.LeaderObstacles).ToList();
            // allowLeader frees the caption centre from its segment, while numberedCaption ranks
            // candidates by distance instead of routing a leader of its own.
            var placement = ExactPlacement(ordered, visibleRegions, completeObstacles, paperWidth, paperHeight, textWidth, textHeight, true, true);
            if (placement == null) marker = null; return placement;
        }
        private static List<CandidateSegment> OrderSegments(IReadOnlyList<MatchLabelSegment> segments)
        {
            // Each segment is oriented so that A has the smaller X, or the smaller Y when X ties,
            // which makes tangent and angle independent of input direction. Non-finite or
            // too-short lengths are dropped, and at most the 64 longest are kept, which bounds
            // every later search.
            return segments.Select(s => { bool canonical = s.Start.X < s.End.X || (s.Start.X == s.End.X && s.Start.Y <= s.End.Y); return new CandidateSegment { Source = s, A = canonical ? s.Start : s.End, B = canonical ? s.End : s.Start, Length = (s.End - s.Start).Length }; })
                .Where(s => Geometry.Finite(s.Length) && s.Length > MinimumSegmentLengthMm).OrderByDescending(s => s.Length).ThenBy(s => s.A.X).ThenBy(s => s.A.Y).ThenBy(s => s.B.X).ThenBy(s => s.B.Y).Take(64).ToList();
        }
        /// <summary>
        /// Works in each segment's local frame, where x runs along the tangent from A and y points
        /// outward, so the text box is axis-aligned. Without a leader, the first valid candidate is
        /// returned. With a leader, the candidate with the shortest leader over all segments wins.
        /// For numbered captions, the candidate nearest the segment midpoint wins, preferring the
        /// inner area.
        /// </summary>
        private static MatchLabelPlacement ExactPlacement(List<CandidateSegment> segments, IReadOnlyList<List<Point2>> regions, IReadOnlyList<List<Point2>> obstacles, double width, double height, double textWidth, double textHeight, bool allowLeader, bool numberedCaption = false)
        {
            // bestLeader holds the best leader length, or for captions the best distance to the
            // segment midpoint.
            var budget = new Budget(); MatchLabelPlacement best = null; double bestLeader = double.PositiveInfinity; bool bestPreferred = false;
            try {
            foreach (var seg in segments)
            {
                var tangent = (seg.B - seg.A) * (1 / seg.Length); var normal = new Point2(-tangent.Y, tangent.X);
                var midpoint = (seg.A + seg.B) * .5;
                // Visibility is judged once, at the segment midpoint.
                bool plusVisible = InsideAny(midpoint + normal * Probe, regions, budget), minusVisible = InsideAny(midpoint - normal * Probe, regions, budget);
                if (plusVisible == minusVisible) continue;
                var outward = normal * (plusVisible ? -1 : 1);
                double angle = Math.Atan2(tangent.Y, tangent.X);
                // dx and dy are half the world-axis extents of the rotated text box. A horizontal
                // tangent gives dx = textWidth/2 and dy = textHeight/2; a 45° tangent gives both
                // (textWidth+textHeight)/(2√2).
                double dx = (Math.Abs(tangent.X) * textWidth + Math.Abs(outward.X) * textHeight) / 2;
                double dy = (Math.Abs(tangent.Y) * textWidth + Math.Abs(outward.Y) * textHeight) / 2;
                double minX = PaperMargin + dx, maxX = width - PaperMargin - dx, minY = PaperMargin + dy, maxY = height - PaperMargin - dy;
                // These bounds keep the whole box inside the margins; if the text cannot fit at
                // this angle, the segment is skipped.
                if (maxX <= minX || maxY <= minY) continue;
                var feasible = new List<Point2> { Local(new Point2(minX, minY)), Local(new Point2(maxX, minY)), Local(new Point2(maxX, maxY)), Local(new Point2(minX, maxY)) };
                // When outward is the clockwise normal, the mapping mirrors, so the polygon is
                // reversed to keep it counterclockwise in the local frame.
                if (Geometry.SignedArea(feasible) < 0) feasible.Reverse();
                // Local and World are inverse maps and preserve lengths, since tangent and outward
                // are orthonormal.
                Point2 Local(Point2 p) { var value = p - seg.A; return new Point2(Geometry.Dot(value, tangent), Geometry.Dot(value, outward)); }
                Point2 World(Point2 p) { return seg.A + tangent * p.X + outward * p.Y; }
                if (!allowLeader) {
                    // The centre's projection must fall within the segment, Probe from either end,
                    // so the text stays beside its own boundary.
                    feasible = HalfPlane(feasible, p => p.X - Probe, budget);
                    feasible = HalfPlane(feasible, p => seg.Length - Probe - p.X, budget);
                }
                // The near edge must also clear the boundary's line by at least Gap.
                if (!allowLeader) feasible = HalfPlane(feasible, p => p.Y - textHeight / 2 - Gap, budget);
                if (feasible.Count < 3) continue;
                var freeCells = new List<List<Point2>> { feasible };
                // Visible regions count as obstacles here, because the text must not cover them.
                foreach (var obstacle in regions.Concat(obstacles))
                {
                    var locals = new List<Point2>();
                    foreach (var raw in obstacle)
                    {
                        var center = Local(raw);
                        foreach (double x in new[] { -textWidth / 2, textWidth / 2 })
                            foreach (double y in new[] { -textHeight / 2, textHeight / 2 })
                                locals.Add(new Point2(center.X + x, center.Y + y));
                    }
                    // Adding the four corner offsets to every vertex and taking the hull gives the
                    // polygon's Minkowski sum with the text box. For a convex polygon, that is
                    // every centre at which the box would meet it; otherwise it covers those
                    // centres.
                    var forbidden = Hull(locals, budget);
                    var refined = new List<List<Point2>>();
                    foreach (var cell in freeCells)
                    {
                        budget.Visit(cell.Count + forbidden.Count);
                        // Conservative bounding cull: cells outside this forbidden hull cannot be cut by it.
                        if (cell.Max(p => p.X) < forbidden.Min(p => p.X) || cell.Min(p => p.X) > forbidden.Max(p => p.X) || cell.Max(p => p.Y) < forbidden.Min(p => p.Y) || cell.Min(p => p.Y) > forbidden.Max(p => p.Y)) { refined.Add(cell); continue; }
                        var remainder = cell;
                        // For each hull edge, the part of the remainder outside that edge becomes
                        // a new convex cell, and the rest carries on to the next edge. Whatever
                        // survives every edge lies inside the hull and is dropped. Cells of
                        // negligible area are discarded.
                        for (int fi = 0; fi < forbidden.Count && remainder.Count >= 3; fi++)
                        {
                            var q = forbidden[fi]; var edge = forbidden[(fi + 1) % forbidden.Count] - q;
                            // Complementary half-planes collectively cover the textbox validity domain,
                            // so the handed-off remainders below are complete and stay inside this cell.
                            var exterior = HalfPlane(remainder, p => -Geometry.Cross(edge, p - q), budget);
                            if (exterior.Count >= 3 && Math.Abs(Geometry.SignedArea(exterior)) > 1E-12) refined.Add(exterior);
                            remainder = HalfPlane(remainder, p => Geometry.Cross(edge, p - q), budget);
                        }
                        // More than 512 cells aborts the whole search, keeping the best placement
                        // found on earlier segments.
                        if (refined.Count > 512) throw new SearchLimit();
                    }
                    freeCells = refined;
                    // No free space remains for this segment, so the remaining polygons are not
                    // processed.
                    if (freeCells.Count == 0) break;
                }
                var candidates = new List<Point2>();
                foreach (var cell in freeCells)
                {
                    var center = new Point2(cell.Average(p => p.X), cell.Average(p => p.Y));
                    // The ideal local centre sits over the segment midpoint, with the near edge
                    // exactly Gap from the boundary.
                    var attachment = new Point2(seg.Length / 2, textHeight / 2 + Gap);
                    for (int i = 0; i < cell.Count; i++)
                    {
                        var p = cell[i]; var edge = cell[(i + 1) % cell.Count] - p; double lengthSquared = Geometry.Dot(edge, edge);
                        var projected = p + edge * (lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, Geometry.Dot(attachment - p, edge) / lengthSquared)));
                        // On each cell edge, the point closest to the ideal centre is a candidate.
                        // So is a copy nudged a millionth of the way toward the cell's vertex
                        // average, which lies inside the cell when the edge point sits on a
                        // forbidden boundary.
                        candidates.Add(projected + (center - projected) * 1e-6); candidates.Add(projected);
                    }
                }
                // Captions are tried nearest the ideal centre first. Other labels are tried
                // nearest the boundary first (smallest outward y), then closest to the midpoint
                // along it.
                foreach (var localCandidate in numberedCaption ? candidates.OrderBy(p => (p - new Point2(seg.Length / 2, textHeight / 2 + Gap)).Length) : candidates.OrderBy(p => p.Y).ThenBy(p => Math.Abs(p.X - seg.Length / 2)))
                {
                    var center = World(localCandidate);
                    var rect = Geometry.Rectangle(center, textWidth, textHeight, angle);
                    if (rect.Any(p => p.X < PaperMargin - AreaTolerance || p.X > width - PaperMargin + AreaTolerance || p.Y < PaperMargin - AreaTolerance || p.Y > height - PaperMargin + AreaTolerance)) continue;
                    // Cells derive from hulls and may include boundary points, so each candidate
                    // is checked again against the real polygons.
                    if (IntersectsAny(rect, regions, budget) || IntersectsAny(rect, obstacles, budget)) continue;
                    var placement = new MatchLabelPlacement { Center = center, AngleRadians = angle, Corners = rect, SourceSegment = seg.Source };
                    // Without a leader, candidates come best-first, so the first valid one is
                    // final.
                    if (!allowLeader) return placement;
                    if (numberedCaption)
                    {
                        // preferLocal requires the box to clear 20 on the left and 5 on the other
                        // paper edges. Such a box beats any other; within the same class, the box
                        // nearest the segment midpoint wins.
                        double distance = (center - midpoint).Length; bool preferLocal = rect.All(p => p.X >= 20 && p.X <= width - 5 && p.Y >= 5 && p.Y <= height - 5);
                        if ((preferLocal && !bestPreferred) || (preferLocal == bestPreferred && distance < bestLeader)) { best = placement; bestLeader = distance; bestPreferred = preferLocal; }
                        continue;
                    }
                    // The leader may start on any ordered segment, not only the one the text was
                    // placed by.
                    var leader = FindLeader(seg, segments, tangent, outward, localCandidate, textWidth, textHeight, width, height, regions, obstacles, budget);
                    if (leader == null) continue;
                    var leaderMetric = Enumerable.Range(1, leader.Points.Count - 1).Sum(i => (leader.Points[i] - leader.Points[i - 1]).Length);
                    // A route must be shorter than the best by more than AreaTolerance, so near
                    // ties keep the earlier placement.
                    if (leaderMetric >= bestLeader - AreaTolerance) continue;
                    placement.LeaderPoints = leader.Points; placement.LeaderSourceSegment = leader.Source;
                    // Each leader part is wrapped in a rectangle 0.4 wide and 0.4 longer than the
                    // part, which leaves 0.2 of padding all round for TryPlaceNumberedCaption to
                    // avoid.
                    for (int i = 1; i < leader.Points.Count; i++) { var part = leader.Points[i] - leader.Points[i - 1]; placement.LeaderObstacles.Add(Geometry.Rectangle((leader.Points[i] + leader.Points[i - 1]) * .5, part.Length + .4, .4, Math.Atan2(part.Y, part.X))); }
                    best = placement; bestLeader = leaderMetric;
                }
            }
            } catch (SearchLimit) { }
            return best;
        }
        /// <summary>Searches every attachment segment for the shortest leader route to the text rectangle, whose centre is given in the frame of the placing segment.</summary>
        private static LeaderRoute FindLeader(CandidateSegment segment, List<CandidateSegment> attachments, Point2 tangent, Point2 outward, Point2 center, double textWidth, double textHeight, double paperWidth, double paperHeight, IReadOnlyList<List<Point2>> regions, IReadOnlyList<List<Point2>> obstacles, Budget budget)
        {
            // Leader parts must stay lineClearance away from obstacles, but may run along
            // visible-region edges.
            LeaderRoute best = null; double bestLength = double.PositiveInfinity; const double lineClearance = .2;
            foreach (var attachment in attachments) {
                // Keeps stations at least Probe inside the attachment segment.
                double Clamp(double value) { return Math.Max(Probe, Math.Min(attachment.Length - Probe, value)); }
                var attachmentTangent = (attachment.B - attachment.A) * (1/attachment.Length); var attachmentNormal = new Point2(-attachmentTangent.Y, attachmentTangent.X);
                Point2 ToLocal(Point2 p) { var value = p - segment.A; return new Point2(Geometry.Dot(value, tangent), Geometry.Dot(value, outward)); }
                Point2 ToWorld(Point2 p) { return segment.A + tangent * p.X + outward * p.Y; }
                // focus is the text centre's position along the attachment, measured from its A.
                double focus = Geometry.Dot(ToWorld(center) - attachment.A, attachmentTangent);
                // The stations are the clamped focus, the midpoint, the two ends of the text's
                // span projected on the attachment, and both ends; Distinct drops exact repeats.
                foreach (var station in new[] { Clamp(focus), attachment.Length/2, Clamp(focus - textWidth/2), Clamp(focus + textWidth/2), Probe, attachment.Length - Probe }.Distinct()) {
                    var hit = attachment.A + attachmentTangent * station;
                    var localHit = ToLocal(hit);
                    bool plusVisible = InsideAny(hit + attachmentNormal * Probe, regions, budget), minusVisible = InsideAny(hit - attachmentNormal * Probe, regions, budget);
                    // Like the placement scans, a leader starts only where the attachment
                    // separates visible from hidden space.
                    if (plusVisible == minusVisible) continue;
                    // local is 0.3 off the boundary on the hidden side, for routes that step away
                    // before bending.
                    var local = ToLocal(hit + attachmentNormal * (plusVisible ? -.3 : .3));
                    // Clamping in the local frame gives the closest point on the axis-aligned text
                    // box. For example, box centre (10,5) with width 8 and height 4, and hit
                    // (3,0), gives attach (6,3).
                    var attach = new Point2(Math.Max(center.X - textWidth/2, Math.Min(center.X + textWidth/2, localHit.X)), Math.Max(center.Y - textHeight/2, Math.Min(center.Y + textHeight/2, localHit.Y)));
                    // A hit inside or on the box needs no route and is skipped.
                    if ((attach - localHit).Length < 1e-6) continue;
                    // The shapes are a straight line, two L bends in the local frame, and two
                    // routes that first step off the boundary before bending.
                    var shapes = new[] { new List<Point2> { localHit, attach }, new List<Point2> { localHit, new Point2(localHit.X, attach.Y), attach }, new List<Point2> { localHit, new Point2(attach.X, localHit.Y), attach }, new List<Point2> { localHit, local, new Point2(local.X, attach.Y), attach }, new List<Point2> { localHit, local, new Point2(attach.X, local.Y), attach } };
                    foreach (var shape in shapes) {
                        // Consecutive coincident points are dropped so the route has no zero-length parts.
                        var points = new List<Point2>();
                        foreach (var point in shape.Select(ToWorld)) {
                            if (points.Count != 0 && (point - points[points.Count - 1]).Length <= AreaTolerance) continue;
                            points.Add(point);
                        }
                        if (points.Count < 2) continue;
                        // Route vertices must lie within the paper margin, with no tolerance.
                        if (points.Any(p => p.X < PaperMargin || p.X > paperWidth - PaperMargin || p.Y < PaperMargin || p.Y > paperHeight - PaperMargin)) continue;
                        double length = 0; bool ok = true;
                        // A part is rejected if it enters a visible region's interior or comes
                        // within lineClearance of an obstacle.
                        for (int i = 1; i < points.Count && ok; i++) { length += (points[i]-points[i-1]).Length; if (SegmentInsideAny(points[i-1], points[i], regions, 0, budget) || SegmentInsideAny(points[i-1], points[i], obstacles, lineClearance, budget)) ok = false; }
                        // Routes shorter than 1 are rejected, and the shortest over all
                        // attachments and shapes is kept.
                        if (ok && length >= 1 && length < bestLength) { best = new LeaderRoute { Points = points, Source = attachment.Source }; bestLength = length; }
                    }
                }
            }
            return best;
        }
        /// <summary>
        /// Clips start-end, parameterised by t in [0,1], against each polygon with every edge line
        /// pushed out by clearance and pulled back by AreaTolerance. It returns true once some
        /// polygon holds a stretch of positive length. Each polygon is made counterclockwise so
        /// that a positive cross product means inside.
        /// </summary>
        private static bool SegmentInsideAny(Point2 start, Point2 end, IReadOnlyList<List<Point2>> polygons, double clearance, Budget budget)
        {
            foreach (var raw in polygons)
            {
                budget.Visit(raw.Count); var counterClockwise = Geometry.SignedArea(raw) >= 0 ? raw : raw.AsEnumerable().Reverse().ToList();
                double entry = 0, exit = 1; bool rejected = false;
                // a and b are the signed distances of start and end inside each offset edge. Both
                // negative rejects the polygon; a sign change raises entry or lowers exit to t =
                // a/(a-b). For example, a = -1 and b = 3 give entry 0.25. Edges shorter than 1e-10
                // are ignored.
                for (int i=0;i<counterClockwise.Count;i++){var q=counterClockwise[i]; var edge=counterClockwise[(i+1)%counterClockwise.Count]-q; double length=edge.Length; if(length<1e-10)continue; var a=Geometry.Cross(edge,start-q)/length+clearance-AreaTolerance; var b=Geometry.Cross(edge,end-q)/length+clearance-AreaTolerance; if(a<0 && b<0){rejected=true;break;} if((a<0)!=(b<0)){double t=a/(a-b); if(a<0)entry=Math.Max(entry,t); else exit=Math.Min(exit,t);} if(entry>=exit-1e-10){rejected=true;break;}}
                if(!rejected && exit>entry+1e-10)return true;
            }
            return false;
        }
        /// <summary>
        /// Performs one Sutherland-Hodgman step that keeps points where distance is non-negative.
        /// Crossings are interpolated linearly, which is exact because every distance passed in is
        /// affine. Empty input yields empty output.
        /// </summary>
        private static List<Point2> HalfPlane(IReadOnlyList<Point2> polygon, Func<Point2, double> distance, Budget budget)
        {
            var result = new List<Point2>(); if(polygon.Count==0)return result; budget.Visit(polygon.Count); var previous=polygon[polygon.Count-1]; double previousDistance=distance(previous);
            foreach(var current in polygon){double d=distance(current); if((previousDistance>=0)!=(d>=0))result.Add(previous+(current-previous)*(previousDistance/(previousDistance-d))); if(d>=0)result.Add(current); previous=current; previousDistance=d;}
            // A vertex lying exactly on the line is emitted both as a crossing and as kept, so
            // neighbours within 1e-10 of each other (wrapping around) are merged, leaving at least
            // one point.
            for(int i=result.Count-1;i>=0&&result.Count>1;i--)if((result[i]-result[(i+1)%result.Count]).Length<1e-10)result.RemoveAt(i);
            return result;
        }
        private static List<Point2> Hull(List<Point2> points, Budget budget)
        {
            // Andrew monotone-chain convex hull. Collinear points are removed; duplicate-only input yields too few vertices.
            var sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList(); var lower = new List<Point2>(); var upper = new List<Point2>();
            foreach(var p in sorted){budget.Visit(1); while(lower.Count>=2 && Geometry.Cross(lower[lower.Count-1]-lower[lower.Count-2],p-lower[lower.Count-1])<=0)lower.RemoveAt(lower.Count-1); lower.Add(p);}
            for(int i=sorted.Count-1;i>=0;i--){var p=sorted[i];budget.Visit(1); while(upper.Count>=2 && Geometry.Cross(upper[upper.Count-1]-upper[upper.Count-2],p-upper[upper.Count-1])<=0)upper.RemoveAt(upper.Count-1); upper.Add(p);}
            // Each chain ends where the other starts, so one endpoint of each is dropped before
            // joining; the result runs counterclockwise.
            lower.RemoveAt(lower.Count-1); upper.RemoveAt(upper.Count-1); lower.AddRange(upper); return lower;
        }
        private static bool Finite(Point2 point) { return Geometry.Finite(point.X) && Geometry.Finite(point.Y); }
        /// <summary>
        /// For example, length 30 and width 10 give stations at 15, 5 and 25 plus seven evenly
        /// spaced from 0.0001 to 29.9999. The spacing count is ceil(30/5) = 6 steps, clamped to
        /// between 2 and 60.
        /// </summary>
        private static List<double> Stations(double length, double width) { double edgeClearance=Math.Min(length/2,Math.Max(Probe,width/2)); var values=new List<double>{length/2,edgeClearance,length-edgeClearance}; int count=(int)Math.Min(60,Math.Max(2,Math.Ceiling(length/Math.Max(2,width/2)))); for(int i=0;i<=count;i++)values.Add(Probe+(length-MinimumSegmentLengthMm)*i/count); return values.Distinct().ToList(); }
        /// <summary>
        /// Stops at the first polygon containing the point, charging each polygon's vertex count to
        /// the budget.
        /// </summary>
        private static bool InsideAny(Point2 point, IReadOnlyList<List<Point2>> polygons, Budget budget) { foreach(var polygon in polygons){budget.Visit(polygon.Count); if(Geometry.Contains(polygon,point))return true;} return false; }
        /// <summary>
        /// Only overlap area above AreaTolerance counts, so touching is allowed; the polygon is
        /// made counterclockwise before being used to clip.
        /// </summary>
        private static bool IntersectsAny(List<Point2> rectangle, IReadOnlyList<List<Point2>> polygons, Budget budget) { foreach(var raw in polygons){budget.Visit(rectangle.Count*raw.Count); var polygon=Geometry.SignedArea(raw)>=0?raw:raw.AsEnumerable().Reverse().ToList(); var common=Geometry.ClipPolygon(rectangle,polygon); if(common.Count>=3 && Math.Abs(Geometry.SignedArea(common))>AreaTolerance)return true;} return false; }
        /// <summary>
        /// The count is cumulative for one search; past 2,000,000 vertices it throws SearchLimit.
        /// </summary>
        private sealed class Budget { private int vertices; public void Visit(int count){vertices+=count; if(vertices>2000000)throw new SearchLimit();}}
        /// <summary>
        /// Serves only to unwind a search, and is caught in TryPlace and ExactPlacement.
        /// </summary>
        private sealed class SearchLimit : Exception { }
        /// <summary>
        /// A and B are the canonical ends and Source is the caller's segment, which is returned
        /// with the placement.
        /// </summary>
        private sealed class CandidateSegment { public MatchLabelSegment Source; public Point2 A; public Point2 B; public double Length; }
        /// <summary>
        /// Points are world coordinates from the boundary hit to the text edge; Source is the
        /// attachment segment.
        /// </summary>
        private sealed class LeaderRoute { public List<Point2> Points; public MatchLabelSegment Source; }
    }
}
