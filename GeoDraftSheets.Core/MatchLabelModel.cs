/*
 * Data holders describing where a match label sits: its centre, rotation, outline corners, the
 * model segments it and its leader are tied to, and the leader polyline. Setters are internal, so
 * only code in this assembly fills them.
 */
using System.Collections.Generic;

namespace GeoDraftSheets.Core
{
    /// <summary>
    /// Отрезок исходной модели, к которому привязывается надпись сшивки.
    /// </summary>
    public sealed class MatchLabelSegment
    {
        public Point2 Start { get; }
        public Point2 End { get; }

        public MatchLabelSegment(Point2 start, Point2 end)
        {
            Start = start;
            End = end;
        }
    }

    public sealed class MatchLabelPlacement
    {
        public Point2 Center { get; internal set; }
        public double AngleRadians { get; internal set; }
        public List<Point2> Corners { get; internal set; }
        public MatchLabelSegment SourceSegment { get; internal set; }
        public MatchLabelSegment LeaderSourceSegment { get; internal set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can enumerate it even when no
        /// leader points are set.
        /// </summary>
        public List<Point2> LeaderPoints { get; internal set; } = new List<Point2>();
        /// <summary>
        /// Ломаные, которые выноска надписи должна обходить.
        /// </summary>
        public List<List<Point2>> LeaderObstacles { get; internal set; } = new List<List<Point2>>();
    }
}
