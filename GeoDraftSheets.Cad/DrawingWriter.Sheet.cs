using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GeoDraftSheets.Core;
using GeoDraftSheets.UI;

namespace GeoDraftSheets.Cad;

internal static partial class DrawingWriter
{
    /// <summary>
    /// A new block named prefix + a 32-digit "N" GUID, so each sheet gets its own definition and
    /// IsLegacyBlock recognises it.
    /// </summary>
    internal static BlockTableRecord NewBlock(Database db, Transaction tr, string prefix)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var block = new BlockTableRecord { Name = prefix + Guid.NewGuid().ToString("N") };
        table.Add(block); tr.AddNewlyCreatedDBObject(block, true);
        return block;
    }

    /// <summary>
    /// Inserts the block once and gives the reference one attribute per definition, so values can be
    /// edited per sheet.
    /// </summary>
    internal static BlockReference Insert(BlockTableRecord space, Transaction tr, BlockTableRecord block,
        Point3d position, double rotation, string layer, IEnumerable<AttributeDefinition> attributes)
    {
        var reference = Add(space, tr, new BlockReference(position, block.ObjectId) { Layer = layer, Rotation = rotation });
        foreach (var definition in attributes)
        {
            var attribute = new AttributeReference();
            attribute.SetAttributeFromBlock(definition, reference.BlockTransform);
            reference.AttributeCollection.AppendAttribute(attribute); tr.AddNewlyCreatedDBObject(attribute, true);
            attribute.AdjustAlignment(space.Database);
        }
        return reference;
    }

    /// <summary>
    /// The sheet border as a block inserted at the origin: the frame from (20, 5) to (W−5, H−5), the
    /// 10 × 7 mm page cell at the top right with the editable continuous page number, the format
    /// caption below the frame, and the left-hand fields.
    /// </summary>
    private static void Frame(Database db, BlockTableRecord paper, Transaction tr, ObjectId style,
        PaperFormat format, TopoPlanOptions options, int number)
    {
        double w = format.WidthMm, h = format.HeightMm;
        var block = NewBlock(db, tr, "GD_BORDER_");
        var frame = Polygon(new[] { new Point2(20, 5), new Point2(w - 5, 5), new Point2(w - 5, h - 5), new Point2(20, h - 5) }, FrameLayer);
        frame.LineWeight = LineWeight.LineWeight050;
        Add(block, tr, frame);
        Line(block, tr, w - 15, h - 5, w - 15, h - 12, true);
        Line(block, tr, w - 15, h - 12, w - 5, h - 12, true);
        Add(block, tr, new MText
        {
            Layer = TextLayer, TextStyleId = style, TextHeight = 2.5, Width = 0, Contents = "Формат " + Escape(format.Name),
            Attachment = AttachmentPoint.MiddleRight, Location = new Point3d(w - 5, 2.5, 0)
        });
        var pageCentre = new Point3d(w - 10, h - 8.5, 0);
        var page = Add(block, tr, new AttributeDefinition
        {
            Layer = TextLayer, TextStyleId = style, Tag = "PAGE_NUMBER", Prompt = "Сквозной номер листа",
            TextString = (options.StartPageNumber + number - 1).ToString(CultureInfo.InvariantCulture), Height = 2.5,
            Justify = AttachmentPoint.MiddleCenter, Position = pageCentre, AlignmentPoint = pageCentre
        });
        TitleBlock.AdditionalFields(block, tr, style, options.IncludeApprovalStamp);
        Insert(paper, tr, block, Point3d.Origin, 0, FrameLayer, new[] { page });
    }

    /// <summary>
    /// The north sign, a 20 × 26 mm block turned so that it points along model +Y, placed inside one
    /// visible region of the map on paper.
    /// </summary>
    private static void DrawNorth(Database db, BlockTableRecord paper, Transaction tr, Sheet sheet,
        TopoPlanOptions options, ObjectId style, List<List<Point2>> modelRegions)
    {
        double rotation = -sheet.AngleRadians;
        var regions = modelRegions.Select(region => region.Select(p => ToPaper(p, sheet, options)).ToList()).ToList();
        var centre = RectanglePlacement.FindCenter(regions, 20, 26, rotation)
            ?? throw new InvalidOperationException($"Лист {sheet.Number}: в видимой области карты нет места для знака севера 20 × 26 мм. Измените положение рамок и рассчитайте заново.");
        var block = NewBlock(db, tr, "GD_NORTH_");
        // Drawn about the block origin: circle and arrow within ±10 × ±13 mm, the letter at the top.
        Add(block, tr, new Circle(new Point3d(0, -2, 0), Vector3d.ZAxis, 8) { Layer = NorthLayer });
        Add(block, tr, Polygon(new[] { new Point2(0, 9), new Point2(-3.5, -8), new Point2(0, -5), new Point2(3.5, -8) }, NorthLayer));
        Add(block, tr, new MText
        {
            Layer = NorthLayer, TextStyleId = style, TextHeight = 3.5, Width = 0, Contents = "С",
            Attachment = AttachmentPoint.MiddleCenter, Location = new Point3d(0, 11, 0)
        });
        Insert(paper, tr, block, new Point3d(centre.X, centre.Y, 0), rotation, NorthLayer, Array.Empty<AttributeDefinition>());
    }

    /// <summary>
    /// The number of a match-line caption in a circle at the end of its leader, both on the caption
    /// layer.
    /// </summary>
    private static void DrawMatchNumber(BlockTableRecord paper, Transaction tr, ObjectId style, string number, Point2 center, double radius)
    {
        Add(paper, tr, new Circle(new Point3d(center.X, center.Y, 0), Vector3d.ZAxis, radius) { Layer = TextLayer });
        Add(paper, tr, new MText
        {
            Layer = TextLayer, TextStyleId = style, TextHeight = 2.5, Width = 0, Contents = number,
            Attachment = AttachmentPoint.MiddleCenter, Location = new Point3d(center.X, center.Y, 0)
        });
    }

    /// <summary>
    /// Draws what the current code manages on a 0.5.3 tab in a transaction that is never committed,
    /// and takes each drawn entity's single counterpart on the tab as managed.
    /// </summary>
    private static void ValidateLegacyGeometry(Database db, LegacyLayout item, LayoutPlan plan, SheetPartitionResult built)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var paper = (BlockTableRecord)tr.GetObject(item.Layout.BlockTableRecordId, OpenMode.ForWrite);
        var before = new HashSet<ObjectId>(paper.Cast<ObjectId>());
        if (item.Sheet == null) DrawIndex(paper, tr, plan, item.Style);
        else
        {
            var regions = built.VisibleRegions[item.Sheet.Number];
            DrawMatchLines(paper, tr, plan, item.Sheet, item.Options, item.Style, regions);
            DrawMiniIndex(paper, tr, plan, item.Sheet, item.Style);
            DrawNorth(db, paper, tr, item.Sheet, item.Options, item.Style, regions);
        }
        foreach (var drawn in paper.Cast<ObjectId>().Where(id => !before.Contains(id)).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList())
        {
            var matches = item.Entities.Where(entity => SameLegacyGeometry(drawn, entity, tr)).ToList();
            if (matches.Count != 1 || item.Managed.Contains(matches[0].ObjectId)) throw CannotLinkLegacy(item.Layout.LayoutName);
            item.Managed.Add(matches[0].ObjectId);
        }
    }
}
