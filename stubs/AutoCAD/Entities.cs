// Stand-in for the AutoCAD .NET API namespace Autodesk.AutoCAD.DatabaseServices, entity part:
// Line, Polyline with bulges, Circle, DBText, attributes, MText, BlockReference and Viewport, with
// their geometry computed in memory. Text is measured with a simple deterministic font metric:
// each character advances 0.6 of the text height (0.3 for narrow ones) times the width factor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Computes entity geometry in memory. At places points in an entity's rotated frame, and Turn
    /// carries a rotation angle through a transform. GeometricExtents is the bounding box of the
    /// points each type's Outline gives, so it throws for a type without one. Text widths come from
    /// TextMetric, which parses MText contents into paragraphs of characters with width factors
    /// before wrapping words greedily.
    /// </summary>
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight018 = 18, LineWeight025 = 25, LineWeight050 = 50, LineWeight070 = 70 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight, BaseLeft, BaseCenter, BaseRight }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    internal static class TextMetric
    {
        internal const double Descent = 0.2, LineSpacing = 5.0 / 3;
        internal static double Advance(char c) => " .,:;!'|ilj1()[]".IndexOf(c) >= 0 ? 0.3 : 0.6;
        internal static double Width(string text, double height, double widthFactor) => (text ?? "").Sum(Advance) * height * widthFactor;

        /// <summary>
        /// Reads MText contents: \P breaks a paragraph, \W sets the width factor, braces group,
        /// \\ \{ \} are literal, other codes up to their ';' and on/off codes are skipped. Returns
        /// the paragraphs as characters with their width factors, and the plain text.
        /// </summary>
        internal static List<List<KeyValuePair<char, double>>> Parse(string contents, out string plain)
        {
            var paragraphs = new List<List<KeyValuePair<char, double>>> { new List<KeyValuePair<char, double>>() };
            var text = new StringBuilder();
            var groups = new Stack<double>();
            double factor = 1;
            string s = contents ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') { groups.Push(factor); continue; }
                if (c == '}') { if (groups.Count > 0) factor = groups.Pop(); continue; }
                if (c == '\\' && i + 1 < s.Length)
                {
                    char code = s[++i];
                    if (code == 'P') { paragraphs.Add(new List<KeyValuePair<char, double>>()); text.Append("\r\n"); continue; }
                    if ("LlOoKk".IndexOf(code) >= 0) continue;
                    if (code == '~') c = ' ';
                    else if ("\\{}".IndexOf(code) >= 0) c = code;
                    else
                    {
                        int end = s.IndexOf(';', i);
                        if (end < 0) end = s.Length;
                        if (code == 'W' && double.TryParse(s.Substring(i + 1, end - i - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double w)) factor = w;
                        i = end;
                        continue;
                    }
                }
                paragraphs[paragraphs.Count - 1].Add(new KeyValuePair<char, double>(c, factor));
                text.Append(c);
            }
            plain = text.ToString();
            return paragraphs;
        }

        /// <summary>Widest line and line count, words wrapped greedily at spaces when wrapWidth is positive.</summary>
        internal static (double Width, int Lines) Measure(string contents, double height, double wrapWidth)
        {
            double width = 0; int lines = 0;
            foreach (var paragraph in Parse(contents, out _))
            {
                double line = 0, word = 0, gap = 0;
                bool empty = true;
                void Flush()
                {
                    if (word == 0) return;
                    if (!empty && wrapWidth > 0 && line + gap + word > wrapWidth + 1e-9) { width = Math.Max(width, line); lines++; line = word; }
                    else line += (empty ? 0 : gap) + word;
                    empty = false; word = 0; gap = 0;
                }
                foreach (var item in paragraph)
                {
                    double advance = Advance(item.Key) * height * item.Value;
                    if (item.Key == ' ') { Flush(); gap += advance; }
                    else word += advance;
                }
                Flush();
                width = Math.Max(width, line); lines++;
            }
            return (width, lines);
        }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>A new entity takes the current colour of the working database, as AutoCAD's entities do.</summary>
        protected Entity() => Color = HostApplicationServices.WorkingDatabase?.Cecolor ?? Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Layer { get; set; } = "0";
        public ObjectId LayerId
        {
            get
            {
                var table = (LayerTable)(Database ?? HostApplicationServices.WorkingDatabase)?.LayerTableId.O;
                return table != null && table.Has(Layer) ? table[Layer] : ObjectId.Null;
            }
        }
        public Color Color { get; set; }
        public short ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, value); }
        public ObjectId LinetypeId { get; set; }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }
        public void SetDatabaseDefaults(Database db) { Color = db.Cecolor; Layer = "0"; LinetypeScale = 1; }
        public virtual void TransformBy(Matrix3d transform) => throw Error(ErrorStatus.NotApplicable);
        internal virtual IEnumerable<Point3d> Outline() => throw Error(ErrorStatus.NotApplicable);
        public Extents3d GeometricExtents
        {
            get
            {
                var p = Outline().ToList();
                return new Extents3d(new Point3d(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), new Point3d(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)));
            }
        }
        internal static Point3d At(Point3d origin, double rotation, double x, double y) =>
            origin + new Vector3d(x * Math.Cos(rotation) - y * Math.Sin(rotation), x * Math.Sin(rotation) + y * Math.Cos(rotation), 0);
        internal static double Turn(Matrix3d m, double rotation)
        {
            var v = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(m);
            return Math.Atan2(v.Y, v.X);
        }
    }

    public class Line : Entity
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public override void TransformBy(Matrix3d m) { W(); StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
        internal override IEnumerable<Point3d> Outline() => new[] { StartPoint, EndPoint };
    }

    public class Circle : Entity
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>
        /// Only the centre moves, and Radius and Normal stay as they are, unlike AutoCAD, which
        /// scales the radius under a uniform scaling.
        /// </summary>
        public override void TransformBy(Matrix3d m) { W(); Center = Center.TransformBy(m); }
        internal override IEnumerable<Point3d> Outline() => Enumerable.Range(0, 4).Select(i => At(Center, i * Math.PI / 2, Radius, 0));
    }

    public class Polyline : Entity
    {
        private struct Vertex
        {
            public Vertex(Point2d point, double bulge, double start, double end) { Point = point; Bulge = bulge; Start = start; End = end; }
            public readonly Point2d Point;
            public readonly double Bulge, Start, End;
        }
        private List<Vertex> vertices = new List<Vertex>();
        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfVertices => vertices.Count;
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
            vertices.Insert(index, new Vertex(point, bulge, startWidth, endWidth));
        public Point2d GetPoint2dAt(int index) => vertices[index].Point;
        public Point3d GetPoint3dAt(int index) => new Point3d(vertices[index].Point.X, vertices[index].Point.Y, Elevation);
        public double GetBulgeAt(int index) => vertices[index].Bulge;
        public double GetStartWidthAt(int index) => vertices[index].Start;
        public double GetEndWidthAt(int index) => vertices[index].End;

        /// <summary>Parameter i + t lies t of the way along segment i, along its arc where the bulge is not zero.</summary>
        public Point3d GetPointAtParameter(double value)
        {
            int i = (int)Math.Floor(value), segments = Closed ? vertices.Count : vertices.Count - 1;
            if (i < 0 || value > segments + 1e-12) throw Error(ErrorStatus.InvalidInput);
            if (i >= segments) return GetPoint3dAt(Closed ? 0 : vertices.Count - 1);
            double t = value - i, bulge = vertices[i].Bulge;
            Point2d a = vertices[i].Point, b = vertices[(i + 1) % vertices.Count].Point;
            if (Math.Abs(bulge) < 1e-12) return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, Elevation);
            // The centre lies off the chord's midpoint along its left normal by L(1 − b²)/(4b).
            double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Sqrt(dx * dx + dy * dy), offset = (1 - bulge * bulge) / (4 * bulge);
            double cx = (a.X + b.X) / 2 - dy * offset, cy = (a.Y + b.Y) / 2 + dx * offset;
            double radius = length * (1 + bulge * bulge) / (4 * Math.Abs(bulge)), angle = Math.Atan2(a.Y - cy, a.X - cx) + 4 * Math.Atan(bulge) * t;
            return new Point3d(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle), Elevation);
        }
        /// <summary>
        /// Each vertex's transformed Z is dropped and Elevation is kept, so a move along Z leaves
        /// the polyline at its old elevation, unlike AutoCAD.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            W();
            var x = Vector3d.XAxis.TransformBy(m);
            var y = new Vector3d(0, 1, 0).TransformBy(m);
            // A mirroring transform reverses the turning direction of every arc.
            double sign = x.X * y.Y - x.Y * y.X < 0 ? -1 : 1;
            for (int i = 0; i < vertices.Count; i++)
            {
                var p = GetPoint3dAt(i).TransformBy(m);
                vertices[i] = new Vertex(new Point2d(p.X, p.Y), vertices[i].Bulge * sign, vertices[i].Start, vertices[i].End);
            }
        }
        /// <summary>
        /// Each segment is sampled at 16 points, so the extents of a bulged segment can fall
        /// slightly inside the exact arc extents AutoCAD gives.
        /// </summary>
        internal override IEnumerable<Point3d> Outline()
        {
            int segments = Closed ? vertices.Count : vertices.Count - 1;
            return Enumerable.Range(0, segments * 16 + 1).Select(k => GetPointAtParameter(k / 16.0));
        }
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double WidthFactor { get; set; } = 1;
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        /// <summary>
        /// TextAlign, TextMid and TextFit all map to the centre column here, while AutoCAD's
        /// Justify reports its own Align, Mid and Fit values for them.
        /// </summary>
        public AttachmentPoint Justify
        {
            get
            {
                int column = HorizontalMode == TextHorizontalMode.TextRight ? 2 : HorizontalMode == TextHorizontalMode.TextLeft ? 0 : 1;
                return (AttachmentPoint)(3 * (3 - (int)VerticalMode) + column + 1);
            }
            set
            {
                int index = (int)value - 1;
                HorizontalMode = (TextHorizontalMode)(index % 3);
                VerticalMode = (TextVerticalMode)(3 - index / 3);
            }
        }
        /// <summary>Moves Position so that the text box meets AlignmentPoint as its modes say.</summary>
        public void AdjustAlignment(Database db)
        {
            if (HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase) return;
            double width = TextMetric.Width(TextString, Height, WidthFactor);
            double x = HorizontalMode == TextHorizontalMode.TextRight ? width : HorizontalMode == TextHorizontalMode.TextLeft ? 0 : width / 2;
            double y = VerticalMode == TextVerticalMode.TextTop ? Height : VerticalMode == TextVerticalMode.TextVerticalMid ? Height / 2
                : VerticalMode == TextVerticalMode.TextBottom ? -TextMetric.Descent * Height : HorizontalMode == TextHorizontalMode.TextMid ? Height / 2 : 0;
            Position = At(AlignmentPoint, Rotation, -x, -y);
        }
        public override void TransformBy(Matrix3d m)
        {
            W(); Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m); Rotation = Turn(m, Rotation);
        }
        internal override IEnumerable<Point3d> Outline()
        {
            double width = TextMetric.Width(TextString, Height, WidthFactor), bottom = -TextMetric.Descent * Height;
            return new[] { At(Position, Rotation, 0, bottom), At(Position, Rotation, width, bottom), At(Position, Rotation, width, Height), At(Position, Rotation, 0, Height) };
        }
        internal void CopyTextFrom(DBText source, Matrix3d m)
        {
            TextString = source.TextString; Height = source.Height; WidthFactor = source.WidthFactor; TextStyleId = source.TextStyleId;
            HorizontalMode = source.HorizontalMode; VerticalMode = source.VerticalMode; Rotation = Turn(m, source.Rotation);
            Position = source.Position.TransformBy(m); AlignmentPoint = source.AlignmentPoint.TransformBy(m);
            Layer = source.Layer; Color = source.Color; LinetypeId = source.LinetypeId; LinetypeScale = source.LinetypeScale;
            LineWeight = source.LineWeight; Transparency = source.Transparency;
        }
    }

    public class AttributeDefinition : DBText
    {
        private MText multiline;
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
        /// <summary>Gives a copy of the multiline text; setting it stores a copy.</summary>
        public MText MTextAttributeDefinition
        {
            get => multiline != null ? (MText)multiline.Copy() : new MText
            {
                Contents = TextString, TextHeight = Height, Location = AlignmentPoint, Attachment = Justify,
                Rotation = Rotation, TextStyleId = TextStyleId, Layer = Layer, Color = Color
            };
            set { W(); multiline = (MText)value.Copy(); IsMTextAttributeDefinition = true; }
        }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            CopyTextFrom(definition, blockTransform);
            Tag = definition.Tag; Invisible = definition.Invisible;
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text { get { TextMetric.Parse(Contents, out string plain); return plain; } }
        public double TextHeight { get; set; } = 2.5;
        /// <summary>Wrapping width; 0 means no wrapping.</summary>
        public double Width { get; set; }
        public Point3d Location { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;
        public double ActualWidth => TextMetric.Measure(Contents, TextHeight, Width).Width;
        public double ActualHeight => TextHeight * (1 + (TextMetric.Measure(Contents, TextHeight, Width).Lines - 1) * TextMetric.LineSpacing);
        /// <summary>
        /// TextHeight and Width are not scaled here, unlike AutoCAD, where a scaling transform
        /// resizes the text.
        /// </summary>
        public override void TransformBy(Matrix3d m) { W(); Location = Location.TransformBy(m); Rotation = Turn(m, Rotation); }
        internal override IEnumerable<Point3d> Outline()
        {
            double width = ActualWidth, height = ActualHeight;
            int index = (int)Attachment - 1;
            double left = -(index % 3) * width / 2, top = (index / 3) * height / 2;
            return new[] { At(Location, Rotation, left, top), At(Location, Rotation, left + width, top), At(Location, Rotation, left + width, top - height), At(Location, Rotation, left, top - height) };
        }
    }

    /// <summary>
    /// No Outline is given, so GeometricExtents throws here, unlike AutoCAD, which returns the
    /// extents of the referenced block's contents.
    /// </summary>
    public class BlockReference : Entity
    {
        private List<ObjectId> attributes = new List<ObjectId>();
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }
        /// <summary>
        /// ScaleFactors and Normal are left out, unlike AutoCAD's BlockTransform, which includes
        /// the reference's scaling.
        /// </summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        internal IEnumerable<ObjectId> Attributes => attributes.Where(id => !id.IsErased).ToList();
        internal ObjectId Append(AttributeReference attribute) => AddOwned(attributes, attribute);
        public override void Erase()
        {
            base.Erase();
            foreach (var id in Attributes) id.O.Erase();
        }
        public override void TransformBy(Matrix3d m) { W(); Position = Position.TransformBy(m); Rotation = Turn(m, Rotation); }
    }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference owner;
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }
        public int Count => owner.Attributes.Count();
        public ObjectId AppendAttribute(AttributeReference attribute) => owner.Append(attribute);
        public IEnumerator GetEnumerator() => owner.Attributes.GetEnumerator();
    }

    /// <summary>
    /// TransformBy is not overridden, so transforming a viewport throws NotApplicable here, unlike
    /// AutoCAD, where viewports can be moved and scaled.
    /// </summary>
    public class Viewport : Entity
    {
        private List<ObjectId> frozenLayers = new List<ObjectId>();
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d ViewTarget { get; set; }
        public Point2d ViewCenter { get; set; }
        public double TwistAngle { get; set; }
        public double ViewHeight { get; set; } = 1;
        public double CustomScale { get; set; } = 1;
        public ObjectId NonRectClipEntityId { get; set; }
        public bool NonRectClipOn { get; set; }
        public bool GridOn { get; set; }
        public bool On { get; set; }
        public bool Locked { get; set; }
        public int Number { get; internal set; } = -1;
        public void FreezeLayersInViewport(IEnumerator layerIds)
        {
            W();
            while (layerIds.MoveNext()) if (!frozenLayers.Contains((ObjectId)layerIds.Current)) frozenLayers.Add((ObjectId)layerIds.Current);
        }
        public bool IsLayerFrozenInViewport(ObjectId layerId) => frozenLayers.Contains(layerId);
        internal override IEnumerable<Point3d> Outline() => new[] { At(CenterPoint, 0, -Width / 2, -Height / 2), At(CenterPoint, 0, Width / 2, Height / 2) };
    }
}
