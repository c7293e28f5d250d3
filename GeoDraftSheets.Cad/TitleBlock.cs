/*
 * Builds the GOST form 3 title block as a new block definition for each call and inserts one
 * reference to it on the given paper space. Frame lines, fixed captions and revision headings are
 * drawn inside the definition. Each data field becomes an MText attribute definition, and the
 * inserted reference receives them in call order. FitCellText measures caption and field text and
 * throws when it overflows its cell, and Draw lets that exception escape. AdditionalFields draws
 * the side inventory and approval columns straight onto paper space. AlignLegacyRevisionHeadings
 * swaps old MText revision headings in a sheet's single form for the DBText headings drawn by
 * DrawRevisionHeadings.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GeoDraftSheets.Core;
using GeoDraftSheets.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GeoDraftSheets.Cad
{
    internal static class TitleBlock
    {
        /// <summary>
        /// Height of every new heading, caption and field text, and the height FitCellText sets
        /// before it measures.
        /// </summary>
        internal const double TextHeightMm = 2.5;
        /// <summary>
        /// Passed to NewBlock for each new form, and matched by AlignLegacyRevisionHeadings to find
        /// existing forms.
        /// </summary>
        private const string FormPrefix = "GD_FORM3_";

        /// <summary>
        /// Block-mm cell centre and width of each revision heading, matching the vertical lines
        /// Draw puts at 10, 20, 30, 40, 55 and 65. For example, "Подп." is centred at 47.5 with
        /// width 15, so it spans 40 to 55.
        /// </summary>
        private static readonly (string Heading, double CenterX, double Width)[] RevisionHeadings =
        {
            ("Изм.", 5, 10), ("Кол.уч.", 15, 10), ("Лист", 25, 10),
            ("№ док.", 35, 10), ("Подп.", 47.5, 15), ("Дата", 60, 10)
        };

        /// <summary>
        /// Passed by ref to Line, Label and AttributeField. The attributes list collects the
        /// definitions, in call order, for the final Insert.
        /// </summary>
        private struct Context
        {
            public BlockTableRecord definition;
            public Transaction tr;
            public ObjectId style;
            public Database db;
            public List<AttributeDefinition> attributes;
        }
        private static void Line(double ax, double ay, double bx, double by, bool heavy, ref Context c) => DrawingWriter.Line(c.definition, c.tr, ax, ay, bx, by, heavy, "GD_FRAME");
        /// <summary>
        /// Turns a cell given by its top-left corner and size into its centre. For example,
        /// "Разраб." at left 0, top 30, size 20 × 5 is centred at (10, 27.5).
        /// </summary>
        private static void Label(string text, double left, double top, double width, double height, ref Context c) =>
            CellLabel(c.definition, c.tr, c.style, text, new Point3d(left + width / 2, top - height / 2, 0), width, height);
        /// <summary>
        /// Midway between the horizontal lines at y 30 and y 35 that bound the heading row.
        /// </summary>
        private const double RevisionRowCenter = 32.5;
        /// <summary>
        /// Taken off each side of a heading cell. A 10 mm cell allows a half-width of 5 − 0.25 +
        /// 0.01 = 4.76 mm around its centre.
        /// </summary>
        private const double CellPaddingMm = 0.25;

        /// <summary>
        /// The GOST form 3 main inscription, 185 × 55 mm, as a block inserted at (x, y). Block
        /// coordinates start at its bottom-left corner; the right and bottom edges lie on the frame.
        /// A map sheet's title ends in its scale; the index passes its own title and no scale, and
        /// only map sheet 1 shows the total number of sheets.
        /// </summary>
        internal static void Draw(Database db, BlockTableRecord paper, Transaction tr, ObjectId style, TitleBlockOptions options,
            double x, double y, int sheet, int sheets, double? scale, string? title = null)
        {
            var c = new Context { definition = DrawingWriter.NewBlock(db, tr, FormPrefix), tr = tr, style = style, db = db, attributes = new List<AttributeDefinition>() };
            // Only the left and top outer edges are drawn here. The right and bottom edges come
            // from the sheet frame.
            Line(0, 0, 0, 55, true, ref c); Line(0, 55, 185, 55, true, ref c);
            // Lines at 10 and 30 run only through the revision area, y 30 to 55.
            foreach (double lx in new double[] { 10, 30 }) Line(lx, 30, lx, 55, true, ref c);
            foreach (double lx in new double[] { 20, 40, 55, 65 }) Line(lx, 0, lx, 55, true, ref c);
            // The line at y 35 closes the top of the heading row. The line at y 30 crosses the
            // full width.
            Line(0, 35, 65, 35, true, ref c); Line(0, 30, 185, 30, true, ref c);
            Line(65, 45, 185, 45, true, ref c); Line(65, 15, 185, 15, true, ref c);
            Line(135, 0, 135, 30, true, ref c); Line(150, 15, 150, 30, true, ref c); Line(165, 15, 165, 30, true, ref c);
            Line(135, 25, 185, 25, false, ref c);
            // Thin 5 mm row lines, drawn only in the left 65 mm.
            foreach (double ly in new double[] { 5, 10, 15, 20, 25, 40, 45, 50 }) Line(0, ly, 65, ly, false, ref c);
            // Headings are drawn before any caption or field. If one overflows,
            // DrawRevisionHeadings has already erased its labels, and the throw stops Draw before
            // anything is inserted.
            DrawRevisionHeadings(c.definition, tr, style, out string overflowingHeading);
            if (overflowingHeading != null)
                throw new InvalidOperationException("Текст графы «" + overflowingHeading + "» не помещается в основную надпись. Выберите другой шрифт.");
            // Each caption goes through FitCellText without wrapping, so a font that makes a
            // caption too wide throws here.
            Label("Разраб.", 0, 30, 20, 5, ref c); Label("Пров.", 0, 25, 20, 5, ref c);
            Label("Н.контр.", 0, 10, 20, 5, ref c); Label("Утв.", 0, 5, 20, 5, ref c);
            Label("Стадия", 135, 30, 15, 5, ref c); Label("Лист", 150, 30, 15, 5, ref c); Label("Листов", 165, 30, 20, 5, ref c);
            // Invariant culture keeps numbers free of local separators, so a scale of 500 gives
            // "500".
            string Number(double value) => value.ToString(CultureInfo.InvariantCulture);
            AttributeField("DOCUMENT_CODE", options.DocumentCode, 65, 55, 120, 10, ref c);
            AttributeField("PROJECT_NAME", options.ProjectName, 65, 45, 120, 15, ref c);
            AttributeField("OBJECT_NAME", options.ObjectName, 65, 30, 70, 15, ref c);
            AttributeField("STAGE", options.Stage, 135, 25, 15, 10, ref c);
            AttributeField("SHEET", Number(sheet), 150, 25, 15, 10, ref c);
            // Empty unless this is sheet 1 and a scale is given. The index passes no scale, so its
            // form never shows the total.
            AttributeField("SHEETS", sheet == 1 && scale != null ? Number(sheets) : "", 165, 25, 20, 10, ref c);
            // An explicit title replaces the scaled title. With scale 500 this gives DrawingTitle
            // + " М 1:500". With neither a title nor a scale it ends in "М 1:0".
            AttributeField("DRAWING_TITLE", title ?? options.DrawingTitle + " М 1:" + Number(scale ?? 0), 65, 15, 70, 15, ref c);
            AttributeField("ORGANIZATION", options.Organization, 135, 15, 50, 15, ref c);
            AttributeField("DESIGNED_BY", options.DesignedBy, 20, 30, 20, 5, ref c);
            AttributeField("CHECKED_BY", options.CheckedBy, 20, 25, 20, 5, ref c);
            AttributeField("APPROVED_BY", options.ApprovedBy, 20, 5, 20, 5, ref c);
            AttributeField("DATE", options.Date, 55, 30, 10, 5, ref c);
            DrawingWriter.Insert(paper, tr, c.definition, new Point3d(x, y, 0), 0, "GD_FRAME", c.attributes);
        }

        /// <summary>
        /// Draws at absolute paper coordinates rather than inside a block. The inventory is always
        /// drawn; the approval column only when approval is true.
        /// </summary>
        internal static void AdditionalFields(BlockTableRecord paper, Transaction tr, ObjectId style, bool approval)
        {
            Inventory(paper, tr, style);
            if (!approval) return;
            // The approval column spans x 5 to 20 and y 90 to 155, directly above the inventory,
            // which ends at y 90.
            foreach (double x in new double[] { 5, 10, 15, 20 }) { DrawingWriter.Line(paper, tr, x, 90, x, 155, false, "GD_FRAME"); }
            DrawingWriter.Line(paper, tr, 5, 90, 20, 90, false, "GD_FRAME"); DrawingWriter.Line(paper, tr, 5, 155, 20, 155, false, "GD_FRAME");
            foreach (double y in new double[] { 110, 130, 145 }) { DrawingWriter.Line(paper, tr, 10, y, 20, y, false, "GD_FRAME"); }
            // Rotated by π/2 with a middle-left attachment at y 90.5, so the text runs upward from
            // just above the bottom of the column. Its 65 mm fit width equals the column height of
            // 155 − 90.
            CellLabel(paper, tr, style, "Согласовано", new Point3d(7.5, 90.5, 0), 65, 5, Math.PI / 2, AttachmentPoint.MiddleLeft);
        }
        /// <summary>
        /// Three cells between x 8 and 20, stacked at y 5–30, 30–65 and 65–90. The line at x 13
        /// separates the 8–13 caption strip from the entry strip.
        /// </summary>
        private static void Inventory(BlockTableRecord paper, Transaction tr, ObjectId style)
        {
            foreach (double x in new double[] { 8, 13, 20 }) { DrawingWriter.Line(paper, tr, x, 5, x, 90, false, "GD_FRAME"); }
            foreach (double y in new double[] { 5, 30, 65, 90 }) { DrawingWriter.Line(paper, tr, 8, y, 20, y, false, "GD_FRAME"); }
            string[] names = { "Инв. № подл.", "Подп. и дата", "Взам. инв. №" };
            double[] tops = { 5, 30, 65 };
            double[] heights = { 25, 35, 25 };
            for (int i = 0; i < names.Length; i++)
            {
                // Rotated captions swap the axes: the fit width is the cell height and the fit
                // height is the 5 mm strip. For i = 1 the centre is (10.5, 30 + 35 / 2 = 47.5)
                // with a 35 mm fit width.
                CellLabel(paper, tr, style, names[i], new Point3d(10.5, tops[i] + heights[i] / 2, 0),
                    heights[i], 5, Math.PI / 2, AttachmentPoint.MiddleCenter);
            }
        }

        // Older sheets drew the revision headings as MTEXT inside the form definition.
        // Only a single form definition with a single reference is migrated.
        internal static void AlignLegacyRevisionHeadings(BlockTableRecord paper, Transaction tr)
        {
            // Yields one definition per block reference, so two references to the same form count
            // twice and the migration stops.
            var definitions = paper.Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>()
                .Select(reference => (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead))
                .Where(definition => definition.Name.StartsWith(FormPrefix, StringComparison.Ordinal)).ToList();
            if (definitions.Count != 1) return;
            BlockTableRecord definition = definitions[0];
            // Requires one reference so that changing the shared definition affects only this
            // sheet.
            if (definition.GetBlockReferenceIds(true, true).Count != 1) return;
            var mTextLabels = definition.Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<MText>().ToList();
            var labels = new List<MText>();
            foreach (var heading in RevisionHeadings)
            {
                const double expectedTextHeight = 2.5;
                const double tolerance = 1.0e-8;
                // A legacy heading must match exactly: contents, layer, attachment, position
                // within 1e-8 of its cell centre on the heading row, height 2.5 and zero rotation.
                var matches = mTextLabels.Where(label => label.Contents == @"\W0.85;" + heading.Heading
                        && label.Layer == "GD_TEXT" && label.Attachment == AttachmentPoint.MiddleCenter
                        && label.Location.DistanceTo(new Point3d(heading.CenterX, RevisionRowCenter, 0)) < tolerance
                        && Math.Abs(label.TextHeight - expectedTextHeight) < tolerance && Math.Abs(label.Rotation) < tolerance)
                    .ToList();
                // Any heading without exactly one match leaves the form untouched. The mismatch is
                // logged only when some MText sits on the heading row.
                if (matches.Count != 1)
                {
                    if (mTextLabels.Any(label => Math.Abs(label.Location.Y - RevisionRowCenter) < tolerance))
                        TraceLog.Write("Title.revision.unmatched " + definition.Name + " " + heading.Heading);
                    return;
                }
                labels.Add(matches[0]);
            }
            // The new headings reuse the old labels' style, so all six must share one style.
            ObjectId style = labels[0].TextStyleId;
            if (labels.Any(label => label.TextStyleId != style)) return;
            if (!definition.IsWriteEnabled) definition.UpgradeOpen();
            // New headings are drawn before the old ones are erased. If they overflow,
            // DrawRevisionHeadings removes its own labels and the old MText stays.
            DrawRevisionHeadings(definition, tr, style, out string overflowingHeading);
            if (overflowingHeading != null) return;
            foreach (MText label in labels)
            {
                // The labels were read with read access, so each is upgraded before it is erased.
                label.UpgradeOpen(); label.Erase();
            }
            TraceLog.Write("Title.revision.updated " + definition.Name);
        }

        // Move each heading by the common vertical shift required to center its block
        // at y 32,5.
        private static void DrawRevisionHeadings(BlockTableRecord definition, Transaction tr, ObjectId style, out string overflowingHeading)
        {
            // Each heading becomes DBText with its baseline centred at (CenterX, 32.5). After
            // every heading passes the horizontal fit check, all are shifted by one vertical
            // offset, so they keep a shared baseline.
            var labels = new List<DBText>(); double lowest = double.PositiveInfinity, highest = double.NegativeInfinity; overflowingHeading = null;
            foreach (var heading in RevisionHeadings)
            {
                var center = new Point3d(heading.CenterX, RevisionRowCenter, 0);
                var label = new DBText { Layer = "GD_TEXT", TextStyleId = style,
                    TextString = heading.Heading, Height = TextHeightMm, WidthFactor = 0.85,
                    HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextBase,
                    Position = center, AlignmentPoint = center };
                DrawingWriter.PaperAppearance(label, definition.Database);
                definition.AppendEntity(label); tr.AddNewlyCreatedDBObject(label, true); labels.Add(label);
                // Called after AppendEntity gives the label a database. It recomputes the position
                // from the alignment point, so GeometricExtents reflect where the text really
                // lies.
                label.AdjustAlignment(definition.Database);
                Extents3d extents = label.GeometricExtents;
                double maximumHalfWidth = heading.Width / 2 - CellPaddingMm + FitToleranceMm;
                if (extents.MinPoint.X < heading.CenterX - maximumHalfWidth
                    || extents.MaxPoint.X > heading.CenterX + maximumHalfWidth)
                {
                    TraceLog.Write(string.Format(
                        "Title.revision.noFit {0} [{1:R}, {2:R}] at {3:R}", heading.Heading,
                        extents.MinPoint.X, extents.MaxPoint.X, heading.CenterX));
                    // Stops at the first overflow; later headings are never created.
                    overflowingHeading = heading.Heading; break;
                }
                lowest = Math.Min(lowest, extents.MinPoint.Y); highest = Math.Max(highest, extents.MaxPoint.Y);
            }
            // The combined vertical extent of all headings must fit within 4.51 mm. Otherwise a
            // generic name is reported.
            if (overflowingHeading == null && highest - lowest > 4.51) overflowingHeading = "заголовки изменений";
            if (overflowingHeading != null)
            {
                // Erases every heading created so far, so a failed call leaves the definition with
                // none.
                foreach (DBText label in labels) label.Erase(); return;
            }
            // Centres the overall extent on the row. For example, lowest 31.9 and highest 34.3
            // give a midpoint of 33.1 and an offset of −0.6.
            double offset = RevisionRowCenter - (lowest + highest) / 2;
            Matrix3d transform = Matrix3d.Displacement(new Vector3d(0, offset, 0));
            foreach (DBText label in labels) label.TransformBy(transform);
        }

        /// <summary>
        /// Builds a single-line MText label. It is disposed on failure, since it has not yet been
        /// appended.
        /// </summary>
        private static void CellLabel(BlockTableRecord paper, Transaction tr, ObjectId style, string text, Point3d center,
            double width, double height, double rotation = 0, AttachmentPoint attachment = AttachmentPoint.MiddleCenter)
        {
            var mtext = new MText { Layer = "GD_TEXT", TextStyleId = style };
            DrawingWriter.PaperAppearance(mtext, paper.Database);
            try
            {
                // Attachment and rotation are set after FitCellText, because FitCellText forces
                // MiddleCenter.
                FitCellText(mtext, text, width, height, false, text); mtext.Attachment = attachment; mtext.Rotation = rotation; mtext.Location = center;
            }
            catch { mtext.Dispose(); throw; }
            paper.AppendEntity(mtext); tr.AddNewlyCreatedDBObject(mtext, true);
        }

        private const double FitToleranceMm = 0.01;

        private static void FitCellText(MText mtext, string text, double cellWidth, double cellHeight,
            bool allowWrap, string fieldName)
        {
            // Reserve 1 mm of the cell width and height as margin.
            double textWidth = cellWidth - 1;
            double textHeight = cellHeight - 1;
            // A 1 mm cell dimension leaves no room and throws.
            if (textWidth <= 0 || textHeight <= 0)
                throw new InvalidOperationException("Недопустимые размеры графы " + fieldName);
            // Line breaks are allowed only when wrapping. The check runs on the raw text, before
            // escaping.
            if (!allowWrap && (text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0))
                throw new InvalidOperationException("Графа «" + fieldName + "» должна содержать одну строку.");
            // Escape the complete supplied string before it is embedded in
            // AutoCAD formatting.
            string safeText = DrawingWriter.Escape(text);
            mtext.Width = allowWrap ? textWidth : 0; // 0 disables automatic wrap
            // \W0.85; sets the width factor for all fields. \pxqc; centres wrapped paragraphs and
            // is added only for wrapping, non-empty text.
            mtext.Contents = "\\W0.85;" + (allowWrap && !string.IsNullOrEmpty(text)
                ? "\\pxqc;" + safeText : safeText);
            mtext.Attachment = AttachmentPoint.MiddleCenter;
            mtext.TextHeight = TitleBlock.TextHeightMm;
            // Blank text is not measured and always passes.
            if (string.IsNullOrWhiteSpace(text)) return;
            double actualWidth = mtext.ActualWidth, actualHeight = mtext.ActualHeight;
            // NaN or infinite measurements count as not fitting. For example, a 15 × 10 cell
            // accepts up to 14.01 × 9.01 mm.
            bool fits = !double.IsNaN(actualWidth) && !double.IsInfinity(actualWidth)
                && !double.IsNaN(actualHeight) && !double.IsInfinity(actualHeight)
                && actualWidth <= textWidth + FitToleranceMm
                && actualHeight <= textHeight + FitToleranceMm;
            if (fits) return;
            throw new InvalidOperationException(string.Format(
                "Текст графы «{0}» не помещается в область {1:0.#} × {2:0.#} мм при общей высоте 2,5 мм. Сократите текст.",
                fieldName, textWidth, textHeight));
        }
        /// <summary>
        /// Creates one MText attribute definition centred in its cell. Cells 15 mm or taller wrap
        /// (PROJECT_NAME, OBJECT_NAME, DRAWING_TITLE, ORGANIZATION); DOCUMENT_CODE at 10 mm and the
        /// smaller cells must stay on one line.
        /// </summary>
        private static void AttributeField(string tag, string text, double left, double top, double width, double height, ref Context c)
        {
            TraceLog.Write("Title.field.begin " + tag);
            Point3d center = new Point3d(left + width / 2, top - height / 2, 0);
            var attribute = new AttributeDefinition
            {
                Tag = tag, Prompt = tag, TextStyleId = c.style, Height = TextHeightMm,
                Position = center, TextString = DrawingWriter.Escape(text), Justify = AttachmentPoint.MiddleCenter,
                AlignmentPoint = center, WidthFactor = 1.0, IsMTextAttributeDefinition = true,
                LockPositionInBlock = true, Layer = "GD_TEXT"
            };
            DrawingWriter.PaperAppearance(attribute, c.db);
            // The attribute is appended before its MText is fitted.
            c.definition.AppendEntity(attribute); c.tr.AddNewlyCreatedDBObject(attribute, true);
            // The MText copy is disposed unless it is successfully written back.
            MText mtext = attribute.MTextAttributeDefinition; bool keepMText = false;
            try
            {
            mtext.TextStyleId = c.style; DrawingWriter.PaperAppearance(mtext, c.db);
            bool allowWrap = height >= 15;
            FitCellText(mtext, text, width, height, allowWrap, tag);
            // Keeps the attribute's own height equal to the fitted MText height.
            attribute.Height = mtext.TextHeight;
            mtext.Attachment = AttachmentPoint.MiddleCenter;
            mtext.Location = center;
            // Writing the MText back stores the fitted contents, attachment and location on the
            // attribute.
            attribute.MTextAttributeDefinition = mtext;
            keepMText = true;
            }
            finally { if (!keepMText) mtext.Dispose(); }
            // Only fields that fit are added to the list passed to Insert.
            c.attributes.Add(attribute); TraceLog.Write("Title.field.complete " + tag);
        }


    }
}
