/*
 * Writes and reads the plugin's objects in an AutoCAD drawing database. In model space it keeps
 * preview and manual frames, tagged with XData. In paper space it builds one layout tab per sheet
 * of a layout plan. Generate creates each tab in turn, sets its paper and adds the frame, title
 * block, clipped viewports, match lines, mini index and north marker. SaveLink then stores a link
 * Xrecord on the tab that lists the objects it manages. UpdateLinkedSheet and TryLinkLegacy read
 * or rebuild those links to redraw a whole set in one transaction. The only shared static state is
 * the cached demo font path, guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GeoDraftSheets.Core;
using GeoDraftSheets.UI;
using Microsoft.Win32;
using FontDescriptor = Autodesk.AutoCAD.GraphicsInterface.FontDescriptor;

namespace GeoDraftSheets.Cad;

internal static partial class DrawingWriter
{
    /// <summary>
    /// RegApp is the XData application name written by Tag and read by Kind. The layer names group
    /// the generated entities. Add uses them to decide which entities get forced paper appearance.
    /// Viewports use them to freeze the preview and manual layers.
    /// </summary>
    private const string RegApp = "GEODRAFT", PreviewLayer = "GD_PREVIEW", ManualLayer = "GD_MANUAL", FrameLayer = "GD_FRAME", TextLayer = "GD_TEXT", MatchLayer = "GD_MATCH", ViewportLayer = "GD_VIEWPORT", NorthLayer = "GD_NORTH";
    /// <summary>
    /// GDI entry point that loads a font file. It returns the number of fonts added, and zero on
    /// failure, with the error code kept for Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "AddFontResourceExW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int AddFontResourceExW(string path, uint flags, IntPtr reserved);
    private const string FontRegistryPath = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
    /// <summary>
    /// Either value name counts as an existing registration when CheckDemoFontRegistration looks. A
    /// new registration is written under DemoFontRegistryName only.
    /// </summary>
    private static readonly string[] DemoFontRegistryNames = ["OpenGost Type B TT (TrueType)", "OpenGost Type B TT Regular (TrueType)"];
    private const string DemoFontRegistryName = "OpenGost Type B TT (TrueType)";
    /// <summary>
    /// Upper-case hex SHA-256 digest, without separators, that MatchesDemoFont compares the bundled
    /// font file against.
    /// </summary>
    private const string DemoFontHash = "98B28A48875A8EC4ED87CA0E96F00EEE65A5FF688ACBCDDBB0CFD2AA896D7C51";
    /// <summary>
    /// Key in each layout's extension dictionary. SaveLink writes the link Xrecord under it and
    /// ReadLink looks it up.
    /// </summary>
    private const string LinkKey = "GEODRAFT_SHEETS_V1";
    private static readonly object DemoFontGate = new object();
    /// <summary>
    /// Stays null until ResolveDemoFont succeeds. After that the cached path is returned without
    /// checking the disk again. All access happens under DemoFontGate.
    /// </summary>
    private static string? demoFontPath;
    /// <summary>
    /// Returns the layer id, creating the layer if it is missing. An existing layer is opened for
    /// write and its colour and plot flag are reset to the arguments, so repeated calls update the
    /// layer rather than duplicate it.
    /// </summary>
    private static ObjectId Layer(Database db, Transaction tr, string name, short color = 7, bool plot = true)
    {
        var t = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (t.Has(name))
        {
            var r = (LayerTableRecord)tr.GetObject(t[name], OpenMode.ForWrite);
            r.IsPlottable = plot; r.Color = Color.FromColorIndex(ColorMethod.ByAci, color); return r.ObjectId;
        }
        // The table is upgraded to write only when a record must be added. This way the common
        // case of an existing layer leaves the table open for read.
        t.UpgradeOpen();
        var q = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color), IsPlottable = plot };
        var id = t.Add(q); tr.AddNewlyCreatedDBObject(q, true); return id;
    }
    /// <summary>
    /// Tag attaches XData under RegApp, and AutoCAD rejects XData whose application name is not
    /// registered. So this must run in the same transaction before any Tag call.
    /// </summary>
    private static void Register(Database db, Transaction tr)
    {
        var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (t.Has(RegApp)) return;
        t.UpgradeOpen(); var r = new RegAppTableRecord { Name = RegApp }; t.Add(r); tr.AddNewlyCreatedDBObject(r, true);
    }
    /// <summary>
    /// The entity's Layer must be set before calling Add. Entities on the frame, text, match or
    /// north layers are forced to paper appearance before they are appended. Returns the same
    /// entity so calls can be chained.
    /// </summary>
    private static T Add<T>(BlockTableRecord space, Transaction tr, T entity) where T : Entity
    {
        if (entity.Layer == FrameLayer || entity.Layer == TextLayer || entity.Layer == MatchLayer || entity.Layer == NorthLayer)
            PaperAppearance(entity, space.Database);
        space.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true); return entity;
    }
    /// <summary>
    /// Black RGB colour, continuous linetype at scale 1 and alpha 255 (opaque). The printed look
    /// then does not depend on the layer colour or linetype.
    /// </summary>
    internal static void PaperAppearance(Entity entity, Database db)
    {
        entity.Color = Color.FromRgb(0, 0, 0);
        entity.LinetypeId = db.ContinuousLinetype;
        entity.LinetypeScale = 1;
        entity.Transparency = new Transparency(255);
    }
    /// <summary>
    /// Builds a closed lightweight polyline in XY with zero bulge and width, with vertices in
    /// enumeration order. It is not appended; the caller passes it to Add.
    /// </summary>
    private static Polyline Polygon(IEnumerable<Point2> points, string layer)
    {
        var p = new Polyline { Layer = layer, Closed = true }; int i = 0; foreach (var q in points) p.AddVertexAt(i++, new Point2d(q.X, q.Y), 0, 0, 0); return p;
    }
    /// <summary>
    /// XData layout: the application name, then kind, format name, width in mm and height in mm.
    /// Kind reads index 1, and ReadManualFrames reads indices 2 to 4 to rebuild the PaperFormat.
    /// Any earlier XData for the same application is replaced.
    /// </summary>
    private static void Tag(Entity entity, string kind, Sheet sheet)
    {
        using var xb = new ResultBuffer(new TypedValue(1001, RegApp), new TypedValue(1000, kind), new TypedValue(1000, sheet.Format.Name), new TypedValue(1040, sheet.Format.WidthMm), new TypedValue(1040, sheet.Format.HeightMm));
        entity.XData = xb;
    }
    /// <summary>
    /// Falls back to XData under a second application name. It returns an empty string when neither
    /// is present or when fewer than two values are stored.
    /// </summary>
    private static string Kind(Entity entity)
    {
        using var x = entity.GetXDataForApplication(RegApp) ?? entity.GetXDataForApplication("ACADTOPOPLAN");
        var value = x?.AsArray(); return value == null || value.Length < 2 ? "" : value[1].Value?.ToString() ?? "";
    }

    /// <summary>
    /// The manual layer is created with colour 3 and is not plottable. The frame polygon is tagged
    /// MANUAL together with its format, so ReadManualFrames can rebuild the sheet.
    /// </summary>
    public static void AddManualFrame(Database db, Sheet sheet)
    {
        using var tr = db.TransactionManager.StartTransaction(); Register(db, tr);
        Layer(db, tr, ManualLayer, 3, false);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var pl = Polygon(sheet.Corners, ManualLayer);
        Tag(Add(ms, tr, pl), "MANUAL", sheet);
        tr.Commit();
    }
    /// <summary>
    /// Erases every model-space entity tagged MANUAL. Preview frames and labels are left in place.
    /// </summary>
    public static void ClearManualFrames(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && Kind(e) == "MANUAL") { e.UpgradeOpen(); e.Erase(); }
        tr.Commit();
    }
    /// <summary>
    /// Rebuilds sheets from tagged model-space polylines. Each frame must be a closed,
    /// straight-edged rectangle with four vertices and a +Z normal. Its centre is the midpoint of
    /// diagonal a–c and its angle is the direction of edge a→b. LayoutEngine then recreates the
    /// sheet from that centre and angle. The frame is accepted only if its measured edges equal the
    /// recreated sheet's size within the tolerance.
    /// </summary>
    public static List<Sheet> ReadManualFrames(Database db, LayoutOptions options)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var frames = new List<Polyline>(); var previews = new List<Polyline>();
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline p) { var kind = Kind(p); if (kind == "MANUAL") frames.Add(p); if (kind == "PREVIEW") previews.Add(p); }
        var result = new List<Sheet>();
        // Приоритет у рамок MANUAL; рамки предпросмотра учитываются только при их отсутствии.
        foreach (var p in frames.Count > 0 ? frames : previews)
        {
            using var x = p.GetXDataForApplication(RegApp) ?? p.GetXDataForApplication("ACADTOPOPLAN");
            // Index 2 to 4 of the XData hold the format name and size written by Tag. These checks
            // reject polylines with the wrong vertex count or that are open.
            var v = x.AsArray(); if (v.Length < 5 || p.NumberOfVertices != 4 || !p.Closed) throw new InvalidOperationException("Ручная рамка повреждена. Требуется прямоугольник с четырьмя вершинами.");
            if (!p.Normal.IsEqualTo(Vector3d.ZAxis) || Enumerable.Range(0, 4).Any(i => Math.Abs(p.GetBulgeAt(i)) > 1e-10)) throw new InvalidOperationException("Ручная рамка должна быть прямоугольником из прямых отрезков в плоскости XY с нормалью +Z.");
            var format = new PaperFormat((string)v[2].Value, (double)v[3].Value, (double)v[4].Value);
            var a = p.GetPoint3dAt(0); var b = p.GetPoint3dAt(1); var c = p.GetPoint3dAt(2); var d = p.GetPoint3dAt(3);
            // Vertex 0 to 1 must be the width edge. If the vertices run in another order, the
            // width check below fails.
            var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            var restored = LayoutEngine.CreateManualSheet(new Point2((a.X + c.X) / 2, (a.Y + c.Y) / 2), angle, format, options);
            // Принимается только рамка, совпадающая с рамкой того же алгоритма для выбранного масштаба
            // и резервов листа: она не растягивается и не сдвигается.
            double tolerance = Math.Max(restored.ModelWidth, restored.ModelHeight) * 1e-6;
            if (Math.Abs(a.DistanceTo(b) - restored.ModelWidth) > tolerance ||
                Math.Abs(b.DistanceTo(c) - restored.ModelHeight) > tolerance ||
                Math.Abs((b - a).DotProduct(c - b)) > tolerance * restored.ModelWidth ||
                (a + (c - b)).DistanceTo(d) > tolerance)
                throw new InvalidOperationException("Размер ручной рамки не соответствует масштабу или резервам листа. В версии 0.5.1 верхняя полоса составляет 7 мм для сквозного номера. Пересоздайте старые ручные рамки; не растягивайте их.");
            result.Add(restored);
        }
        return result;
    }

    /// <summary>
    /// Erases the previous preview frames and labels, so repeated previews do not stack. Then it
    /// adds one tagged frame and one number per sheet.
    /// </summary>
    public static void Preview(Database db, LayoutPlan plan)
    {
        using var tr = db.TransactionManager.StartTransaction(); Register(db, tr); Layer(db, tr, PreviewLayer, 4, false);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        foreach (ObjectId id in ms) if (tr.GetObject(id, OpenMode.ForRead) is Entity e && (Kind(e) == "PREVIEW" || Kind(e) == "PREVIEW_LABEL")) { e.UpgradeOpen(); e.Erase(); }
        foreach (var s in plan.Sheets)
        {
            var pl = Polygon(s.Corners, PreviewLayer); Tag(Add(ms, tr, pl), "PREVIEW", s);
            // The label is centred on the sheet and rotated with it. Its height is one eighteenth
            // of the shorter side in model units; a 360 × 240 frame gets a label 13.33 units high.
            // The preview layer is not a paper layer, so Add keeps its colour.
            var t = Add(ms, tr, new DBText { Layer = PreviewLayer, Position = new Point3d(s.Center.X, s.Center.Y, 0), TextString = s.Number.ToString(CultureInfo.InvariantCulture), Height = Math.Min(s.ModelWidth, s.ModelHeight) / 18, Rotation = s.AngleRadians }); Tag(t, "PREVIEW_LABEL", s);
        }
        tr.Commit();
    }

    public static int Generate(Database db, LayoutPlan plan, TopoPlanOptions options)
    {
        // Upper bounds for the sheet count and the starting page number. They are checked before
        // anything in the database changes.
        if (plan.Sheets.Count > 1000) throw new InvalidOperationException("Слишком много листов (максимум 1000).");
        if (options.StartPageNumber is < 1 or > 999000) throw new InvalidOperationException("Начальный сквозной номер должен быть от 1 до 999000.");
        // Angles are normalised in place on the caller's plan before partitioning. The same
        // normalised values are later drawn and saved in the links.
        foreach (var s in plan.Sheets) s.AngleRadians = SheetOrientation.Normalize(s.AngleRadians, options.RestrictNorthRotation);
        var built = SheetPartition.Build(plan.Sheets);
        // A sheet fully covered by others would have no visible region for a viewport, so
        // generation stops here.
        if (built.EmptySheetNumbers.Count > 0) throw new InvalidOperationException("Есть полностью перекрытые рамки. Удалите лишние рамки и рассчитайте раскладку заново.");
        plan.MatchLines = built.MatchLines;
        // The current layout, TileMode and LAYOUTCREATEVIEWPORT are saved. The catch block
        // restores the first two, and the finally block restores the system variable on every
        // exit.
        var lm = LayoutManager.Current; var oldLayout = lm.CurrentLayout; bool oldTiles = db.TileMode;
        object oldVpFlag = Application.GetSystemVariable("LAYOUTCREATEVIEWPORT");
        // Генерация выполняется только в активном чертеже: его редактор переключает пространство листа.
        var activeDocument = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (activeDocument == null || activeDocument.Database != db)
            throw new InvalidOperationException("Генерация должна выполняться в активном чертеже AutoCAD.");

        // One set id is shared by every tab of this run and written into each link.
        // UpdateLinkedSheet uses it to find the members of the set.
        var setId = Guid.NewGuid().ToString("N");
        var created = new List<string>();
        // The total includes the optional index tab. Title blocks therefore show page n of a total
        // that counts the index, and the index tab takes the last number.
        int totalSheets = plan.Sheets.Count + (options.IncludeIndexSheet ? 1 : 0);
        TraceLog.Write("Generate.begin");
        try
        {
            // Turns off automatic viewports for new layouts. RemoveDefaultViewports still clears
            // any that appear.
            Application.SetSystemVariable("LAYOUTCREATEVIEWPORT", 0);
            ObjectId style;
            // Layers and the text style are created and committed in their own transaction before
            // any layout exists. A missing font therefore fails before any tab has been created.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Layer(db, tr, FrameLayer);
                Layer(db, tr, TextLayer);
                Layer(db, tr, MatchLayer);
                Layer(db, tr, ViewportLayer, 7, false);
                Layer(db, tr, NorthLayer);
                Layer(db, tr, PreviewLayer, 4, false);
                Layer(db, tr, ManualLayer, 3, false);
                style = CreateTextStyle(db, tr, options.TitleBlock.FontName);
                tr.Commit();
            }
            TraceLog.Write("Generate.setup.complete");

            // TileMode is turned off before the editor switches to paper space. Each new layout is
            // then activated the same way.
            db.TileMode = false;
            TraceLog.Write("Generate.TileMode.false");
            activeDocument.Editor.SwitchToPaperSpace();
            TraceLog.Write("Generate.paperSpace.active");
            foreach (var sheet in plan.Sheets)
            {
                string name;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Префикс задаёт основу имени; UniqueName добавляет суффикс, если такая вкладка уже есть.
                    name = UniqueName(db, tr, options.LayoutPrefix + sheet.Number.ToString("D3"));
                }
                TraceLog.Write("Sheet." + sheet.Number + ".create");
                // The layout is created through LayoutManager outside any transaction and made
                // current. Only then is its paper space edited. Its name is recorded right away so
                // cleanup can delete it if a later step fails.
                var layoutId = lm.CreateLayout(name);
                created.Add(name);
                lm.CurrentLayout = name;
                activeDocument.Editor.SwitchToPaperSpace();
                TraceLog.Write("Sheet." + sheet.Number + ".activated");
                var viewportIds = new List<ObjectId>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForWrite);
                    // The paper must be configured before drawing, because the frame and title
                    // block use the same millimetre sizes.
                    ConfigurePaper(layout, sheet.Format.WidthMm, sheet.Format.HeightMm);
                    TraceLog.Write("Sheet." + sheet.Number + ".paper.configured");
                    var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                    RemoveDefaultViewports(layout, paper, tr);
                    Frame(db, paper, tr, style, sheet.Format, options, sheet.Number);
                    // The title block sits 190 mm left of the right paper edge and 5 mm up. On an
                    // A3 sheet 420 mm wide that puts it at x = 230, the same place the index tab
                    // uses.
                    TitleBlock.Draw(db, paper, tr, style, options.TitleBlock,
                        sheet.Format.WidthMm - 190, 5,
                        sheet.Number, totalSheets, options.ScaleDenominator);
                    TraceLog.Write("Sheet." + sheet.Number + ".title.complete");

                    // This snapshot is taken after the frame and title block are drawn. Everything
                    // added afterwards is saved as managed: viewports, clips, match lines, mini
                    // index and north marker. UpdateLinkedSheet erases and redraws only those,
                    // keeping the frame and title block.
                    var preservedTitleItems = new HashSet<ObjectId>(paper.Cast<ObjectId>());
                    // Каждая видимая область листа получает свой видовой экран с подрезкой по контуру.
                    double pagePerModel = options.MillimetersPerDrawingUnit / options.ScaleDenominator;
                    double width = sheet.ModelWidth * pagePerModel, height = sheet.ModelHeight * pagePerModel;
                    // Each contour of the sheet's visible region gets its own viewport. All of
                    // them have the same view settings and differ only in the clip polyline.
                    var clipContours = ViewportContours.Build(built.VisibleRegions[sheet.Number]);
                    for (int viewportIndex = 0; viewportIndex < clipContours.Count; viewportIndex++)
                    {
                        // Контур видимой области переводится из координат модели в миллиметры листа.
                        var clip = Add(paper, tr, Polygon(clipContours[viewportIndex].Select(p => ToPaper(p, sheet, options)), ViewportLayer));
                        var vp = new Viewport();
                        vp.SetDatabaseDefaults(db);
                        Add(paper, tr, vp);
                        viewportIds.Add(vp.ObjectId);
                        vp.Layer = ViewportLayer;
                        // The map rectangle starts 20 mm from the left edge and 12 mm below the
                        // top edge. ToPaper uses the same offsets, so the clip contours line up
                        // with the view.
                        vp.CenterPoint = new Point3d(20 + width / 2, sheet.Format.HeightMm - 12 - height / 2, 0);
                        vp.Width = width; vp.Height = height;
                        vp.ViewDirection = Vector3d.ZAxis;
                        // The view target is the sheet centre and the twist is minus the sheet
                        // angle, so the rotated sheet appears upright on paper. ViewHeight and
                        // CustomScale together fix the scale at pagePerModel.
                        vp.ViewTarget = new Point3d(sheet.Center.X, sheet.Center.Y, 0);
                        vp.ViewCenter = Point2d.Origin;
                        vp.TwistAngle = -sheet.AngleRadians;
                        vp.ViewHeight = sheet.ModelHeight;
                        vp.CustomScale = options.MillimetersPerDrawingUnit / options.ScaleDenominator;
                        // The clip polyline has already been added to the database above, because
                        // a viewport can only reference a database-resident clip entity.
                        vp.NonRectClipEntityId = clip.ObjectId; vp.NonRectClipOn = true;
                        // Слои предпросмотра и ручных рамок замораживаются в видовом экране.
                        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        vp.FreezeLayersInViewport(new ObjectIdCollection(new[] { layers[PreviewLayer], layers[ManualLayer] }).GetEnumerator());
                    }
                    TraceLog.Write("Sheet." + sheet.Number + ".viewport.created");

                    // These run after the viewports exist and use the same visible regions. Each
                    // of them adds entities that fall outside preservedTitleItems and are
                    // therefore recorded as managed.
                    DrawMatchLines(paper, tr, plan, sheet, options, style, built.VisibleRegions[sheet.Number]);
                    DrawMiniIndex(paper, tr, plan, sheet, style);
                    DrawNorth(db, paper, tr, sheet, options, style, built.VisibleRegions[sheet.Number]);
                    SaveLink(layout, tr, setId, totalSheets, sheet, options, style,
                        paper.Cast<ObjectId>().Where(id => !preservedTitleItems.Contains(id)));

                    tr.Commit();
                }
                TraceLog.Write("Sheet." + sheet.Number + ".transaction.disposed");

                // Видовые экраны включаются и блокируются в отдельной транзакции.
                activeDocument.Editor.SwitchToPaperSpace();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId vid in viewportIds)
                    {
                        var vp = (Viewport)tr.GetObject(vid, OpenMode.ForWrite);
                        TraceLog.Write("Sheet." + sheet.Number + ".viewport.GridOn.begin");
                        vp.GridOn = false;
                        TraceLog.Write("Sheet." + sheet.Number + ".viewport.GridOn.complete");
                        TraceLog.Write("Sheet." + sheet.Number + ".viewport.On.begin");
                        vp.On = true;
                        TraceLog.Write("Sheet." + sheet.Number + ".viewport.On.complete");
                        TraceLog.Write("Sheet." + sheet.Number + ".viewport.Locked.begin");
                        vp.Locked = true;
                    }
                    TraceLog.Write("Sheet." + sheet.Number + ".viewport.Locked.complete");
                    tr.Commit();
                }
                TraceLog.Write("Sheet." + sheet.Number + ".viewport.enableTransaction.disposed");
            }

            // The index tab follows the same steps as a sheet: unique name, create, activate,
            // configure and draw. It uses fixed A3 landscape paper and no viewports.
            if (options.IncludeIndexSheet)
            {
                // Схема всех листов выводится на отдельной вкладке формата A3.
                string indexName;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    indexName = UniqueName(db, tr, options.LayoutPrefix + "Схема");
                }
                var indexId = lm.CreateLayout(indexName); created.Add(indexName);
                lm.CurrentLayout = indexName;
                activeDocument.Editor.SwitchToPaperSpace();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)tr.GetObject(indexId, OpenMode.ForWrite);
                    ConfigurePaper(layout, 420, 297);
                    var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                    RemoveDefaultViewports(layout, paper, tr);
                    // The frame and title block get totalSheets as their page number, which makes
                    // the index the last page. The title block has no scale value.
                    Frame(db, paper, tr, style, new PaperFormat("A3", 420, 297), options, totalSheets);
                    TitleBlock.Draw(db, paper, tr, style, options.TitleBlock, 230, 5, totalSheets, totalSheets, null, "Схема расположения листов");
                    // Same snapshot technique as for map sheets. Only the index drawing added
                    // after it is recorded as managed.
                    var indexPreservedTitleItems = new HashSet<ObjectId>(paper.Cast<ObjectId>());
                    DrawIndex(paper, tr, plan, style);
                    SaveLink(layout, tr, setId, totalSheets, null, options, style,
                        paper.Cast<ObjectId>().Where(item => !indexPreservedTitleItems.Contains(item)));
                    tr.Commit();
                }
                TraceLog.Write("Index.transaction.disposed");
            }

            lm.CurrentLayout = oldLayout;
            db.TileMode = oldTiles;
            TraceLog.Write("Generate.complete");
            // The count covers every tab created, including the index tab.
            return created.Count;
        }
        catch (Exception ex)
        {
            TraceLog.Write("Generate.failed " + ex.GetType().Name + " " + ex.Message);
            // Each restore step runs in its own try block so one failure does not skip the others.
            // Tabs are then deleted newest first. The original exception is rethrown with its
            // stack trace intact.
            try { lm.CurrentLayout = oldLayout; } catch { }
            try { db.TileMode = oldTiles; } catch { }
            foreach (var name in created.AsEnumerable().Reverse())
            {
                // При ошибке созданные вкладки удаляются в обратном порядке.
                try { if (lm.LayoutExists(name)) lm.DeleteLayout(name); } catch { }
            }
            TraceLog.Write("Generate.cleanup.complete");
            throw;
        }
        finally
        {
            Application.SetSystemVariable("LAYOUTCREATEVIEWPORT", oldVpFlag);
        }
    }

    private static void RemoveDefaultViewports(Layout layout, BlockTableRecord paper, Transaction tr)
    {
        // Первый видовой экран вкладки — общий экран пространства листа, он сохраняется;
        // остальные видовые экраны, созданные AutoCAD, удаляются.
        var collection = layout.GetViewports();
        // When the layout reports no viewports, keptViewport is null and every Viewport in paper
        // space is erased.
        var keptViewport = collection.Count == 0 ? ObjectId.Null : collection[0];
        foreach (ObjectId id in paper)
        {
            if (id == keptViewport) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is Viewport vp) { vp.UpgradeOpen(); vp.Erase(); }
        }
    }

    /// <summary>
    /// Replaces characters that are not allowed in layout names with '_'. It trims the name, uses a
    /// fixed default when the result is empty, and cuts it to 100 characters. Then it appends _2,
    /// _3 and so on until the layout dictionary has no such name. Example: with "TP001" and
    /// "TP001_2" taken, it returns "TP001_3".
    /// </summary>
    private static string UniqueName(Database db, Transaction tr, string proposed)
    {
        foreach (var c in "<>/\\\":;?*|=") proposed = proposed.Replace(c, '_');
        proposed = proposed.Trim(); if (proposed.Length == 0) proposed = "ТП"; if (proposed.Length > 100) proposed = proposed.Substring(0, 100);
        var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        string n = proposed;
        int k = 2;
        while (dict.Contains(n)) n = proposed + "_" + (k++);
        return n;
    }

    /// <summary>
    /// Looks for the plotter configuration first in Resources next to the assembly, then in
    /// Resources one folder up. The first file that exists wins, and the lookup is repeated on
    /// every access.
    /// </summary>
    internal static string PlotterPath => new[]
    {
        Path.Combine(Path.GetDirectoryName(typeof(DrawingWriter).Assembly.Location)!, "Resources", "Plotters", "GeoDraft PDF.pc3"),
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(DrawingWriter).Assembly.Location)!, "..", "Resources", "Plotters", "GeoDraft PDF.pc3"))
    }.FirstOrDefault(File.Exists) ?? throw new InvalidOperationException("Не найден GeoDraft PDF.pc3. Переустановите полный комплект плагина.");

    /// <summary>
    /// Puts the GeoDraft PDF device on the layout and picks media matching the sheet with zero
    /// printable margins. It then fixes layout plot type, 1:1 scale, zero origin, plot styles and
    /// lineweights. Frames and viewports are drawn in paper millimetres, so 1:1 keeps the printed
    /// size equal to the drawn size.
    /// </summary>
    internal static void ConfigurePaper(Layout layout, double width, double height)
    {
        var v = PlotSettingsValidator.Current;
        // EnsureInstalled returns the configuration name passed to SetPlotConfigurationName. Each
        // call ensures the plotter file is installed before it is used.
        string config = PlotterDeployment.EnsureInstalled(PlotterPath);
        // Plotter services must be initialized before dependent media, layout and rotation queries.
        v.RefreshLists(layout);
        v.SetPlotConfigurationName(layout, config, null);
        // The lists are refreshed again after the device changes, so the media names below come
        // from the new device.
        v.RefreshLists(layout);
        v.SetPlotPaperUnits(layout, PlotPaperUnit.Millimeters);
        string? media = null;
        PlotRotation rotation = PlotRotation.Degrees000;
        // Media with any margin over 0.01 mm are skipped. A later match replaces an earlier one
        // unless the name starts with UserDefinedMetric, which ends the scan. Example: for a 420 ×
        // 297 sheet, media reported as 297 × 420 match with 90° rotation.
        foreach (string m in v.GetCanonicalMediaNameList(layout))
        {
            v.SetCanonicalMediaName(layout, m);
            var paper = layout.PlotPaperSize;
            var margins = layout.PlotPaperMargins;
            if (Math.Abs(margins.MinPoint.X) > .01 || Math.Abs(margins.MinPoint.Y) > .01 ||
                Math.Abs(margins.MaxPoint.X) > .01 || Math.Abs(margins.MaxPoint.Y) > .01) continue;
            // Portrait sheets are sometimes exposed by AutoCAD as reversed custom media whose
            // horizontal PaperOrientation already performs the rotation. Never combine such media with
            // PlotRotation.Degrees090, otherwise the strip would be rotated twice.
            if (Math.Abs(paper.X - width) < .1 && Math.Abs(paper.Y - height) < .1)
            {
                media = m;
                rotation = PlotRotation.Degrees000;
                if (m.StartsWith("UserDefinedMetric", StringComparison.OrdinalIgnoreCase)) break;
            }
            else if (Math.Abs(paper.Y - width) < .1 && Math.Abs(paper.X - height) < .1)
            {
                media = m;
                rotation = PlotRotation.Degrees090;
                if (m.StartsWith("UserDefinedMetric", StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        if (media == null) throw new InvalidOperationException($"В GeoDraft PDF.pc3 нет бумаги {width} × {height} мм. Проверьте комплект PC3/PMP.");
        v.SetCanonicalMediaName(layout, media);
        v.SetPlotRotation(layout, rotation);
        // Margins are checked again after the chosen media and rotation are applied. A format that
        // only reaches zero margins before rotation is refused.
        var rotatedMargins = layout.PlotPaperMargins;
        if (Math.Abs(rotatedMargins.MinPoint.X) > .01 ||
            Math.Abs(rotatedMargins.MinPoint.Y) > .01 ||
            Math.Abs(rotatedMargins.MaxPoint.X) > .01 ||
            Math.Abs(rotatedMargins.MaxPoint.Y) > .01)
            throw new InvalidOperationException($"Формат {width} × {height} мм имеет непечатаемые поля. Проверьте комплект GeoDraft PDF.pc3/PMP.");
        v.SetPlotType(layout, PlotType.Layout);
        v.SetUseStandardScale(layout, true);
        v.SetStdScaleType(layout, StdScaleType.StdScale1To1);
        v.SetPlotOrigin(layout, Point2d.Origin);
        layout.PlotPlotStyles = true;
        layout.PrintLineweights = true;
    }

    // Шрифт ГОСТ обязателен: плагин не подбирает запасной шрифт,
    // чтобы оформление не менялось между рабочими станциями.
    private static ObjectId CreateTextStyle(Database db, Transaction tr, string fontName)
    {
        // The name must be non-blank and end in .shx or .ttf. The bundled demo file name, in any
        // letter case, goes through ResolveDemoFont. Any other name is resolved by FindFile, and
        // any failure there, including an empty result, becomes one InvalidOperationException.
        if (string.IsNullOrWhiteSpace(fontName))
            throw new InvalidOperationException("Укажите установленный шрифт ГОСТ, например OpenGostTypeB-Regular.ttf.");
        if (!(fontName.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) || fontName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Укажите имя файла шрифта с расширением .shx или .ttf.");
        string file;
        bool bundledDemoFont = string.Equals(fontName, "OpenGostTypeB-Regular.ttf", StringComparison.OrdinalIgnoreCase);
        if (bundledDemoFont)
        {
            fontName = "OpenGostTypeB-Regular.ttf";
            file = ResolveDemoFont();
        }
        else
        {
            try
            {
                // Accept a bare font file as configured by the user, a fully-qualified path, or an installed
                // AutoCAD font-map/support-path member; do not guess another typeface if resolution fails.
                file = HostApplicationServices.Current.FindFile(fontName, db, FindFileHint.FontFile);
                if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("Font path is empty");
            }
            catch
            {
                throw new InvalidOperationException($"Не найден шрифт {fontName}. Установите лицензированный шрифт или укажите доступный файл.");
            }
        }
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // Example: "gost.shx" gives the style name "GD_gostshx". An existing style with that name
        // is returned unchanged, without comparing its font file.
        string styleName = "GD_" + new string(fontName.Where(char.IsLetterOrDigit).ToArray());
        if (table.Has(styleName)) return table[styleName];
        table.UpgradeOpen();
        var rec = new TextStyleTableRecord
        {
            Name = styleName,
            TextSize = 0,
            XScale = 1,
            ObliquingAngle = 0,
            FileName = file
        };
        if (bundledDemoFont)
            // AddFontResource has registered the OpenGost family in this process; the style refers to it
            // by its Windows name. Code page 204 is Cyrillic.
            rec.Font = new FontDescriptor("OpenGost Type B TT", false, false, 204, 0);
        else if (string.Equals(Path.GetFileName(fontName), "GOST_Common Italic.ttf", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(Path.GetFileName(fontName), "GOST Common Italic.ttf", StringComparison.OrdinalIgnoreCase))
            rec.Font = new FontDescriptor("GOST Common", false, true, 204, 0);
        var id = table.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    // Комплектный демонстрационный шрифт подключается только при совпадении SHA-256. Если он ещё не
    // зарегистрирован, файл копируется и регистрируется в профиле пользователя Windows.
    private static string ResolveDemoFont()
    {
        // Serialises callers and caches the result for the process. The steps are: check the
        // bundled file's hash, reuse a verified registration from the user or machine hive, or
        // else copy the file into the per-user fonts folder and register it there. The font is
        // then loaded for the session. The listed I/O, registry and Win32 errors are wrapped with
        // installation advice.
        lock (DemoFontGate)
        {
            if (demoFontPath is not null) return demoFontPath;
            string source = Path.Combine(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(DrawingWriter).Assembly.Location)!, "..", "Resources", "Fonts")),
                "OpenGostTypeB-Regular.ttf");
            try
            {
                if (!MatchesDemoFont(source)) throw new InvalidDataException("Комплектный TTF отсутствует или изменён. Переустановите демоверсию из исходного пакета.");
                string localFonts = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(localFonts)) throw new IOException("Не удалось определить профиль Windows.");
                string resources = Path.Combine(localFonts, "Microsoft", "Windows", "Fonts");
                string machineFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                string? userFile = CheckDemoFontRegistration(Registry.CurrentUser, resources);
                string? machineFile = CheckDemoFontRegistration(Registry.LocalMachine, machineFonts);
                // A registration in the current user's hive is preferred over one in the machine
                // hive.
                string? registeredFile = userFile ?? machineFile;
                string file = registeredFile ?? Path.Combine(resources, "OpenGostTypeB-Regular.ttf");
                if (registeredFile is null)
                {
                    Directory.CreateDirectory(resources);
                    if (!File.Exists(file))
                    {
                        try
                        {
                            // The copy never overwrites an existing file. If another process
                            // creates the file between the check and the copy, that IOException is
                            // ignored and the hash check below decides whether the file is
                            // acceptable.
                            File.Copy(source, file, overwrite: false);
                        }
                        catch (IOException) when (File.Exists(file))
                        {
                        }
                    }
                    // A same-named file with different content is kept and not replaced, so setup
                    // stops with an error.
                    if (!MatchesDemoFont(file)) throw new IOException("Существующий файл с именем OpenGostTypeB-Regular.ttf отличается от комплектного.");
                    using var fontKey = Registry.CurrentUser.CreateSubKey(FontRegistryPath, true)
                        ?? throw new IOException("Недоступна установка шрифтов в профиле Windows.");
                    // The registration is read again once the key is open. If a verified value has
                    // appeared in the meantime, its path replaces the default file path.
                    file = CheckDemoFontRegistration(Registry.CurrentUser, resources) ?? file;
                    // A value is written only when absent, so an existing value is not
                    // overwritten. The stored value is the full path of the copied file.
                    if (fontKey.GetValue(DemoFontRegistryName) is null)
                        fontKey.SetValue(DemoFontRegistryName, file, RegistryValueKind.String);
                }
                if (AddFontResourceExW(file, 0, IntPtr.Zero) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                TraceLog.Write("DemoFont.loaded " + file);
                // The path is cached only after loading succeeds. A failure leaves the cache null,
                // so the next call tries again.
                return demoFontPath = file;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or Win32Exception or ArgumentException)
            {
                throw new InvalidOperationException($"Не удалось подключить OpenGost Type B TT. {ex.Message} Если файл из комплекта доступен, откройте его и выберите «Установить», затем перезапустите AutoCAD. Файл: {source}", ex);
            }
        }
    }

    /// <summary>
    /// Returns the verified file path registered in this hive, or null when the key or both values
    /// are absent. Relative values are resolved against the given folder. A non-string or blank
    /// value, or a file whose hash differs, throws instead of being replaced. If both names are
    /// valid, the second one wins.
    /// </summary>
    private static string? CheckDemoFontRegistration(RegistryKey hive, string folder)
    {
        using var fonts = hive.OpenSubKey(FontRegistryPath);
        string? found = null;
        foreach (string name in DemoFontRegistryNames)
        {
            object? value = fonts?.GetValue(name);
            if (value is null) continue;
            if (value is not string path || string.IsNullOrWhiteSpace(path)) throw new IOException("Регистрация существующего OpenGost Type B TT имеет неизвестный формат.");
            string registered = Path.IsPathRooted(path) ? path : Path.Combine(folder, path);
            if (!MatchesDemoFont(registered)) throw new IOException($"Уже зарегистрирован другой файл семейства OpenGost Type B TT: {registered}. Он сохранён.");
            found = registered;
        }
        return found;
    }

    private static bool MatchesDemoFont(string path)
    {
        // A missing file, or one over 1 MiB, returns false without hashing. Otherwise the whole
        // file is hashed, formatted as upper-case hex without dashes, and compared exactly.
        if (!File.Exists(path) || new FileInfo(path).Length > 1024 * 1024) return false;
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == DemoFontHash;
    }

    /// <summary>
    /// Writes wrapping MText anchored at its top-left corner with a default height of 2.5 mm. It
    /// goes on the text layer, so Add applies black paper appearance. The text is escaped so user
    /// input cannot inject MText formatting codes.
    /// </summary>
    internal static void Text(BlockTableRecord paper, Transaction tr, ObjectId style,
        string text, double x, double y, double width, double height = 2.5)
    {
        Add(paper, tr, new MText
        {
            Layer = TextLayer,
            TextStyleId = style,
            Location = new Point3d(x, y, 0),
            TextHeight = height,
            Width = width,
            Contents = Escape(text),
            Attachment = AttachmentPoint.TopLeft
        });
    }
    /// <summary>
    /// Backslashes are doubled first so the escapes added afterwards are not escaped again. CRLF is
    /// replaced before LF so a Windows line break becomes a single paragraph break. Example: a{b}
    /// CRLF c becomes a\{b\}\Pc, and null becomes an empty string.
    /// </summary>
    internal static string Escape(string value) => (value ?? "").Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}").Replace("\r\n", "\\P").Replace("\n", "\\P");
    /// <summary>
    /// Lineweight is 0.50 mm when heavy and 0.25 mm otherwise. The default layer is the frame
    /// layer, so the line gets paper appearance.
    /// </summary>
    internal static void Line(BlockTableRecord paper, Transaction tr, double x1, double y1,
        double x2, double y2, bool heavy = false, string layer = FrameLayer) => Add(paper, tr, new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)) { Layer = layer, LineWeight = heavy ? LineWeight.LineWeight050 : LineWeight.LineWeight025 });

    /// <summary>
    /// Rotates the point's offset from the sheet centre by minus the sheet angle, scales it, and
    /// moves it to the map rectangle centre on paper. Example: angle 0, factor 2, sheet 180 × 120,
    /// page height 297; an offset of (10, 5) maps to x = 20 + 180 + 20 = 220 and y = 297 − 12 − 120
    /// + 10 = 175.
    /// </summary>
    private static Point2 ToPaper(Point2 point, Sheet sheet, TopoPlanOptions options)
    {
        double c = Math.Cos(sheet.AngleRadians), s = Math.Sin(sheet.AngleRadians);
        double dx = point.X - sheet.Center.X, dy = point.Y - sheet.Center.Y;
        double factor = options.MillimetersPerDrawingUnit / options.ScaleDenominator;
        return new Point2(20 + sheet.ModelWidth * factor / 2 + (dx * c + dy * s) * factor,
            sheet.Format.HeightMm - 12 - sheet.ModelHeight * factor / 2 + (-dx * s + dy * c) * factor);
    }
    /// <summary>
    /// Draws this sheet's shared boundaries as dashed lines, plus one caption per neighbouring
    /// sheet. The caption is placed outside the viewport regions, away from the title block, stamp
    /// strip, corner box, mini index and frame lines. Each placed caption and its leader become
    /// obstacles for the next one, so the order of neighbours affects the layout.
    /// </summary>
    private static void DrawMatchLines(BlockTableRecord paper, Transaction tr,
        LayoutPlan plan, Sheet sheet, TopoPlanOptions options, ObjectId style,
        List<List<Point2>> modelRegions)
    {
        // Match lines touching this sheet are converted to paper millimetres and tagged with the
        // other sheet's number. Segments no longer than MatchLabelLayout.MinimumSegmentLengthMm
        // are dropped both for dashing and for captions.
        var segments = plan.MatchLines
            .Where(m => m.SheetA == sheet.Number || m.SheetB == sheet.Number)
            .Select(m => (neighbour: m.SheetA == sheet.Number ? m.SheetB : m.SheetA,
                segment: new MatchLabelSegment(ToPaper(m.Start, sheet, options), ToPaper(m.End, sheet, options))))
            .Where(m => (m.segment.End - m.segment.Start).Length > MatchLabelLayout.MinimumSegmentLengthMm).ToList();
        static List<Point2> Box(double left, double bottom, double right, double top)
            => Geometry.Rectangle(new Point2((left + right) / 2, (bottom + top) / 2), right - left, top - bottom, 0);
        void Leader(MatchLabelPlacement labelPlacement)
        {
            for (int li = 1; li < labelPlacement.LeaderPoints.Count; li++)
            {
                var from = labelPlacement.LeaderPoints[li - 1];
                var to = labelPlacement.LeaderPoints[li];
                Line(paper, tr, from.X, from.Y, to.X, to.Y, false, TextLayer);
            }
        }
        foreach (var item in segments)
        {
            var a = item.segment.Start; var b = item.segment.End; double l = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
            // Dashes are 4 mm long with 2 mm gaps, and the last dash is cut at the end of the
            // segment. Example: a 15 mm segment gives dashes 0–4, 6–10 and 12–15.
            for (double a0 = 0; a0 < l; a0 += 6)
            {
                double b0 = Math.Min(l, a0 + 4);
                Line(paper, tr, a.X + (b.X - a.X) * a0 / l, a.Y + (b.Y - a.Y) * a0 / l,
                    a.X + (b.X - a.X) * b0 / l, a.Y + (b.Y - a.Y) * b0 / l, false, MatchLayer);
            }
        }
        var viewportRegions = modelRegions.Select(region => region.Select(p => ToPaper(p, sheet, options)).ToList()).ToList();
        // Sheets under 300 mm wide put the mini index in a band above the title block. Wider
        // sheets put it to the left of the title block. These boxes match the coordinates
        // DrawMiniIndex uses.
        bool compactSheet = sheet.Format.WidthMm < 300;
        var occupied = new List<List<Point2>>
        {
            Box(sheet.Format.WidthMm - 190, 5, sheet.Format.WidthMm - 5, 60),
            Box(options.IncludeApprovalStamp ? 5 : 8, 5, 20, options.IncludeApprovalStamp ? 155 : 90),
            Box(sheet.Format.WidthMm - 15.4, sheet.Format.HeightMm - 12.4, sheet.Format.WidthMm - 4.6, sheet.Format.HeightMm - 4.6),
            compactSheet ? Box(22, 60, sheet.Format.WidthMm - 7, 90) : Box(22, 8, sheet.Format.WidthMm - 195, 57),
            Box(sheet.Format.WidthMm - 55, .5, sheet.Format.WidthMm - 5, 5),
            Box(19.6, 4.6, 20.4, sheet.Format.HeightMm - 4.6),
            Box(sheet.Format.WidthMm - 5.4, 4.6, sheet.Format.WidthMm - 4.6, sheet.Format.HeightMm - 4.6),
            Box(19.6, 4.6, sheet.Format.WidthMm - 4.6, 5.4),
            Box(19.6, sheet.Format.HeightMm - 5.4, sheet.Format.WidthMm - 4.6, sheet.Format.HeightMm - 4.6)
        };
        foreach (var group in segments.GroupBy(m => m.neighbour))
        {
            string label = "Линия совмещения с листом " + group.Key;
            // This MText is never added to the database; it is only used to measure the caption.
            // 0.6 mm of padding is added to each size.
            using var estimate = new MText { TextStyleId = style, TextHeight = 2.5, Width = 0, Contents = label };
            var placement = MatchLabelLayout.TryPlace(group.Select(m => m.segment).ToList(), viewportRegions, occupied,
                sheet.Format.WidthMm, sheet.Format.HeightMm, estimate.ActualWidth + .6, estimate.ActualHeight + .6);
            if (placement == null)
            {
                string numberOnly = group.Key.ToString(CultureInfo.InvariantCulture);
                using var numberEstimate = new MText { TextStyleId = style, TextHeight = 2.5, Width = 0, Contents = numberOnly };
                // The circle radius is half the diagonal of the number's text box plus 0.25 mm.
                // Example: a number 2 mm wide and 2.5 mm high gives √10.25 / 2 + 0.25 ≈ 1.85 mm.
                double circleRadius = Math.Sqrt(Math.Pow(numberEstimate.ActualWidth, 2) + Math.Pow(numberEstimate.ActualHeight, 2)) / 2 + .25;
                MatchLabelPlacement numberedCaption = default!;
                // This fallback places a circled neighbour number with its own leader, and still
                // returns a placement for the full caption drawn below. Both sets of corners and
                // leaders are then added to the obstacles.
                placement = MatchLabelLayout.TryPlaceNumberedCaption(
                    group.Select(m => m.segment).ToList(), viewportRegions, occupied, sheet.Format.WidthMm, sheet.Format.HeightMm,
                    estimate.ActualWidth + .6, estimate.ActualHeight + .6, 2 * circleRadius + .2, out numberedCaption);
                if (placement != null)
                {
                    Leader(numberedCaption);
                    var numberEnd = numberedCaption.LeaderPoints.Last();
                    var d = numberEnd - numberedCaption.Center;
                    // The connecting line runs from the number leader's last point to the point on
                    // the circle facing it, so it stops at the circle edge.
                    var circleStart = numberedCaption.Center + d * (circleRadius / d.Length);
                    Line(paper, tr, numberEnd.X, numberEnd.Y, circleStart.X, circleStart.Y, false, TextLayer);
                    DrawMatchNumber(paper, tr, style, numberOnly, numberedCaption.Center, circleRadius);
                    occupied.Add(numberedCaption.Corners);
                    occupied.AddRange(numberedCaption.LeaderObstacles);
                }
            }
            // Если снаружи видового экрана нет места для подписи, генерация прерывается,
            // чтобы подпись не легла на карту.
            if (placement == null)
                throw new InvalidOperationException($"Лист {sheet.Number}: снаружи видового экрана нет места для подписи совмещения с листом {group.Key}. Измените положение рамок и рассчитайте заново.");
            Leader(placement);
            var text = new MText { Layer = TextLayer, TextStyleId = style, TextHeight = 2.5, Width = 0, Contents = label, Attachment = AttachmentPoint.MiddleCenter, Rotation = placement.AngleRadians };
            text.Location = new Point3d(placement.Center.X, placement.Center.Y, 0);
            Add(paper, tr, text);
            occupied.Add(placement.Corners);
            occupied.AddRange(placement.LeaderObstacles);
        }
    }
    /// <summary>
    /// The mini index always shows the current sheet and up to two others. Neighbours come first,
    /// then nearer sheets, then lower numbers. More sheets are added one at a time, up to six in
    /// all, as long as the scale stays at least 75 % of the starting scale and every number still
    /// fits.
    /// </summary>
    private static void DrawMiniIndex(BlockTableRecord paper, Transaction tr,
        LayoutPlan plan, Sheet current, ObjectId style)
    {
        bool compactSheet = current.Format.WidthMm < 300;
        const double indexLeft = 22;
        double indexRight = compactSheet ? current.Format.WidthMm - 7 : current.Format.WidthMm - 195;
        double titleY = compactSheet ? 85.5 : 55;
        double indexBottom = compactSheet ? 66 : 14;
        double indexTop = compactSheet ? 82 : 48;
        double subtitleY = compactSheet ? 63 : 11;
        var neighbours = new HashSet<int>(plan.MatchLines
            .Where(m => m.SheetA == current.Number || m.SheetB == current.Number)
            .Select(m => m.SheetA == current.Number ? m.SheetB : m.SheetA));
        var included = plan.Sheets.Where(s => s.Number != current.Number)
            .OrderBy(s => neighbours.Contains(s.Number) ? 0 : 1)
            .ThenBy(s => (s.Center - current.Center).Length)
            .ThenBy(s => s.Number)
            .ToList();
        var source = new List<Sheet> { current };
        source.AddRange(included.Take(2));
        // Radii are measured once for every sheet in the plan, because each placement attempt
        // looks them up again.
        var indexRadius = plan.Sheets.ToDictionary(s => s.Number, s => IndexNumberRadius(style, s.Number));
        // The current sheet is placed first, then larger circles before smaller ones. Each sheet
        // takes its first candidate that fits. If any sheet cannot be placed, the whole attempt
        // returns null.
        List<IndexLabelPlacement>? PlaceIndexNumbers(IReadOnlyList<Sheet> sheets, IndexTransform transform)
        {
            var centers = sheets.ToDictionary(s => s.Number, s => transform.Map(s.Center));
            var placed = new List<IndexLabelPlacement>();
            foreach (var entry in sheets.OrderBy(s => s.Number == current.Number ? 0 : 1).ThenByDescending(s => indexRadius[s.Number]))
            {
                var anchor = centers[entry.Number]; double r = indexRadius[entry.Number];
                Point2? label = null;
                foreach (var candidate in IndexLabelCandidates(anchor, r, indexLeft, indexBottom, indexRight, indexTop))
                    if (IndexLabelFits(candidate, anchor, r, placed, centers, entry.Number, indexLeft, indexBottom, indexRight, indexTop))
                    { label = candidate; break; }
                if (label == null) return null;
                placed.Add(new IndexLabelPlacement(entry.Number, anchor, label.Value, r));
            }
            return placed;
        }
        var bestMapping = IndexTransform.Create(source,
            indexLeft, indexBottom, indexRight, indexTop, 1);
        double referenceScale = bestMapping.Scale;
        var bestPlacements = PlaceIndexNumbers(source, bestMapping);
        if (bestPlacements == null) throw new InvalidOperationException("Не удалось разместить номера соседних листов на схеме без пересечений. Выберите более широкий формат.");
        foreach (var sheet in included.Skip(2))
        {
            if (source.Count >= 6) break;
            var attempt = source.Concat(new[] { sheet }).ToList();
            var mapping = IndexTransform.Create(attempt,
                indexLeft, indexBottom, indexRight, indexTop, 1);
            // Example: with a starting scale of 0.02, any attempt below 0.015 stops the growth,
            // and the last accepted set is kept.
            if (mapping.Scale < referenceScale * .75) break;
            var placements = PlaceIndexNumbers(attempt, mapping);
            if (placements == null) break;
            source = attempt; bestMapping = mapping; bestPlacements = placements;
        }
        // The current sheet is drawn last, so its 0.70 mm outline lies over the thinner outlines
        // of the other sheets.
        foreach (var item in source.OrderBy(sheet => sheet.Number == current.Number ? 1 : 0))
        {
            var poly = Polygon(item.Corners.Select(bestMapping.Map), FrameLayer);
            poly.LineWeight = item.Number == current.Number ? LineWeight.LineWeight070 : LineWeight.LineWeight018;
            Add(paper, tr, poly);
        }
        foreach (var placement in bestPlacements.Where(l => l.HasLeader))
            Line(paper, tr, placement.Source.X, placement.Source.Y, placement.LeaderEnd.X, placement.LeaderEnd.Y, false);
        foreach (var placement in bestPlacements)
            DrawIndexNumber(paper, tr, style, placement.Number, placement.Center, placement.Radius, placement.Number == current.Number);
        // The subtitle reports how many sheets are shown out of the plan's total whenever the
        // fragment does not contain them all.
        string subtitle = "Текущий " + current.Number + (source.Count < plan.Sheets.Count ? $" · фрагмент {source.Count} из {plan.Sheets.Count}" : " · все листы");
        Add(paper, tr, new MText { Layer = TextLayer, TextStyleId = style, TextHeight = 3.5, Width = 0, Contents = "Схема расположения листов", Attachment = AttachmentPoint.MiddleCenter, Location = new Point3d((indexLeft + indexRight) / 2, titleY, 0) });
        Add(paper, tr, new MText { Layer = TextLayer, TextStyleId = style, TextHeight = 2.5, Width = 0, Contents = subtitle, Attachment = AttachmentPoint.MiddleCenter, Location = new Point3d((indexLeft + indexRight) / 2, subtitleY, 0) });
    }
    private static void DrawIndex(BlockTableRecord paper, Transaction tr,
        LayoutPlan plan, ObjectId style)
    {
        // Номер ставится только туда, где кружок не перекрывает другие номера и выноски;
        // если места нет, команда прерывается.
        var radii = plan.Sheets.ToDictionary(s => s.Number, s => IndexNumberRadius(style, s.Number));
        // The A3 drawing area runs from 25 to 395 mm across and 70 to 275 mm up. The padding is
        // the largest circle radius plus 1 mm, so a circle left on its anchor stays inside the
        // area.
        var mapping = IndexTransform.Create(plan.Sheets, 25, 70, 395, 275,
            radii.Values.Max() + 1);
        var centers = plan.Sheets.ToDictionary(s => s.Number, s => mapping.Map(s.Center));
        var placements = new List<IndexLabelPlacement>();
        // Larger circles are placed first, with ties broken by sheet number, so the hardest labels
        // get the most free space.
        foreach (var item in plan.Sheets.OrderByDescending(s => radii[s.Number]).ThenBy(s => s.Number))
        {
            var source = centers[item.Number]; double r = radii[item.Number];
            Point2? label = null;
            foreach (var candidate in IndexLabelCandidates(source, r, 25, 70, 395, 275))
                if (IndexLabelFits(candidate, source, r, placements, centers, item.Number, 25, 70, 395, 275))
                { label = candidate; break; }
            if (label == null) throw new InvalidOperationException("Общая схема: невозможно разместить все номера высотой 2,5 мм в кружках без наложений на листе A3. Разделите комплект или отключите отдельный общий лист схемы; локальные схемы на листах сохраняются.");
            placements.Add(new IndexLabelPlacement(item.Number, source, label.Value, r));
        }
        foreach (var item in plan.Sheets)
        {
            Add(paper, tr, Polygon(item.Corners.Select(mapping.Map), FrameLayer));
        }
        foreach (var placement in placements.Where(l => l.HasLeader))
            Line(paper, tr, placement.Source.X, placement.Source.Y, placement.LeaderEnd.X, placement.LeaderEnd.Y, false);
        foreach (var placement in placements) DrawIndexNumber(paper, tr, style, placement.Number, placement.Center, placement.Radius, false);
        string direction = "Схема расположения листов · +Y модели ↑ · схема без масштаба";
        // When the style's typeface is the bundled demo family, the caption writes the direction
        // as a word instead of an arrow.
        if (((TextStyleTableRecord)tr.GetObject(style, OpenMode.ForRead)).Font.TypeFace == "OpenGost Type B TT")
            direction = "Схема расположения листов · +Y модели вверх · схема без масштаба";
        Text(paper, tr, style, direction, 25, 287, 360, 3.5);
    }

    /// <summary>
    /// Measures the number at 2.5 mm height and returns half the text-box diagonal plus 0.8 mm,
    /// never less than 2.5 mm. Example: a 3.6 × 2.5 mm box gives about 2.99 mm. A non-finite
    /// measurement throws.
    /// </summary>
    private static double IndexNumberRadius(ObjectId style, int number)
    {
        using var measured = new MText { TextStyleId = style, TextHeight = 2.5, Width = 0, Contents = number.ToString(CultureInfo.InvariantCulture), Attachment = AttachmentPoint.MiddleCenter };
        double w = measured.ActualWidth, h = measured.ActualHeight;
        if (double.IsNaN(w) || double.IsInfinity(w) || double.IsNaN(h) || double.IsInfinity(h))
            throw new InvalidOperationException("Не удалось измерить номер листа для схемы. Проверьте выбранный шрифт.");
        return Math.Max(2.5, Math.Sqrt(w * w + h * h) / 2 + .8);
    }

    /// <summary>
    /// The active sheet's circle is drawn at 0.50 mm instead of 0.25 mm. The number gets a
    /// background fill in the drawing's background colour at factor 1.1, so leader and frame lines
    /// under it are hidden.
    /// </summary>
    private static void DrawIndexNumber(BlockTableRecord paper, Transaction tr,
        ObjectId style, int number, Point2 center, double radius, bool active)
    {
        Add(paper, tr, new Circle(new Point3d(center.X, center.Y, 0), Vector3d.ZAxis, radius)
        { Layer = FrameLayer, LineWeight = active ? LineWeight.LineWeight050 : LineWeight.LineWeight025 });
        Add(paper, tr, new MText { Layer = TextLayer, TextStyleId = style, TextHeight = 2.5, Width = 0,
            Contents = number.ToString(CultureInfo.InvariantCulture), Attachment = AttachmentPoint.MiddleCenter,
            Location = new Point3d(center.X, center.Y, 0), BackgroundFill = true, UseBackgroundColor = true, BackgroundScaleFactor = 1.1 });
    }

    private static IEnumerable<Point2> IndexLabelCandidates(Point2 source, double radius, double left, double bottom, double right, double top)
    {
        // Сначала проверяется сама точка, затем кольца вокруг неё, затем сетка по всей области.
        yield return source;
        // Rings are spaced one circle diameter plus 1 mm apart, with 16 spokes at 22.5° steps.
        // After 12 rings comes a grid with the same step, inset r + 0.5 from the area edges.
        // Example: r = 3 gives a 7 mm step, with rings out to 84 mm. The sequence is lazy, so the
        // caller stops at the first fit, and candidates outside the area are rejected by
        // IndexLabelFits.
        double step = 2 * radius + 1;
        for (int ring = 1; ring <= 12; ring++)
            for (int spoke = 0; spoke < 16; spoke++)
            {
                double angle = spoke * Math.PI / 8;
                yield return new Point2(source.X + Math.Cos(angle) * ring * step, source.Y + Math.Sin(angle) * ring * step);
            }
        for (double yy = bottom + radius + .5; yy <= top - radius - .5; yy += step)
            for (double xx = left + radius + .5; xx <= right - radius - .5; xx += step) yield return new Point2(xx, yy);
    }

    private static bool IndexLabelFits(Point2 center, Point2 source, double radius, IEnumerable<IndexLabelPlacement> placed,
        IReadOnlyDictionary<int, Point2> anchors, int number, double left, double bottom, double right, double top)
    {
        // The circle must stay 0.5 mm inside the area. A moved circle must be at least radius + 1
        // mm from its own anchor so its leader is visible.
        if (center.X - radius < left + .5 || center.X + radius > right - .5 || center.Y - radius < bottom + .5 || center.Y + radius > top - .5) return false;
        var leaderDelta = center - source;
        if (leaderDelta.Length > .01 && leaderDelta.Length < radius + 1) return false;
        // The circle must also keep radius + 0.5 mm away from every other sheet's anchor,
        // including sheets not yet placed.
        if (anchors.Any(a => a.Key != number && (center - a.Value).Length < radius + .5)) return false;
        // Выноска до кружка не должна пересекать другие кружки, а кружок — чужие выноски.
        var outerPoint = leaderDelta.Length > radius ? center - leaderDelta * (radius / leaderDelta.Length) : source;
        foreach (var p in placed)
        {
            // Placed circles need a 1 mm gap. This circle's leader, from the anchor to its edge,
            // must clear each placed circle by 0.5 mm. This circle must clear each placed leader
            // by 0.5 mm.
            if ((center - p.Center).Length < radius + p.Radius + 1) return false;
            if (leaderDelta.Length > radius && IndexDistanceToSegment(p.Center, source, outerPoint) < p.Radius + .5) return false;
            if (p.HasLeader && IndexDistanceToSegment(center, p.Source, p.LeaderEnd) < radius + .5) return false;
        }
        return true;
    }

    /// <summary>
    /// The projection parameter is clamped to [0, 1], so points beyond either end are measured to
    /// that endpoint. A segment with squared length under 1e-12 is treated as its start point.
    /// Example: point (5, 5) against (0, 0)–(10, 0) gives t = 0.5 and distance 5.
    /// </summary>
    private static double IndexDistanceToSegment(Point2 point, Point2 start, Point2 end)
    {
        var segment = end - start;
        double lenSq = segment.X * segment.X + segment.Y * segment.Y;
        if (lenSq < 1e-12) return (point - start).Length;
        double t = Math.Max(0, Math.Min(1, ((point.X - start.X) * segment.X + (point.Y - start.Y) * segment.Y) / lenSq));
        var nearest = start + segment * t;
        return (point - nearest).Length;
    }

    private sealed class IndexTransform
    {
        private readonly double minX, minY, scale, x, y;
        private IndexTransform(double minX, double minY, double scale, double x, double y) { this.minX = minX; this.minY = minY; this.scale = scale; this.x = x; this.y = y; }
        public double Scale => scale;
        public Point2 Map(Point2 point) => new(x + (point.X - minX) * scale, y + (point.Y - minY) * scale);
        /// <summary>
        /// Maps the bounding box of all sheet corners into the padded area with one uniform scale,
        /// centred on the spare axis. Example: a 1000 × 500 box into 368 × 203 mm gives a scale of
        /// 0.368 and a vertical offset of 9.5 mm. Spans are floored at 1e-6 to avoid dividing by
        /// zero.
        /// </summary>
        public static IndexTransform Create(IEnumerable<Sheet> sheets, double left, double bottom, double right, double top, double padding)
        {
            var all = sheets.SelectMany(s => s.Corners).ToList(); if (all.Count == 0) throw new InvalidOperationException("Нет листов для схемы.");
            double width = right - left - 2 * padding, height = top - bottom - 2 * padding;
            if (width <= 0 || height <= 0) throw new InvalidOperationException("Область схемы слишком мала для номеров высотой 2,5 мм.");
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            double scale = Math.Min(width / Math.Max(maxX - minX, 1e-6), height / Math.Max(maxY - minY, 1e-6));
            return new IndexTransform(minX, minY, scale, left + padding + (width - (maxX - minX) * scale) / 2,
                bottom + padding + (height - (maxY - minY) * scale) / 2);
        }
    }

    private sealed class IndexLabelPlacement
    {
        public int Number { get; }
        public Point2 Source { get; }
        public Point2 Center { get; }
        public double Radius { get; }
        /// <summary>
        /// Source is the sheet centre on the schema and Center is the circle centre. A leader
        /// exists only when they differ by more than 0.01 mm. LeaderEnd is the point on the circle
        /// facing the source, or the source itself when it lies inside the circle.
        /// </summary>
        public bool HasLeader => (Center - Source).Length > .01;
        public Point2 LeaderEnd
        {
            get
            {
                var delta = Center - Source;
                return delta.Length <= Radius ? Source : Center - delta * (Radius / delta.Length);
            }
        }
        public IndexLabelPlacement(int number, Point2 source, Point2 center, double radius) { Number = number; Source = source; Center = center; Radius = radius; }
    }

    /// <summary>
    /// Splits a tab name into prefix, three-digit page or the index word, and the optional numeric
    /// suffix that UniqueName adds. Example: "TP007_2" gives prefix "TP", page "007" and suffix
    /// "_2".
    /// </summary>
    private static readonly Regex LegacyName = new(@"^(?<prefix>.*)(?<page>[0-9]{3}|Схема)(?<suffix>_[0-9]+)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Reads the scale denominator from a title that ends with М followed by 1:N, allowing a
    /// decimal part. Example: "... М 1:500" gives 500.
    /// </summary>
    private static readonly Regex LegacyScale = new(@"М\s+1:(?<scale>[0-9]+(?:\.[0-9]+)?)\s*$", RegexOptions.CultureInvariant);

    internal static bool TryLinkLegacy(Database db, ObjectId layoutId)
    {
        // Комплект 0.5.3 связывается, только если все его листы восстанавливаются однозначно;
        // при любом расхождении выдаётся ошибка и ничего не записывается.
        using var tr = db.TransactionManager.StartTransaction();
        var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
        // A tab that already has a link counts as linked. A tab without a legacy border block is
        // not an older tab, so it returns false without error.
        if (ReadLink(tr, layout) != null) return true;
        if (!LegacyEntities(layout, tr).OfType<BlockReference>().Any(b => IsLegacyBlock(b, tr, "GD_BORDER_"))) return false;
        var match = LegacyName.Match(layout.LayoutName);
        if (!match.Success) throw CannotLinkLegacy(layout.LayoutName);
        var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        var tabs = new List<LegacyLayout>();
        foreach (DBDictionaryEntry entry in dict)
        {
            var candidate = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
            var other = LegacyName.Match(candidate.LayoutName);
            if (!candidate.ModelType && other.Success && string.Equals(other.Groups["prefix"].Value, match.Groups["prefix"].Value, StringComparison.OrdinalIgnoreCase) && other.Groups["suffix"].Value == match.Groups["suffix"].Value)
            {
                // The index word fails to parse and leaves page 0. ReadLegacyLayout treats page 0
                // as the index tab.
                int.TryParse(other.Groups["page"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int page);
                tabs.Add(ReadLegacyLayout(candidate, tr, page));
            }
        }
        var mapTabs = tabs.Where(i => i.Sheet != null).OrderBy(i => i.Number).ToList();
        var indexTabs = tabs.Where(i => i.Sheet == null).ToList();
        // The set must have at least one map tab numbered 1..n without gaps and at most one index
        // tab. The count stored on page 1 must equal the number of tabs, and the index tab, if
        // present, must be the last number. Every tab must share the style and stamp flag, and
        // every map tab the scale settings. Any mismatch throws before anything is written.
        if (mapTabs.Count == 0 || indexTabs.Count > 1 ||
            !mapTabs.Select(i => i.Number).SequenceEqual(Enumerable.Range(1, mapTabs.Count)) ||
            mapTabs[0].Count != tabs.Count || (indexTabs.Count == 1 && indexTabs[0].Number != tabs.Count) ||
            tabs.Any(i => i.Style != mapTabs[0].Style || i.Options.IncludeApprovalStamp != mapTabs[0].Options.IncludeApprovalStamp) ||
            mapTabs.Any(i => !LegacyNear(i.Options.ScaleDenominator, mapTabs[0].Options.ScaleDenominator, 1e-8) || !LegacyNear(i.Options.MillimetersPerDrawingUnit, mapTabs[0].Options.MillimetersPerDrawingUnit, 1e-8)))
            throw CannotLinkLegacy(layout.LayoutName);
        var first = mapTabs[0];
        var plan = new LayoutPlan { Sheets = mapTabs.Select(i => i.Sheet!).ToList() };
        var built = SheetPartition.Build(plan.Sheets);
        if (built.EmptySheetNumbers.Count != 0) throw CannotLinkLegacy(layout.LayoutName);
        plan.MatchLines = built.MatchLines;
        // Every tab is checked against the rebuilt plan before any link is written. A throw here
        // disposes the transaction without committing.
        foreach (var item in tabs) ValidateLegacyGeometry(db, item, plan, built);
        string setId = Guid.NewGuid().ToString("N");
        foreach (var item in tabs)
        {
            item.Layout.UpgradeOpen();
            // All tabs get one new set id and the first map tab's options. Only the viewports and
            // clips collected by ReadLegacyLayout are recorded as managed.
            SaveLink(item.Layout, tr, setId, tabs.Count, item.Sheet, first.Options, item.Style, item.Managed);
        }
        tr.Commit();
        return true;
    }

    private static InvalidOperationException CannotLinkLegacy(string name) => new($"Лист «{name}»: исходный комплект 0.5.3 не удалось восстановить однозначно. Связи не записаны.");
    private static List<Entity> LegacyEntities(Layout layout, Transaction tr)
        => ((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Entity>().ToList();
    private static bool IsLegacyBlock(BlockReference reference, Transaction tr, string prefix)
    {
        var block = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        // The block name must be the prefix followed by a 32-digit hex GUID without separators.
        return block.Name.StartsWith(prefix, StringComparison.Ordinal) && Guid.TryParseExact(block.Name.Substring(prefix.Length), "N", out _);
    }
    private static bool UniqueLegacyBlock(BlockReference reference, Transaction tr)
    {
        var block = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        // The definition must be referenced exactly once, at unit scale on all three axes, with a
        // +Z normal.
        return block.GetBlockReferenceIds(true, true).Count == 1 &&
            LegacyNear(reference.ScaleFactors.X, 1d, 1e-8) && LegacyNear(reference.ScaleFactors.Y, 1d, 1e-8) && LegacyNear(reference.ScaleFactors.Z, 1d, 1e-8) &&
            (reference.Normal - Vector3d.ZAxis).Length <= 1e-8;
    }
    private static string LegacyText(AttributeDefinition definition)
    {
        // Plain attributes give their text as stored. Multiline attributes give their plain text,
        // trimmed.
        if (!definition.IsMTextAttributeDefinition) return definition.TextString;
        using var text = definition.MTextAttributeDefinition;
        return text.Text.Trim();
    }
    /// <summary>
    /// Requires exactly one border block at the origin whose single format caption names a standard
    /// format, and whose single frame polyline matches the 20/5/5/5 mm border. The form block must
    /// sit at (width − 190, 5). Each tag must occur exactly once, and the title style must match
    /// the format caption's style. Any deviation throws CannotLinkLegacy.
    /// </summary>
    private static LegacyLayout ReadLegacyLayout(Layout layout, Transaction tr, int expectedPage)
    {
        string name = layout.LayoutName;
        if (ReadLink(tr, layout) != null) throw CannotLinkLegacy(name);
        var entities = LegacyEntities(layout, tr);
        BlockTableRecord Block(string prefix, out Point3d insertion)
        {
            var blocks = entities.OfType<BlockReference>().Where(b => IsLegacyBlock(b, tr, prefix)).ToList();
            if (blocks.Count != 1 || !UniqueLegacyBlock(blocks[0], tr) || !LegacyAngle(blocks[0].Rotation, 0)) throw CannotLinkLegacy(name);
            insertion = blocks[0].Position;
            return (BlockTableRecord)tr.GetObject(blocks[0].BlockTableRecord, OpenMode.ForRead);
        }
        var borderBlock = Block("GD_BORDER_", out Point3d borderInsertion);
        var definitionBlock = Block("GD_FORM3_", out Point3d definitionInsertion);
        var borderEntities = borderBlock.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Entity>().ToList();
        var formats = borderEntities.OfType<MText>().Where(t => t.Text.StartsWith("Формат ", StringComparison.Ordinal)).ToList();
        if (formats.Count != 1 || !LegacyPoint(borderInsertion, Point3d.Origin)) throw CannotLinkLegacy(name);
        var format = StandardFormats.All.FirstOrDefault(f => f.Name == formats[0].Text.Substring("Формат ".Length).Trim());
        if (format == null || !LegacyPoint(definitionInsertion, new Point3d(format.WidthMm - 190, 5, 0)))
            throw CannotLinkLegacy(name);
        var legacyFrames = borderEntities.OfType<Polyline>().ToList();
        if (legacyFrames.Count != 1 || !LegacyPolygon(legacyFrames[0], new[] { new Point2d(20, 5), new Point2d(format.WidthMm - 5, 5), new Point2d(format.WidthMm - 5, format.HeightMm - 5), new Point2d(20, format.HeightMm - 5) }))
            throw CannotLinkLegacy(name);
        var fields = definitionBlock.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<AttributeDefinition>().ToList();
        AttributeDefinition Field(string tag)
        {
            var matches = fields.Where(d => d.Tag == tag).ToList(); if (matches.Count != 1) throw CannotLinkLegacy(name); return matches[0];
        }
        int IntegerField(string tag, int empty)
        {
            string text = LegacyText(Field(tag)); if (string.IsNullOrEmpty(text)) return empty;
            // NumberStyles.None accepts digits only, so signs, spaces and separators are rejected.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value)) throw CannotLinkLegacy(name); return value;
        }
        var title = Field("DRAWING_TITLE");
        // An empty SHEET field means page 1, and an empty SHEETS field means count 0.
        int page = IntegerField("SHEET", 1); int count = IntegerField("SHEETS", 0);
        if (title.TextStyleId != formats[0].TextStyleId) throw CannotLinkLegacy(name);
        var restored = new LegacyLayout
        {
            Layout = layout,
            Style = title.TextStyleId,
            Number = page,
            Count = count,
            Entities = entities,
            Options = new TopoPlanOptions { IncludeApprovalStamp = borderEntities.OfType<MText>().Any(t => t.Text == "Согласовано") }
        };
        var viewports = entities.OfType<Viewport>().Where(v => v.Layer == ViewportLayer).ToList();
        if (expectedPage == 0)
        {
            if (viewports.Count != 0 || format.Name != "A3" || LegacyText(title) != "Схема расположения листов" || count != 0) throw CannotLinkLegacy(name);
            return restored;
        }
        // Only page 1 may carry a non-zero count. A map tab must have at least one viewport on the
        // viewport layer.
        if (page != expectedPage || (page != 1 && count != 0) || viewports.Count == 0) throw CannotLinkLegacy(name);
        string caption = LegacyText(title);
        if (!double.TryParse(LegacyScale.Match(caption).Groups["scale"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double scale) || !(scale > 0) || double.IsInfinity(scale)) throw CannotLinkLegacy(name);
        var viewport = viewports[0];
        double pagePerModel = viewport.CustomScale;
        // IEEERemainder brings the twist into about ±π before the sign is reversed, undoing
        // TwistAngle = −angle. Example: a twist of 2π − 0.1 gives an angle of 0.1.
        double twist = -Math.IEEERemainder(viewport.TwistAngle, Math.PI * 2);
        if (!(pagePerModel > 0) || double.IsInfinity(pagePerModel) || Math.Abs(twist) > SheetOrientation.MaxDeviationRadians + 1e-8) throw CannotLinkLegacy(name);
        // The map is the page width minus 25 mm (20 mm left and 5 mm right) by the height
        // LayoutEngine gives under default options. Model sizes are these divided by the viewport
        // scale.
        double mapWidthMm = format.WidthMm - 25, mapHeightMm = GeoDraftSheets.Core.LayoutEngine.MapHeightMm(format, new LayoutOptions());
        var paperInsertion = new Point2d(20 + mapWidthMm / 2, format.HeightMm - 12 - mapHeightMm / 2);
        restored.Sheet = new Sheet { Number = page, Center = new Point2(viewport.ViewTarget.X, viewport.ViewTarget.Y),
            AngleRadians = twist, ModelHeight = mapHeightMm / pagePerModel, ModelWidth = mapWidthMm / pagePerModel, Format = format };
        restored.Options.ScaleDenominator = scale;
        // Inverse of Generate's scale formula. Example: scale 500 and 2 paper mm per model unit
        // give 1000 mm per drawing unit.
        restored.Options.MillimetersPerDrawingUnit = scale * pagePerModel;
        foreach (var item in viewports)
        {
            var clip = entities.OfType<Polyline>().SingleOrDefault(p => p.ObjectId == item.NonRectClipEntityId);
            var viewCenter = new Point2d((item.CenterPoint.X - paperInsertion.X) / pagePerModel, (item.CenterPoint.Y - paperInsertion.Y) / pagePerModel);
            // Every viewport must be locked and clipped by its own polyline on the viewport layer,
            // and a clip cannot be shared. Its view must be top-down at Z 0, with the same target,
            // twist and scale as the first viewport. Its view centre must match its paper offset
            // within 0.005 mm.
            if (!item.Locked || !item.NonRectClipOn || clip == null || clip.Layer != ViewportLayer || restored.Managed.Contains(clip.ObjectId) ||
                !LegacyNear(item.ViewTarget.Z, 0) || (item.ViewDirection - Vector3d.ZAxis).Length > 1e-8 ||
                item.ViewCenter.GetDistanceTo(viewCenter) * pagePerModel > .005 || !LegacyPoint(item.ViewTarget, viewport.ViewTarget, 1e-8) ||
                !LegacyAngle(item.TwistAngle, viewport.TwistAngle) || !LegacyNear(item.CustomScale, pagePerModel, 1e-8))
                throw CannotLinkLegacy(name);
            restored.Managed.Add(item.ObjectId);
            restored.Managed.Add(clip.ObjectId);
        }
        return restored;
    }
    /// <summary>
    /// The default tolerance is 0.005 in the units of the values compared. Callers pass 1e-8 for
    /// scales, widths and bulges.
    /// </summary>
    private static bool LegacyNear(double x, double y, double tolerance = .005) => Math.Abs(x - y) <= tolerance;
    /// <summary>
    /// Treats angles as equal when they differ by a multiple of 2π within 1e-8.
    /// </summary>
    private static bool LegacyAngle(double x, double y) => Math.Abs(Math.IEEERemainder(x - y, Math.PI * 2)) <= 1e-8;
    private static bool LegacyPoint(Point3d x, Point3d y, double tolerance = .005) => x.DistanceTo(y) <= tolerance;
    /// <summary>
    /// Requires a closed, flat, straight-edged polyline with zero widths and the expected vertex
    /// count. Vertices may start at any index and run either way. Example: an expected A B C D also
    /// matches C D A B or A D C B.
    /// </summary>
    private static bool LegacyPolygon(Polyline actual, IReadOnlyList<Point2d> expected)
    {
        int count = expected.Count;
        if (count == 0 || !actual.Closed || actual.NumberOfVertices != count || !LegacyNear(actual.Elevation, 0) || (actual.Normal - Vector3d.ZAxis).Length > 1e-8) return false;
        for (int i = 0; i < count; i++)
            if (!LegacyNear(actual.GetBulgeAt(i), 0, 1e-8) || !LegacyNear(actual.GetStartWidthAt(i), 0, 1e-8) || !LegacyNear(actual.GetEndWidthAt(i), 0, 1e-8)) return false;
        for (int start = 0; start < count; start++)
            if (actual.GetPoint2dAt(start).GetDistanceTo(expected[0]) <= .005)
                foreach (int direction in new[] { 1, -1 })
                {
                    bool same = true;
                    for (int step = 1; step < count && same; step++) same = actual.GetPoint2dAt((start + count + direction * step) % count).GetDistanceTo(expected[step]) <= .005;
                    if (same) return true;
                }
        return false;
    }
    private static bool SameLegacyGeometry(Entity expected, Entity actual, Transaction tr)
    {
        // Type, layer, lineweight, colour, linetype and linetype scale must match before the shape
        // itself is compared.
        if (expected.GetType() != actual.GetType() || expected.LayerId != actual.LayerId ||
            expected.LineWeight != actual.LineWeight || !expected.Color.ColorValue.Equals(actual.Color.ColorValue) ||
            expected.LinetypeId != actual.LinetypeId || !LegacyNear(expected.LinetypeScale, actual.LinetypeScale, 1e-8)) return false;
        switch (expected)
        {
            case Polyline p:
                return actual is Polyline q && LegacyPolygon(q, Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint2dAt).ToArray());
            case Line l:
                // Lines match in either direction.
                return actual is Line k && ((LegacyPoint(l.StartPoint, k.StartPoint) && LegacyPoint(l.EndPoint, k.EndPoint)) ||
                    (LegacyPoint(l.StartPoint, k.EndPoint) && LegacyPoint(l.EndPoint, k.StartPoint)));
            case Circle c:
                return actual is Circle o && LegacyPoint(c.Center, o.Center) && LegacyNear(c.Radius, o.Radius) && (c.Normal - o.Normal).Length <= 1e-8;
            case MText t:
                return actual is MText m && t.Contents == m.Contents && t.Attachment == m.Attachment && t.TextStyleId == m.TextStyleId &&
                    LegacyPoint(t.Location, m.Location) && LegacyNear(t.TextHeight, m.TextHeight) && LegacyNear(t.Width, m.Width) && LegacyAngle(t.Rotation, m.Rotation);
            case BlockReference r:
                // North blocks are compared recursively. Each part of the expected block must
                // match exactly one part of the actual block, and the part counts must be equal.
                if (actual is not BlockReference v || !IsLegacyBlock(v, tr, "GD_NORTH_") || !UniqueLegacyBlock(v, tr) || !LegacyPoint(r.Position, v.Position) || !LegacyAngle(r.Rotation, v.Rotation)) return false;
                var sourceBlock = (BlockTableRecord)tr.GetObject(r.BlockTableRecord, OpenMode.ForRead);
                var actualBlock = (BlockTableRecord)tr.GetObject(v.BlockTableRecord, OpenMode.ForRead);
                var parts = sourceBlock.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                var actualParts = actualBlock.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                return parts.Count == actualParts.Count && parts.All(part => actualParts.Count(other => SameLegacyGeometry(part, other, tr)) == 1);
            default: return false;
        }
    }

    /// <summary>
    /// Position matters: 0 set id, 1 count, 2 sheet number (0 for the index), 3–5 format, 6–8
    /// centre and angle, 9–10 model size, 11–12 scale, 13 stamp, 14 style, 15 north restriction, 16
    /// onwards managed ids. ReadLink reads the same indices, so both must change together.
    /// </summary>
    private static void SaveLink(Layout layout, Transaction tr, string setId, int count,
        Sheet? sheet, TopoPlanOptions options, ObjectId style, IEnumerable<ObjectId> managed)
    {
        // Creating the extension dictionary needs the layout open for write. Generate opens it
        // that way, and TryLinkLegacy upgrades it first.
        if (layout.ExtensionDictionary.IsNull) layout.CreateExtensionDictionary();
        var dict = (DBDictionary)tr.GetObject(layout.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord xrec;
        if (dict.Contains(LinkKey)) xrec = (Xrecord)tr.GetObject(dict.GetAt(LinkKey), OpenMode.ForWrite);
        else
        {
            // XlateReferences asks AutoCAD to translate the object ids in this record when the
            // layout is deep-cloned, so the ids follow the copied objects.
            xrec = new Xrecord { XlateReferences = true };
            dict.SetAt(LinkKey, xrec); tr.AddNewlyCreatedDBObject(xrec, true);
        }
        var values = new List<TypedValue>
        {
            new(1, setId), new(90, count), new(90, sheet?.Number ?? 0),
            new(1, sheet?.Format.Name ?? "A3"), new(40, sheet?.Format.WidthMm ?? 420), new(40, sheet?.Format.HeightMm ?? 297),
            new(40, sheet?.Center.X ?? 0), new(40, sheet?.Center.Y ?? 0), new(40, sheet?.AngleRadians ?? 0),
            new(40, sheet?.ModelWidth ?? 0), new(40, sheet?.ModelHeight ?? 0), new(40, options.ScaleDenominator),
            new(40, options.MillimetersPerDrawingUnit), new(90, options.IncludeApprovalStamp ? 1 : 0), new(330, style), new(90, options.RestrictNorthRotation ? 1 : 0)
        };
        values.AddRange(managed.Select(id => new TypedValue(330, id)));
        using var rb = new ResultBuffer(values.ToArray());
        // An existing record is reused and its data replaced, so there is one link per layout.
        xrec.Data = rb;
    }
    /// <summary>
    /// Holds what ReadLegacyLayout recovers from one older tab. Sheet stays null for the index tab,
    /// and Managed collects each viewport and its clip.
    /// </summary>
    private sealed class LegacyLayout
    {
        public Layout Layout = null!;
        public ObjectId Style;
        public Sheet? Sheet;
        public int Number, Count;
        public TopoPlanOptions Options = new();
        public List<ObjectId> Managed = new();
        public List<Entity> Entities = new();
    }

    /// <summary>
    /// In-memory copy of one link Xrecord plus the layout id. The index tab is stored with sheet
    /// number 0.
    /// </summary>
    private sealed class LinkedLayout
    {
        public ObjectId Id;
        public string SetId = "";
        public int Count;
        public Sheet Sheet = new();
        public TopoPlanOptions Options = new();
        public ObjectId Style;
        public List<ObjectId> Managed = new();
    }

    /// <summary>
    /// Returns null when the layout has no extension dictionary or no link key. Values are cast by
    /// position, so a record of a different shape throws. The buffer is disposed in every case.
    /// </summary>
    private static LinkedLayout? ReadLink(Transaction tr, Layout layout)
    {
        if (layout.ExtensionDictionary.IsNull) return null;
        var dict = (DBDictionary)tr.GetObject(layout.ExtensionDictionary, OpenMode.ForRead);
        if (!dict.Contains(LinkKey)) return null;
        var data = ((Xrecord)tr.GetObject(dict.GetAt(LinkKey), OpenMode.ForRead)).Data;
        try
        {
            var v = data.AsArray();
            return new LinkedLayout
            {
                Id = layout.ObjectId, SetId = (string)v[0].Value, Count = (int)v[1].Value,
                Sheet = new Sheet
                {
                    Number = (int)v[2].Value, Format = new PaperFormat((string)v[3].Value, (double)v[4].Value, (double)v[5].Value),
                    Center = new Point2((double)v[6].Value, (double)v[7].Value), AngleRadians = (double)v[8].Value,
                    ModelWidth = (double)v[9].Value, ModelHeight = (double)v[10].Value
                },
                Options = new TopoPlanOptions
                {
                    ScaleDenominator = (double)v[11].Value, MillimetersPerDrawingUnit = (double)v[12].Value,
                    IncludeApprovalStamp = (int)v[13].Value != 0, RestrictNorthRotation = (int)v[15].Value != 0
                },
                Style = (ObjectId)v[14].Value, Managed = v.Skip(16).Select(item => (ObjectId)item.Value).ToList()
            };
        }
        finally { data.Dispose(); }
    }

    internal static Sheet EditableSheet(Database db, ObjectId layoutId, out bool restrictNorth)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var link = ReadLink(tr, (Layout)tr.GetObject(layoutId, OpenMode.ForRead));
        // Only map sheets of a linked set can be edited. The index tab, number 0, is refused.
        if (link == null || link.Sheet.Number == 0) throw new InvalidOperationException("Откройте плановый лист связанного комплекта ГеоДрафт 0.6 или новее.");
        restrictNorth = link.Options.RestrictNorthRotation;
        return link.Sheet;
    }

    /// <summary>
    /// Moves one sheet of a linked set and redraws every tab of that set in one transaction, so a
    /// throw leaves the drawing unchanged. Members are found by set id. Their count must equal the
    /// stored count and their numbers must be distinct, which catches deleted or copied tabs.
    /// Returns how many tabs were updated.
    /// </summary>
    internal static int UpdateLinkedSheet(Database db, ObjectId layoutId, Point2 center, double angle, bool restrictNorth)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var current = ReadLink(tr, (Layout)tr.GetObject(layoutId, OpenMode.ForRead))
            ?? throw new InvalidOperationException("Не найдена связь с комплектом.");
        var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        var links = new List<LinkedLayout>();
        foreach (DBDictionaryEntry entry in dict)
        {
            var link = ReadLink(tr, (Layout)tr.GetObject(entry.Value, OpenMode.ForRead));
            if (link?.SetId == current.SetId) links.Add(link);
        }
        if (links.Count != current.Count || links.Select(l => l.Sheet.Number).Distinct().Count() != links.Count)
            throw new InvalidOperationException("Состав комплекта изменён. Проверьте удалённые и скопированные вкладки.");
        // Only map sheets take part in partitioning. The index tab is excluded.
        var sheets = links.Where(l => l.Sheet.Number > 0).Select(l => l.Sheet).OrderBy(s => s.Number).ToList();
        var target = sheets.Single(s => s.Number == current.Sheet.Number);
        target.Center = center; target.AngleRadians = SheetOrientation.Normalize(angle, restrictNorth);
        var built = SheetPartition.Build(sheets);
        if (built.EmptySheetNumbers.Count != 0) throw new InvalidOperationException("После перемещения есть полностью перекрытые листы. Выберите другой центр или угол.");
        var plan = new LayoutPlan { Sheets = sheets, MatchLines = built.MatchLines };
        foreach (var link in links)
        {
            var layout = (Layout)tr.GetObject(link.Id, OpenMode.ForWrite);
            var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            TitleBlock.AlignLegacyRevisionHeadings(paper, tr);
            // Managed ids that are null, invalid or already erased are skipped. Every remaining
            // one must belong to this tab's paper space.
            var existing = link.Managed.Where(id => !id.IsNull && id.IsValid && !id.IsErased).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            if (existing.Any(e => e.OwnerId != paper.ObjectId)) throw new InvalidOperationException("Нарушена связь объектов с листом.");
            var oldViewports = existing.OfType<Viewport>().ToList();
            // Old viewports and their clip polylines are kept through the erase step. Every other
            // managed object, such as match lines, mini index, north marker and the index drawing,
            // is erased and then redrawn.
            var oldIds = new HashSet<ObjectId>(oldViewports.Select(v => v.ObjectId).Concat(oldViewports.Select(v => v.NonRectClipEntityId)));
            foreach (var entity in existing.Where(e => !oldIds.Contains(e.ObjectId))) { entity.UpgradeOpen(); entity.Erase(); }
            // Objects added from here on, together with the viewports kept in oldIds, form the new
            // managed list.
            var before = new HashSet<ObjectId>(paper.Cast<ObjectId>());
            var sheet = link.Sheet;
            if (sheet.Number == 0) DrawIndex(paper, tr, plan, link.Style);
            else
            {
                var regions = built.VisibleRegions[sheet.Number]; var contours = ViewportContours.Build(regions);
                if (oldViewports.Count == 0) throw new InvalidOperationException("Видовой экран комплекта удалён. Отмените удаление.");
                for (int vi = 0; vi < contours.Count; vi++)
                {
                    // Existing viewports are reused in order. If there are more contours, the
                    // first viewport is cloned and appended for each extra one.
                    var vp = vi < oldViewports.Count ? oldViewports[vi] : Add(paper, tr, (Viewport)oldViewports[0].Clone());
                    if (!vp.IsWriteEnabled) vp.UpgradeOpen();
                    var clip = Add(paper, tr, Polygon(contours[vi].Select(p => ToPaper(p, sheet, link.Options)), ViewportLayer));
                    // Each viewport is unlocked and its clipping turned off before its geometry
                    // changes. It is then set up with the same formulas as Generate, given the new
                    // clip and locked again.
                    vp.Locked = false;
                    vp.NonRectClipOn = false;
                    double pagePerModel = link.Options.MillimetersPerDrawingUnit / link.Options.ScaleDenominator;
                    double width = sheet.ModelWidth * pagePerModel, height = sheet.ModelHeight * pagePerModel;
                    vp.CenterPoint = new Point3d(20 + width / 2, sheet.Format.HeightMm - 12 - height / 2, 0);
                    vp.Width = width; vp.Height = height; vp.ViewTarget = new Point3d(sheet.Center.X, sheet.Center.Y, 0);
                    vp.ViewCenter = Point2d.Origin; vp.TwistAngle = -sheet.AngleRadians; vp.ViewHeight = sheet.ModelHeight;
                    vp.CustomScale = pagePerModel; vp.NonRectClipEntityId = clip.ObjectId; vp.NonRectClipOn = true;
                    vp.Locked = true;
                    oldIds.Add(vp.ObjectId);
                }
                // Viewports beyond the contour count are erased and dropped from oldIds.
                for (int vi = contours.Count; vi < oldViewports.Count; vi++)
                    { oldViewports[vi].UpgradeOpen(); oldViewports[vi].Erase(); oldIds.Remove(oldViewports[vi].ObjectId); }
                // The old clip polylines are erased now that every viewport points at a new clip.
                // They leave oldIds, so only the new clips are recorded as managed.
                foreach (var p in existing.OfType<Polyline>().Where(q => oldIds.Contains(q.ObjectId)).ToList())
                    { p.UpgradeOpen(); p.Erase(); oldIds.Remove(p.ObjectId); }
                DrawMatchLines(paper, tr, plan, sheet, link.Options, link.Style, regions);
                DrawMiniIndex(paper, tr, plan, sheet, link.Style);
                DrawNorth(db, paper, tr, sheet, link.Options, link.Style, regions);
            }
            var afterIds = paper.Cast<ObjectId>().Where(id => !before.Contains(id) || oldIds.Contains(id)).ToList();
            // The north-rotation setting is written to every tab of the set, not only to the moved
            // sheet.
            link.Options.RestrictNorthRotation = restrictNorth;
            SaveLink(layout, tr, link.SetId, link.Count, sheet.Number == 0 ? null : sheet, link.Options, link.Style, afterIds);
        }
        tr.Commit();
        return links.Count;
    }
}
