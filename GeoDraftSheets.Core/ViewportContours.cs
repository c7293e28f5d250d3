/*
 * Merges viewport polygons that share edges into single outlines. Build checks and limits the
 * input, moves it to a local origin, turns every contour to positive signed area and snaps nearby
 * vertices to shared node indices. It then splits each edge at the nodes lying on it and cancels
 * segments found in both directions, joining their owners in a union-find. Each joined group's
 * leftover segments are walked into a ring: one ring whose area matches the sum of its pieces is
 * simplified and returned, and otherwise the group's pieces are returned one by one. One Budget
 * caps the work across all phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoDraftSheets.Core
{
    public static class ViewportContours
    {
        /// <summary>
        /// Cap on counted inner steps for a single Build call; the node search and the
        /// edge-splitting scan are both quadratic in node count.
        /// </summary>
        private const long MaximumOperations = 20000000;
        /// <summary>
        /// Created once per Build, so the snapping, splitting and ring-walking steps all draw on
        /// the same count; the 20,000,001st Tick throws.
        /// </summary>
        private sealed class Budget
        {
            private long used;
            public void Tick()
            {
                if (++used > MaximumOperations)
                {
                    throw new InvalidOperationException(
                        "Слишком сложные контуры видовых экранов. "
                        + "Упростите пересечения рамок.");
                }
            }
        }
        /// <summary>
        /// A directed segment between two node indices. Equality is ordered, so (3,7) and (7,3) are
        /// different keys; this is how a shared edge and its reverse are told apart.
        /// </summary>
        private struct Edge : IEquatable<Edge>
        {
            public int A;
            public int B;
            public Edge(int a, int b)
            {
                A = a;
                B = b;
            }
            public bool Equals(Edge other)
            {
                return A == other.A && B == other.B;
            }
            public override bool Equals(object obj)
            {
                return obj is Edge && Equals((Edge)obj);
            }
            public override int GetHashCode()
            {
                return A * 397 ^ B;
            }
        }
        /// <summary>
        /// Returns an empty list for no pieces. Otherwise it returns one or more rings per
        /// connected group, shifted back to the input's coordinates.
        /// </summary>
        public static List<List<Point2>> Build(
            IReadOnlyList<List<Point2>> pieces)
        {
            if (pieces == null)
            {
                throw new ArgumentNullException("pieces");
            }
            if (pieces.Count == 0)
            {
                return new List<List<Point2>>();
            }
            // Limits: at most 512 pieces, each with at least 3 vertices, and at most 8192 vertices
            // in total.
            if (pieces.Count > 512
                || pieces.Any(p => p == null || p.Count < 3)
                || pieces.Sum(p => p.Count) > 8192)
            {
                throw new ArgumentException(
                    "Некорректные или слишком сложные области видового экрана.");
            }
            if (pieces.SelectMany(p => p).Any(
                p => !Geometry.Finite(p.X) || !Geometry.Finite(p.Y)))
            {
                throw new ArgumentException(
                    "Контуры должны иметь конечные координаты.");
            }

            // Generated rectangles span the whole plan, where absolute
            // floating-point noise is far above millimetre tolerance.
            // Compute topology relative to a shared origin.
            var origin = pieces[0][0];
            // New lists shifted by the first vertex of the first piece, so the reversal below does
            // not touch the caller's lists.
            var local = pieces.Select(p => p.Select(v => v - origin).ToList())
                              .ToList();
            // Largest local coordinate magnitude, never below 1. It drives the relative part of
            // the tolerance.
            double scale = Math.Max(
                1.0,
                local.SelectMany(p => p).Max(
                    p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))));
            double absoluteScale = pieces.SelectMany(p => p).Max(
                p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
            // Example: local extent 1000 and absolute coordinates near 1e6 give max(1e-7, 8e-10) =
            // 1e-7. The second term keeps the tolerance above the rounding step of large absolute
            // coordinates.
            double tolerance = Math.Max(
                scale * 1e-10,
                absoluteScale * 8e-16);
            foreach (var contour in local)
            {
                double area = Geometry.SignedArea(contour);
                // The area is compared with tolerance squared because it is a product of two
                // lengths.
                if (!Geometry.Finite(area)
                    || Math.Abs(area) <= tolerance * tolerance)
                {
                    throw new ArgumentException(
                        "Контур имеет нулевую площадь.");
                }
                // After this every contour has positive signed area, so shared edges between
                // neighbours run in opposite directions.
                if (area < 0)
                {
                    contour.Reverse();
                }
            }
            var budget = new Budget();

            // Coordinates closer than the geometry tolerance are the same
            // node.  Every overlapping or touching pair of viewports must
            // refer to that one node.
            var nodes = new List<Point2>();
            var normalized = new List<List<int>>();
            foreach (var contour in local)
            {
                var indices = new List<int>();
                foreach (var point in contour)
                {
                    int found = -1;
                    // Linear search for the first existing node within tolerance. A new node is
                    // only added when none is that close, so the nodes stay more than a tolerance
                    // apart.
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        budget.Tick();
                        if ((nodes[i] - point).Length <= tolerance)
                        {
                            found = i;
                            break;
                        }
                    }
                    if (found < 0)
                    {
                        found = nodes.Count;
                        nodes.Add(point);
                    }
                    // Drops consecutive vertices that snapped to the same node; the next check
                    // drops a closing vertex equal to the first.
                    if (indices.Count == 0 || indices[indices.Count - 1] != found)
                    {
                        indices.Add(found);
                    }
                }
                if (indices.Count > 1
                    && indices[0] == indices[indices.Count - 1])
                {
                    indices.RemoveAt(indices.Count - 1);
                }
                if (indices.Count < 3)
                {
                    throw new ArgumentException(
                        "Контур меньше точности геометрического расчёта.");
                }
                normalized.Add(indices);
            }

            // Planarise candidate boundary segments before deciding which
            // directed pairs cancel.  Splitting each edge at every node
            // lying on it makes coincident portions of neighbouring
            // contours cancel exactly and gives each remaining portion a
            // unique successor, independently of input order.
            var parent = Enumerable.Range(0, pieces.Count).ToArray();
            // Union-find root lookup with path halving. Because unions below link to the smaller
            // index, a root is the lowest piece index in its group.
            Func<int, int> find = n =>
            {
                while (parent[n] != n)
                {
                    parent[n] = parent[parent[n]];
                    n = parent[n];
                }
                return n;
            };
            // Maps each unmatched directed segment to the piece that added it. What is left at the
            // end is the outer boundary.
            var boundary = new Dictionary<Edge, int>();
            for (int owner = 0; owner < normalized.Count; owner++)
            {
                var ids = normalized[owner];
                for (int i = 0; i < ids.Count; i++)
                {
                    int startId = ids[i];
                    int endId = ids[(i + 1) % ids.Count];
                    var d = nodes[endId] - nodes[startId];
                    double length = d.Length;
                    if (length <= tolerance)
                    {
                        continue;
                    }
                    // Unit direction. Projections on it give distance along the edge, and the
                    // cross product gives perpendicular distance.
                    var u = d * (1.0 / length);
                    var breaks = new List<KeyValuePair<double, int>>
                    {
                        new KeyValuePair<double, int>(0, startId),
                        new KeyValuePair<double, int>(length, endId)
                    };
                    for (int candidate = 0; candidate < nodes.Count; candidate++)
                    {
                        budget.Tick();
                        if (candidate == startId || candidate == endId)
                        {
                            continue;
                        }
                        var p = nodes[candidate] - nodes[startId];
                        double projected = Geometry.Dot(p, u);
                        // Only nodes strictly inside the edge count; those within a tolerance of
                        // either end are left as they are.
                        if (projected <= tolerance
                            || projected >= length - tolerance)
                        {
                            continue;
                        }
                        // Example: for edge (0,0)->(2,0), node (1,0) projects to 1 with cross
                        // product 0. The breaks become start->node->end, so a neighbour with a
                        // vertex at (1,0) can cancel each half.
                        if (Math.Abs(Geometry.Cross(u, p)) <= tolerance)
                        {
                            breaks.Add(new KeyValuePair<double, int>(
                                projected, candidate));
                        }
                    }
                    breaks.Sort((x, y) => x.Key.CompareTo(y.Key));
                    for (int k = 1; k < breaks.Count; k++)
                    {
                        var segment = new Edge(
                            breaks[k - 1].Value, breaks[k].Value);
                        var opposite = new Edge(segment.B, segment.A);
                        // The reverse segment was added by another contour, so the two pieces
                        // share it. Both copies drop out and the owners are joined.
                        if (boundary.TryGetValue(opposite, out int neighbour))
                        {
                            boundary.Remove(opposite);
                            int a = find(owner);
                            int b = find(neighbour);
                            if (a != b)
                            {
                                // Linking the larger root under the smaller keeps the root equal
                                // to the group's lowest piece index.
                                parent[Math.Max(a, b)] = Math.Min(a, b);
                            }
                        }
                        else
                        {
                            // The same directed segment twice means two positively oriented
                            // contours run along one edge on the same side, so their interiors
                            // overlap.
                            if (boundary.ContainsKey(segment))
                            {
                                throw new ArgumentException(
                                    "Внутренние области контуров перекрываются.");
                            }
                            boundary.Add(segment, owner);
                        }
                    }
                }
            }

            var output = new List<List<Point2>>();
            // Groups are emitted in order of their lowest piece index.
            foreach (var component in Enumerable.Range(0, pieces.Count)
                                                 .GroupBy(find)
                                                 .OrderBy(g => g.Key))
            {
                var componentEdges = boundary
                    .Where(p => find(p.Value) == component.Key)
                    .Select(p => p.Key)
                    .ToList();
                // Each start node maps to its outgoing segments. The ring walk follows the first
                // segment from each node.
                var byStart = componentEdges.GroupBy(e => e.A)
                                  .ToDictionary(g => g.Key,
                                                g => g.ToList());
                // A merged outline is one simple ring.  If two retained
                // unmatched edges share a start or an end, the boundary
                // cannot be walked unambiguously.
                bool deterministic = componentEdges.Count >= 3
                    && byStart.Values.All(g => g.Count == 1)
                    && componentEdges.GroupBy(e => e.B).All(g => g.Count() == 1);
                var raw = new List<List<Point2>>();
                if (deterministic)
                {
                    var unvisited = new HashSet<Edge>(componentEdges);
                    foreach (var start in componentEdges)
                    {
                        if (!unvisited.Contains(start))
                        {
                            continue;
                        }
                        var loop = new List<Point2>();
                        var e = start;
                        // Follows segment to segment until it returns to the starting segment. A
                        // reused segment or a dead end stops the walk and marks the group as not
                        // mergeable.
                        do
                        {
                            budget.Tick();
                            if (!unvisited.Remove(e))
                            {
                                deterministic = false;
                                break;
                            }
                            loop.Add(nodes[e.A]);
                            if (!byStart.TryGetValue(e.B, out var next))
                            {
                                deterministic = false;
                                break;
                            }
                            e = next[0];
                        } while (!e.Equals(start));
                        if (!deterministic)
                        {
                            break;
                        }
                        raw.Add(loop);
                    }
                }

                // A hole or separate outlines give more than one loop, and a reversed loop gives
                // non-positive area; both fall back to the pieces.
                if (deterministic && raw.Count == 1
                    && Geometry.SignedArea(raw[0]) > 0)
                {
                    var loop = raw[0];
                    // All pieces have positive area here. Since they share edges without overlap,
                    // the merged ring must enclose their sum; the allowed gap grows with tolerance
                    // times perimeter.
                    double expectedArea = component.Sum(
                        i => Geometry.SignedArea(local[i]));
                    double recalculated = Geometry.SignedArea(loop);
                    double perimeter = Enumerable.Range(0, loop.Count).Sum(
                        i => (loop[(i + 1) % loop.Count] - loop[i]).Length);
                    // A signed shoelace area preserves signed cancellation.
                    // Verify that arithmetically rather than treating an
                    // order-dependent absolute-area sum as topology.
                    if (Math.Abs(recalculated - expectedArea)
                        <= tolerance * perimeter * 8)
                    {
                        Simplify(loop, tolerance);
                        output.Add(loop.Select(p => p + origin).ToList());
                        continue;
                    }
                }
                // The component could not be merged reliably; return its
                // original contours unchanged.
                foreach (int i in component)
                {
                    // Fallback: each piece's local contour, with positive signed area after any
                    // reversal, shifted back to input coordinates.
                    output.Add(local[i].Select(p => p + origin).ToList());
                }
            }
            return output;
        }

        /// <summary>
        /// Removes, in place, vertices that lie within epsilon of the line through their neighbours
        /// and continue forward along it. At least 3 vertices are kept.
        /// </summary>
        private static void Simplify(List<Point2> points, double epsilon)
        {
            // Walking backwards means that after a removal the next vertex checked already sees
            // its updated neighbour.
            for (int i = points.Count - 1; i >= 0 && points.Count > 3; i--)
            {
                var a = points[(i + points.Count - 1) % points.Count];
                var b = points[i];
                var c = points[(i + 1) % points.Count];
                var d = c - a;
                // Example: a=(0,0), b=(1,0), c=(2,0) give d=(2,0), cross 0 and dot 1, so b is
                // removed. With b=(3,0) the dot is negative: b is a spike and stays.
                if (d.Length > epsilon
                    && Math.Abs(Geometry.Cross(d, b - a)) <= epsilon * d.Length
                    && Geometry.Dot(b - a, c - b) >= 0)
                {
                    points.RemoveAt(i);
                }
            }
        }
    }
}
