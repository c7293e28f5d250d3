/*
 * Runs an end-to-end check of sheet layout generation inside a new, empty AutoCAD drawing. Run
 * builds several fixture plans (a route, edited manual frames, free rotation, forty sheets, an
 * extra-long format, a rotated area grid and two mixed-format areas). For each plan it draws a
 * grey grid into model space and passes the plan to RunScenario, which calls
 * DrawingWriter.Generate and then inspects every generated layout. CheckLinkedUpdate then edits
 * one generated sheet by hand, moves it through DrawingWriter.UpdateLinkedSheet and checks that
 * viewports, captions and the edits are kept. Every check goes through Require, which throws, so
 * the first failure stops all later scenarios. Results go to a new DWG, a text log and a JSON
 * summary next to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using GeoDraftSheets.Core;
using GeoDraftSheets.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Colors = Autodesk.AutoCAD.Colors;
using Exception = System.Exception;
using Path = System.IO.Path;

namespace GeoDraftSheets.Cad;

/// <summary>
/// Every helper is static; the only instance member is the command entry point.
/// </summary>
public sealed class MixedSmokeTest
{
    /// <summary>
    /// Layout names, page numbers and JSON numbers are formatted with this culture so they do not
    /// depend on the user's regional settings.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Registers the GDCLIPTEST command as a modal command.
    /// </summary>
    [CommandMethod("GDCLIPTEST", CommandFlags.Modal)]
    public void Run()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        // If DemoCommandGate refuses entry, the command returns without any message of its own.
        if (!DemoCommandGate.TryEnter(doc, out _)) return;
        // The output path comes only from the GD_CLIP_OUTPUT environment variable. It must be
        // absolute and end in .dwg, in any letter case, so "out.dwg" with no folder is refused
        // before anything is touched.
        var requested = Environment.GetEnvironmentVariable("GD_CLIP_OUTPUT");
        if (string.IsNullOrWhiteSpace(requested) || !Path.IsPathRooted(requested) ||
            !string.Equals(Path.GetExtension(requested), ".dwg", StringComparison.OrdinalIgnoreCase))
        { doc.Editor.WriteMessage("\nGDCLIPTEST REFUSED: set GD_CLIP_OUTPUT to an absolute NEW .dwg path."); return; }
        // GetFullPath can throw on malformed paths; that is reported as a refusal, and no file or
        // drawing has been changed at this point.
        string output; try { output = Path.GetFullPath(requested); }
        catch (Exception e) { doc.Editor.WriteMessage("\nGDCLIPTEST REFUSED: " + e.Message); return; }
        // Three sibling files are derived from the path. For C:\t\a.dwg they are a.dwg,
        // a.dwg.result.txt and a.dwg.json. The run is refused if any of them exists, so no earlier
        // result is ever overwritten.
        if (!Directory.Exists(Path.GetDirectoryName(output)!) ||
            new[] { output, output + ".result.txt", output + ".json" }.Any(File.Exists))
        { doc.Editor.WriteMessage("\nGDCLIPTEST REFUSED: parent folder must exist; DWG/result/JSON must all be new."); return; }
        // The emptiness check runs before any change, so a refused run leaves the drawing as it
        // was.
        try { AssertEmptyDrawing(doc.Database); }
        catch (Exception e) { doc.Editor.WriteMessage("\nGDCLIPTEST REFUSED: " + e.Message); return; }
        // scenarios is placed in the summary by reference. Reports that RunScenario appends later
        // therefore appear in the JSON even when a scenario fails halfway.
        var scenarios = new List<object>();
        // status starts as FAIL and is only switched to PASS after the drawing is saved, so every
        // other exit path writes a failing summary.
        var summary = new Dictionary<string, object>
        {
            ["command"] = "GDCLIPTEST", ["status"] = "FAIL", ["output"] = output,
            ["utc"] = DateTime.UtcNow.ToString("o", Invariant), ["scenarios"] = scenarios
        };
        // Both streams are declared outside the try so the finally block can write whatever was
        // collected, even after an exception.
        FileStream resultStream = null, jsonStream = null;
        // Stays false until the first fixture geometry is added. While it is false, the catch
        // block does not save a drawing.
        var drawingModified = false;
        var log = new StringBuilder();
        try
        {
            // CreateNew throws if the file appeared after the existence check, so an existing file
            // is still never replaced. FileShare.Read lets other programs read the log while the
            // run is in progress.
            resultStream = new FileStream(output + ".result.txt", FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            jsonStream = new FileStream(output + ".json", FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            // The current colour is set to red (ACI 1). CheckPaperColour then fails on any
            // paper-space entity that inherited CECOLOR instead of receiving an explicit colour.
            doc.Database.Cecolor = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 1);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // GD_VIEWPORT is created here as plottable. RunScenario later requires every
                // content viewport's layer to be non-plottable, so that check only passes if
                // generation switches the layer off for plotting.
                var layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                if (!layers.Has("GD_VIEWPORT"))
                {
                    var viewportLayer = new LayerTableRecord { Name = "GD_VIEWPORT", IsPlottable = true };
                    layers.Add(viewportLayer); tr.AddNewlyCreatedDBObject(viewportLayer, true);
                }
                tr.Commit();
            }
            // Options supplies the shared baseline settings; each scenario uses its own layout
            // prefix, so its layouts can be picked out later by name.
            var routeOpts = Options("GD_MIX_", PlanningMode.Route);
            var route = new[] { new Point2(0, 0), new Point2(220, 0), new Point2(380, 80) };
            // A three-point route with a bend, planned as a corridor. The Require below only
            // accepts the fixture if the planner chose more than one paper format for it.
            var plan = LayoutEngine.PlanLinear(route, PlannerBridge.ToCore(routeOpts));
            // Different national paper dimensions, not merely two size aliases.
            Require(plan.Sheets.Select(s => s.Format.Name).Distinct().Count() > 1, "Route fixture did not produce mixed formats.");
            drawingModified = true;
            // The route is passed here so it is drawn as a red polyline over the grid; the later
            // scenarios pass null and get only the grid.
            AddGrid(doc.Database, plan, route);
            RunScenario(doc.Database, plan, routeOpts, scenarios, log);

            // Manual scenario with the approval stamp and a page start of 23. With three sheets,
            // RunScenario expects page numbers 23, 24 and 25 on the sheets and 26 on the overview
            // layout.
            var manualOpts = Options("GD_MAN_", PlanningMode.Manual);
            manualOpts.IncludeApprovalStamp = true; manualOpts.StartPageNumber = 23;
            var manualCore = PlannerBridge.ToCore(manualOpts);
            // Three frames use the first, second and first configured formats again, so the
            // read-back below can check that two distinct formats survive.
            foreach (var sh in new[] {
                LayoutEngine.CreateManualSheet(new Point2(0, 350), 0, manualCore.Formats[0], manualCore),
                LayoutEngine.CreateManualSheet(new Point2(180, 365), 0, manualCore.Formats[1], manualCore),
                LayoutEngine.CreateManualSheet(new Point2(375, 400), 0, manualCore.Formats[0], manualCore) })
                DrawingWriter.AddManualFrame(doc.Database, sh);
            // Moves and rotates the frames as a user would, so ReadManualFrames must pick up the
            // edited geometry and not the values used to create them.
            MoveAndRotateManualFrames(doc.Database);
            var manualSheets = DrawingWriter.ReadManualFrames(doc.Database, manualCore);
            Require(manualSheets.Count == 3, "Manual frame round trip lost a frame.");
            // Frame 0 was displaced by (-10, 5), so its centre must read back as (0, 350) + (-10,
            // 5) = (-10, 355).
            Require((manualSheets[0].Center - new Point2(-10, 355)).Length < 1e-6, "Manual MOVE was not read back.");
            // Frame 1 was rotated 30 degrees about its own centre (180, 365), which leaves the
            // centre in place, then shifted by (25, 10). It must read back at (205, 375) with an
            // angle of pi/6.
            Require((manualSheets[1].Center - new Point2(205, 375)).Length < 1e-6 &&
                Math.Abs(manualSheets[1].AngleRadians - Math.PI / 6) < 1e-8, "Manual ROTATE/MOVE was not read back.");
            Require(manualSheets.Select(s => s.Format.Name).Distinct().Count() == 2, "Manual mixed formats were lost.");
            // The plan is rebuilt from the frames as read back, so the generated layouts reflect
            // the edited geometry.
            var manualPlan = LayoutEngine.BuildPlan(manualSheets);
            AddGrid(doc.Database, manualPlan, null);
            RunScenario(doc.Database, manualPlan, manualOpts, scenarios, log);

            // North-rotation restriction is switched off. Two A3 sheets turned 180 degrees sit 150
            // units apart on the same row, and the flag is passed on to BuildPlan.
            var freeOpts = Options("GD_FREE_", PlanningMode.Manual);
            freeOpts.RestrictNorthRotation = false;
            var freeCore = PlannerBridge.ToCore(freeOpts);
            var freeFormat = freeCore.Formats.First(f => f.Name == "A3");
            var freePlan = LayoutEngine.BuildPlan(new[] {
                LayoutEngine.CreateManualSheet(new Point2(6500, 7600), Math.PI, freeFormat, freeCore),
                LayoutEngine.CreateManualSheet(new Point2(6350, 7600), Math.PI, freeFormat, freeCore) },
                freeCore.RestrictNorthRotation);
            AddGrid(doc.Database, freePlan, null);
            RunScenario(doc.Database, freePlan, freeOpts, scenarios, log);

            // Forty A3 sheets in a row, 190 units apart. requireFragment makes RunScenario demand
            // mini-index fragments and at most ten numbers in any one mini-index.
            var farOpts = Options("GD_MANY_", PlanningMode.Manual);
            farOpts.AllowedFormats = new[] { new PaperFormatOption { Name = "A3", WidthMm = 420, HeightMm = 297 } };
            var farCore = PlannerBridge.ToCore(farOpts);
            var farPlan = LayoutEngine.BuildPlan(Enumerable.Range(0, 40).Select(i =>
                LayoutEngine.CreateManualSheet(new Point2(i * 190.0, 1200), 0, farCore.Formats[0], farCore)));
            AddGrid(doc.Database, farPlan, null);
            RunScenario(doc.Database, farPlan, farOpts, scenarios, log, true);

            var longOpts = Options("GD_LONG_", PlanningMode.Manual);
            // A single very wide format (1051 x 297 mm). Three sheets are placed 480 units apart
            // along a 35 degree line, each rotated by that same angle.
            longOpts.AllowedFormats = new[] { new PaperFormatOption { Name = "A4×5", WidthMm = 1051, HeightMm = 297 } };
            var longCore = PlannerBridge.ToCore(longOpts);
            var longAngle = 35 * Math.PI / 180;
            var longPlan = LayoutEngine.BuildPlan(Enumerable.Range(0, 3).Select(i =>
                LayoutEngine.CreateManualSheet(new Point2(i * 480 * Math.Cos(longAngle), 2200 + i * 480 * Math.Sin(longAngle)),
                    longAngle, longCore.Formats[0], longCore)));
            AddGrid(doc.Database, longPlan, null);
            RunScenario(doc.Database, longPlan, longOpts, scenarios, log);

            // Rotated area grid of A2 sheets. The rows array lists which columns exist in each
            // row, giving 2 + 3 + 3 + 3 + 2 = 13 sheets with staggered ends.
            var areaOpts = Options("GD_AREA_", PlanningMode.Area);
            areaOpts.AllowedFormats = new[] { new PaperFormatOption { Name = "A2", WidthMm = 594, HeightMm = 420 } };
            var areaCore = PlannerBridge.ToCore(areaOpts);
            var areaAngle = 30.5 * Math.PI / 180;
            var rows = new[] { new[] { 1, 2 }, new[] { 0, 1, 2 }, new[] { 0, 1, 2 }, new[] { 0, 1, 2 }, new[] { 0, 1 } };
            var areaSheets = new List<Sheet>();
            for (var row = 0; row < rows.Length; row++)
                foreach (var column in rows[row])
                {
                    // Offsets are computed in paper millimetres and scaled by ModelPerPaperMm. The
                    // row step is the map height less 10 mm, so neighbouring rows overlap by 10 mm
                    // of paper. Row 0 gets the largest Y offset (4 steps) and so lies on top.
                    var paper = new Point2(column * 559 * areaCore.ModelPerPaperMm,
                        (4 - row) * (LayoutEngine.MapHeightMm(areaCore.Formats[0], areaCore) - 10) * areaCore.ModelPerPaperMm);
                    // Each paper offset is rotated by the grid angle and shifted to (6000, 6000),
                    // so the whole grid turns about that point as one piece.
                    areaSheets.Add(LayoutEngine.CreateManualSheet(new Point2(6000, 6000) + Geometry.Rotate(paper, areaAngle), areaAngle, areaCore.Formats[0], areaCore));
                }
            var areaPlan = LayoutEngine.BuildPlan(areaSheets);
            AddGrid(doc.Database, areaPlan, null);
            RunScenario(doc.Database, areaPlan, areaOpts, scenarios, log);

            // Rotation is disabled and three formats are offered for a 275 x 265 unit rectangle.
            // The Require below accepts the fixture only if the planner mixed formats.
            var mixOpts = Options("GD_AMIX_", PlanningMode.Area);
            mixOpts.AllowRotation = false;
            mixOpts.AllowedFormats = new[] {
                new PaperFormatOption { Name = "A4", WidthMm = 210, HeightMm = 297 },
                new PaperFormatOption { Name = "A3", WidthMm = 420, HeightMm = 297 },
                new PaperFormatOption { Name = "A2", WidthMm = 594, HeightMm = 420 } };
            var mixTight = LayoutEngine.PlanArea(new[] {
                new Point2(8000, 6000), new Point2(8275, 6000), new Point2(8275, 6265), new Point2(8000, 6265) },
                PlannerBridge.ToCore(mixOpts));
            Require(mixTight.Sheets.Select(s => s.Format.Name).Distinct().Count() > 1, "Area fixture did not produce mixed formats.");
            AddGrid(doc.Database, mixTight, null);
            RunScenario(doc.Database, mixTight, mixOpts, scenarios, log);

            var extMixOpts = Options("GD_AEXT_", PlanningMode.Area);
            // An L-shaped area with six vertices, rotated by the same 30.5 degrees and shifted to
            // (10000, 6000), planned with the default A3 and A4x3 formats.
            var extMix = LayoutEngine.PlanArea(new[] {
                new Point2(0, 0), new Point2(480, 0), new Point2(480, 112.5), new Point2(175, 112.5), new Point2(175, 200), new Point2(0, 200) }
                .Select(p => new Point2(10000, 6000) + Geometry.Rotate(p, areaAngle)).ToArray(), PlannerBridge.ToCore(extMixOpts));
            Require(extMix.Sheets.Select(s => s.Format.Name).Distinct().Count() > 1, "Area fixture did not mix A3/A4x3.");
            AddGrid(doc.Database, extMix, null);
            RunScenario(doc.Database, extMix, extMixOpts, scenarios, log);

            // Runs after all scenarios, so the linked-update layouts are added to a drawing that
            // already holds every scenario's layouts.
            CheckLinkedUpdate(doc.Database); summary["linkedUpdate"] = "PASS: reciprocal captions, clipping, existing layouts and user edits";
            log.AppendLine("GD_UPDATE_ PASS: reciprocal captions, clipping, existing layouts and user edits.");
            // The drawing is saved before status becomes PASS. If saving throws, the catch block
            // records the failure, and no second save is tried, because the drawing was already
            // modified but the output file does not exist yet.
            SaveNewDrawing(doc.Database, output, summary);
            summary["status"] = "PASS"; log.Insert(0, "PASS\n");
            doc.Editor.WriteMessage("\nGDCLIPTEST PASS " + output);
        }
        catch (Exception e)
        {
            // The full exception text goes to both the JSON and the log; the log gets FAIL
            // prefixed to whatever scenario lines it already holds.
            summary["error"] = e.ToString(); log.Insert(0, "FAIL\n" + e + "\n");
            // The output file is checked so that an exception raised after a successful save does
            // not try to save a second time.
            if (drawingModified && !File.Exists(output))
                // A failed run may already have created layouts; keep them for inspection.
                try { SaveNewDrawing(doc.Database, output, summary); summary["failedDrawingSaved"] = true; }
                catch (Exception saveError) { summary["saveError"] = saveError.ToString(); }
            doc.Editor.WriteMessage("\nGDCLIPTEST FAIL " + e.Message);
        }
        finally
        {
            // Disposing the StreamWriter also closes the FileStream under it. UTF-8 is written
            // without a byte-order mark. A stream that failed to open is null and is skipped.
            if (jsonStream != null)
                using (var w = new StreamWriter(jsonStream, new UTF8Encoding(false))) w.Write(Json(summary));
            if (resultStream != null)
                using (var w = new StreamWriter(resultStream, new UTF8Encoding(false))) w.Write(log.ToString());
        }
    }

    /// <summary>
    /// Throws before anything is changed if model space holds any non-erased entity or any paper
    /// layout holds anything other than viewports. Layouts named with the GD_MIX_, GD_MAN_ or
    /// GD_MANY_ prefixes are refused outright. The transaction is never committed, which is
    /// harmless because nothing is opened for write.
    /// </summary>
    static void AssertEmptyDrawing(Database db)
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                if (!id.IsErased) throw new InvalidOperationException("Use a NEW EMPTY test drawing: model space contains entities. Nothing was changed.");
            var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry e in layouts)
            {
                var l = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                if (!l.ModelType)
                {
                    if (e.Key.StartsWith("GD_MIX_", StringComparison.Ordinal) || e.Key.StartsWith("GD_MAN_", StringComparison.Ordinal) || e.Key.StartsWith("GD_MANY_", StringComparison.Ordinal))
                        throw new InvalidOperationException("Test layout names already exist. Use a new drawing.");
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(l.BlockTableRecordId, OpenMode.ForRead))
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Viewport))
                            throw new InvalidOperationException("Paper space is not empty. Nothing was changed.");
                }
            }
            return;
        }
    }

    /// <summary>
    /// Shared baseline: A3 and A4x3 formats at 1:500 with 1000 mm per drawing unit. That gives 1000
    /// / 500 = 2 paper millimetres per model unit, the viewport CustomScale of 2.0 that RunScenario
    /// checks. Overlap is 10 mm and the index sheet is included. Callers change single options
    /// afterwards.
    /// </summary>
    static TopoPlanOptions Options(string prefix, PlanningMode mode)
    {
        return new TopoPlanOptions {
            Mode = mode,
            AllowedFormats = new[] { new PaperFormatOption { Name = "A3", WidthMm = 420, HeightMm = 297 }, new PaperFormatOption { Name = "A4×3", WidthMm = 630, HeightMm = 297 } },
            ScaleDenominator = 500, MillimetersPerDrawingUnit = 1000, CorridorWidth = 50, OverlapMm = 10,
            AllowRotation = true, AllowMixedFormats = true, IncludeIndexSheet = true, LayoutPrefix = prefix,
            TitleBlock = new TitleBlockOptions { FontName = "GOST_Common Italic.ttf", ProjectName = "GeoDraft native clip test", ObjectName = prefix, Organization = "GeoDraft", DocumentCode = "GD-CLIP", DrawingTitle = "Проверка рамок и совмещений", Date = "11.26" }
        };
    }

    /// <summary>
    /// Simulates user edits on the three manual frames, picked out as polylines on GD_MANUAL. Run's
    /// read-back checks expect frames[0], [1] and [2] to be the frames created at (0, 350), (180,
    /// 365) and (375, 400).
    /// </summary>
    static void MoveAndRotateManualFrames(Database db)
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var frames = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>()
                .Where(p => p.Layer == "GD_MANUAL").ToList();
            Require(frames.Count == 3, "Expected only three fixture manual frames.");
            // The frames were collected read-only, so each is upgraded before TransformBy changes
            // it.
            foreach (var f in frames) f.UpgradeOpen();
            frames[0].TransformBy(Matrix3d.Displacement(new Vector3d(-10, 5, 0)));
            // Rotation is about the frame's own centre, so the centre stays put; the displacement
            // that follows then moves it by exactly (25, 10).
            frames[1].TransformBy(Matrix3d.Rotation(Math.PI / 6, Vector3d.ZAxis, new Point3d(180, 365, 0)));
            frames[1].TransformBy(Matrix3d.Displacement(new Vector3d(25, 10, 0)));
            frames[2].TransformBy(Matrix3d.Rotation(-Math.PI / 12, Vector3d.ZAxis, new Point3d(375, 400, 0)));
            tr.Commit();
        }
    }

    /// <summary>
    /// Builds two touching A3 sheets rotated 180 degrees, generates them plus the overview, and
    /// adds manual edits. It then moves the first sheet away, back, and finally onto its neighbour.
    /// CheckLinkedSheets verifies each state.
    /// </summary>
    static void CheckLinkedUpdate(Database db)
    {
        var options = Options("GD_UPDATE_", PlanningMode.Manual); options.RestrictNorthRotation = false;
        var core = PlannerBridge.ToCore(options); var format = core.Formats.First(f => f.Name == "A3");
        var first = LayoutEngine.CreateManualSheet(new Point2(8500, 7800), Math.PI, format, core);
        var second = LayoutEngine.CreateManualSheet(new Point2(8350, 7800), Math.PI, format, core);
        // first and second stay in use afterwards. Their Center and AngleRadians are reassigned
        // below, and CheckLinkedSheets compares the drawing against these objects.
        var plan = LayoutEngine.BuildPlan(new[] { first, second }, core.RestrictNorthRotation);
        AddGrid(db, plan, null);
        // Generate must report three layouts: the two sheets and the overview.
        Require(DrawingWriter.Generate(db, plan, options) == 3, "Linked update setup did not create two plans and the key plan.");

        ObjectId pageNumberId, userLineId, firstId, secondId, oldCaptionId, overviewId;
        Dictionary<string, ObjectId> originalLayouts;
        Point3d originalIndexPosition;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Takes a snapshot of every layout name and ObjectId. Updates must then keep the same
            // layout objects and add none.
            var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            originalLayouts = new Dictionary<string, ObjectId>();
            foreach (DBDictionaryEntry e in layouts) originalLayouts.Add(e.Key, e.Value);
            // Sheet layouts are named prefix plus a three-digit number, and the overview is prefix
            // plus "Схема".
            firstId = layouts.GetAt(options.LayoutPrefix + "001"); secondId = layouts.GetAt(options.LayoutPrefix + "002");
            overviewId = layouts.GetAt(options.LayoutPrefix + "Схема");
            var layout = (Layout)tr.GetObject(firstId, OpenMode.ForRead);
            var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            // Single throws unless exactly one PAGE_NUMBER attribute exists among the block
            // references on the first layout.
            var pageNumber = block.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<BlockReference>()
                .SelectMany(b => b.AttributeCollection.Cast<ObjectId>()).Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead))
                .Single(a => a.Tag == "PAGE_NUMBER");
            // Simulates a user overriding the page number with 432. CheckLinkedSheets later
            // requires this text to survive every update.
            pageNumber.UpgradeOpen(); pageNumber.TextString = "432"; pageNumber.AdjustAlignment(db); pageNumberId = pageNumber.ObjectId;
            // An extra user line in paper space; it must still exist after each update.
            var userLine = new Line(new Point3d(200, 20, 0), new Point3d(210, 20, 0));
            userLineId = block.AppendEntity(userLine); tr.AddNewlyCreatedDBObject(userLine, true);
            // The title block definition is the one whose name starts with GD_FORM3_; its plain
            // headings are rewritten below.
            var definition = block.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<BlockReference>()
                .Select(b => (BlockTableRecord)tr.GetObject(b.BlockTableRecord, OpenMode.ForRead)).Single(d => d.Name.StartsWith("GD_FORM3_", StringComparison.Ordinal));
            definition.UpgradeOpen();
            // Simulate an older revision strip: the plain-text headings are
            // replaced by MText captions, which the update must replace again.
            foreach (var old in definition.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead))
                .OfType<DBText>().Where(t => !(t is AttributeDefinition)).ToList())
            {
                var text = new MText { Layer = old.Layer, TextStyleId = old.TextStyleId, TextHeight = old.Height,
                    Contents = "\\W0.85;" + old.TextString, Attachment = AttachmentPoint.MiddleCenter,
                    Location = new Point3d(old.AlignmentPoint.X, 32.5, 0) };
                definition.AppendEntity(text); tr.AddNewlyCreatedDBObject(text, true);
                // The old plain-text headings are erased once their MText copies are added. The
                // form now looks like an older revision that the update has to rebuild.
                old.UpgradeOpen(); old.Erase();
            }
            // Remembers one replacement caption. Its erasure after the update shows that the
            // headings were rebuilt, and only from then on does CheckLinkedSheets check the
            // rebuilt headings.
            oldCaptionId = definition.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<MText>().Single(t => t.Text == "Кол.уч.").ObjectId;
            // Stores where number 1 sits on the overview layout, so a later check can show the
            // overview followed the moved sheet.
            originalIndexPosition = ReadIndexNumber(tr, overviewId, "1");
            tr.Commit();
        }
        // Rotation must update the form, caption, clipping boundary and
        // reciprocal caption together in place.
        CheckLinkedSheets(true); first.Center = new Point2(8500, 8100); first.AngleRadians = 150 * Math.PI / 180;
        DrawingWriter.UpdateLinkedSheet(db, firstId, first.Center, first.AngleRadians, false);
        Require(oldCaptionId.IsErased, "Updating a linked sheet must replace the old revision captions with aligned baseline text.");
        // Checks the separated state: no match-line captions, and the overview number has moved.
        // Then sheet 1 is placed back 10 units west of its first position at 180 degrees, so the
        // two sheets adjoin again.
        CheckLinkedSheets(false); first.Center = new Point2(8490, 7800); first.AngleRadians = Math.PI;
        DrawingWriter.UpdateLinkedSheet(db, firstId, first.Center, first.AngleRadians, false);
        CheckLinkedSheets(true);
        // Placing sheet 1 exactly on sheet 2's centre and angle must throw
        // InvalidOperationException. Any other exception type is not caught here and fails the
        // run.
        bool overlaps = false;
        try { DrawingWriter.UpdateLinkedSheet(db, firstId, second.Center, second.AngleRadians, false); }
        catch (InvalidOperationException) { overlaps = true; }
        Require(overlaps, "Moving a sheet directly on top of its neighbour should be rejected.");

        // The rejected update must have left the adjoining state from the last successful update
        // intact.
        CheckLinkedSheets(true);

        // Rebuilds the partition from plan.Sheets on each call and checks both sheet layouts
        // against it. When adjoining is false, also checks that the overview number 1 moved by
        // more than one unit.
        void CheckLinkedSheets(bool adjoining)
        {
            var partition = SheetPartition.Build(plan.Sheets);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // Same count plus the same ObjectId for every original name means no layout was
                // recreated, renamed or duplicated.
                Require(layouts.Count == originalLayouts.Count && originalLayouts.All(e => layouts.Contains(e.Key) &&
                    layouts.GetAt(e.Key) == e.Value), "Updating linked sheets changed layout identities or created duplicates.");
                Require(((AttributeReference)tr.GetObject(pageNumberId, OpenMode.ForRead)).TextString == "432" && !userLineId.IsErased, "Updating linked sheets erased a manual edit.");
                foreach (var linked in new[] { (firstId, first), (secondId, second) })
                {
                    var layout = (Layout)tr.GetObject(linked.Item1, OpenMode.ForRead);
                    var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    // GetViewports()[0] is the layout's overall paper-space viewport; the single
                    // other viewport is the clipped content viewport.
                    var overallViewport = layout.GetViewports()[0];
                    var entities = block.Cast<ObjectId>().Select(item => tr.GetObject(item, OpenMode.ForRead)).ToList();
                    // Headings are checked only on sheet 1, and only once an update has replaced
                    // the simulated older captions.
                    if (linked.Item1 == firstId && oldCaptionId.IsErased)
                        CheckRevisionHeadings(entities.OfType<BlockReference>()
                            .Select(reference => (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead))
                            .Single(definition => definition.Name.StartsWith("GD_FORM3_", StringComparison.Ordinal))
                            .Cast<ObjectId>().Select(item => tr.GetObject(item, OpenMode.ForRead))
                            .OfType<DBText>().Where(t => !(t is AttributeDefinition)).ToList());
                    var viewport = entities.OfType<Viewport>().Single(v => v.ObjectId != overallViewport);
                    Require((viewport.ViewTarget - new Point3d(linked.Item2.Center.X, linked.Item2.Center.Y, 0)).Length < 1e-8, "Updated view target does not match the frame.");
                    // Twist plus sheet angle must be a whole number of turns. Atan2(sin, cos)
                    // folds the sum into (-pi, pi], so a twist of pi with an angle of pi gives
                    // 2pi, which folds to 0 and passes.
                    var updatedTwist = viewport.TwistAngle + linked.Item2.AngleRadians;
                    Require(Math.Abs(Math.Atan2(Math.Sin(updatedTwist), Math.Cos(updatedTwist))) < 1e-8 &&
                        viewport.Locked && viewport.NonRectClipOn && Near(viewport.CustomScale, options.MillimetersPerDrawingUnit / options.ScaleDenominator),
                        "Updated viewport lost its original scale protection, clipping or rotation.");
                    // Viewport centre minus view centre times scale gives the paper position of
                    // the model origin of the view. It must equal ToPaper of the sheet centre, so
                    // clipping did not shift the drawing on the page.
                    Require(((new Point2(viewport.CenterPoint.X, viewport.CenterPoint.Y) -
                        new Point2(viewport.ViewCenter.X, viewport.ViewCenter.Y) * viewport.CustomScale) -
                        ToPaper(linked.Item2.Center, linked.Item2, options)).Length < 1e-6,
                        "Updated viewport shifts the model centre in paper space after clipping.");
                    var contour = (Polyline)tr.GetObject(viewport.NonRectClipEntityId, OpenMode.ForRead);
                    var boundary = Enumerable.Range(0, contour.NumberOfVertices).Select(i => contour.GetPoint2dAt(i))
                        .Select(p => new Point2(p.X, p.Y)).ToList();
                    // Single requires the sheet's visible region to produce exactly one contour.
                    // The contour is converted to paper coordinates and compared in any start
                    // vertex or direction.
                    var expectedBoundary = ViewportContours.Build(
                        partition.VisibleRegions[linked.Item2.Number]).Single()
                        .Select(p => ToPaper(p, linked.Item2, options)).ToList();
                    Require(SamePolygon(boundary, expectedBoundary), "Moved sheet or neighbour retained a stale clipping boundary.");
                    var labels = entities.OfType<MText>().Where(t => t.Contents.StartsWith("Линия совмещения с листом ", StringComparison.Ordinal)).ToList();
                    // With two sheets, the caption on sheet n must name sheet 3 - n, so sheet 1's
                    // caption ends in " 2" and sheet 2's in " 1". When the sheets are apart, no
                    // caption may remain.
                    Require(adjoining ? labels.Count == 1 && labels[0].Contents.EndsWith(" " + (3 - linked.Item2.Number).ToString(Invariant), StringComparison.Ordinal) : labels.Count == 0, "Old or missing match-line caption after updating adjoining sheets.");
                }
                if (!adjoining)
                {
                    Require((ReadIndexNumber(tr, overviewId, "1").DistanceTo(originalIndexPosition) > 1.0),
                        "The overview scheme did not follow the moved sheet.");
                }
            }
        }
    }

    /// <summary>
    /// Returns the position of the only MText whose Contents is exactly the given number. Single
    /// throws if none or several match.
    /// </summary>
    static Point3d ReadIndexNumber(Transaction tr, ObjectId layoutId, string number)
    {
        var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
        return ((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<MText>()
            .Single(t => t.Contents == number).Location;
    }

    /// <summary>
    /// Checks the six revision headings against fixed cells in block units. For example, "Подп."
    /// spans 40 to 55, so it must be centred at X = 47.5. All headings share the baseline of the
    /// first label and use height 2.5 with width factor 0.85.
    /// </summary>
    static void CheckRevisionHeadings(List<DBText> labels)
    {
        var cells = new[] { ("Изм.", 0.0, 10.0), ("Кол.уч.", 10.0, 20.0), ("Лист", 20.0, 30.0),
            ("№ док.", 30.0, 40.0), ("Подп.", 40.0, 55.0), ("Дата", 55.0, 65.0) };
        // The count check comes first, so an extra or missing heading fails here rather than at
        // Single below.
        Require(labels.Count == cells.Length, "The revision row must contain six plain-text headings.");
        var baseline = labels[0].AlignmentPoint.Y;
        foreach (var cell in cells)
        {
            var label = labels.Single(t => t.TextString == cell.Item1);
            Require(label.HorizontalMode == TextHorizontalMode.TextCenter &&
                label.VerticalMode == TextVerticalMode.TextBase && Near(label.AlignmentPoint.X, (cell.Item2 + cell.Item3) / 2) &&
                Near(label.AlignmentPoint.Y, baseline) && Near(label.Position.Y, baseline) &&
                Near(label.Height, 2.5) && Near(label.WidthFactor, 0.85),
                "Revision heading baseline or alignment differs: " + cell.Item1);
            var ext = label.GeometricExtents;
            // Text extents must keep 0.24 units clear of the cell edges. For "Изм." that is X in
            // [0.24, 9.76] and Y in [30.24, 34.76].
            Require(ext.MinPoint.X >= cell.Item2 + .24 && ext.MaxPoint.X <= cell.Item3 - .24 &&
                ext.MinPoint.Y >= 30.24 && ext.MaxPoint.Y <= 34.76,
                "Revision heading exceeds its padded cell: " + cell.Item1);
        }
    }

    /// <summary>
    /// Draws grey (ACI 8) lines every 25 units over the bounding box of all sheet corners, padded
    /// by one cell. Min throws on a plan with no sheets.
    /// </summary>
    static void AddGrid(Database db, LayoutPlan plan, IReadOnlyList<Point2> route)
    {
        var pts = plan.Sheets.SelectMany(s => s.Corners).ToList();
        // Bounds snap outward to multiples of 25 and then add one more cell. A minimum X of -37
        // becomes floor(-1.48) * 25 - 25 = -75.
        double minX = Math.Floor(pts.Min(p => p.X) / 25) * 25 - 25, maxX = Math.Ceiling(pts.Max(p => p.X) / 25) * 25 + 25;
        double minY = Math.Floor(pts.Min(p => p.Y) / 25) * 25 - 25, maxY = Math.Ceiling(pts.Max(p => p.Y) / 25) * 25 + 25;
        // The grid is committed straight away, so it is in model space before Generate runs.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            void Add(Entity e) { model.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
            for (double x = minX; x <= maxX; x += 25) { var l = new Line(new Point3d(x, minY, 0), new Point3d(x, maxY, 0)); l.ColorIndex = 8; Add(l); }
            for (double y = minY; y <= maxY; y += 25) { var l = new Line(new Point3d(minX, y, 0), new Point3d(maxX, y, 0)); l.ColorIndex = 8; Add(l); }
            if (route != null) { var p = new Polyline { ColorIndex = 1 }; for (int i = 0; i < route.Count; i++) p.AddVertexAt(i, new Point2d(route[i].X, route[i].Y), 0, 0, 0); Add(p); }
            tr.Commit();
        }
    }

    /// <summary>
    /// Generates layouts for one plan and checks each one against the plan, the partition and fixed
    /// sheet geometry. The JSON report is added to reports before any check, so a scenario that
    /// fails still appears with status STARTED. On success the totals are checked and one line is
    /// appended to summary.
    /// </summary>
    static void RunScenario(Database db, LayoutPlan plan, TopoPlanOptions options, List<object> reports, StringBuilder summary, bool requireFragment = false)
    {
        var partition = SheetPartition.Build(plan.Sheets);
        var layouts = new List<object>();
        var report = Obj("prefix", options.LayoutPrefix, "status", "STARTED", "sheetCount", plan.Sheets.Count,
            "sheets", plan.Sheets.Select(s => Obj("number", s.Number, "format", s.Format.Name, "paperMm", new[] { s.Format.WidthMm, s.Format.HeightMm }, "center", XY(s.Center), "angleRadians", s.AngleRadians, "corners", s.Corners.Select(XY).ToArray())).ToArray(),
            "partition", partition.VisibleRegions.Select(r => Obj("sheet", r.Key, "regions", r.Value.Select(p => p.Select(XY).ToArray()).ToArray())).ToArray(),
            "matchLines", partition.MatchLines.Select(m => Obj("a", m.SheetA, "b", m.SheetB, "start", XY(m.Start), "end", XY(m.End))).ToArray(), "layouts", layouts);
        reports.Add(report);
        // Every sheet must keep some visible region after the partition; a fully hidden sheet
        // would give a layout with no content viewport.
        Require(partition.EmptySheetNumbers.Count == 0, "Fixture contains a completely hidden sheet.");
        // Generation must restore the LAYOUTCREATEVIEWPORT preference.
        var oldCreateViewport = Application.GetSystemVariable("LAYOUTCREATEVIEWPORT");
        int created;
        // LAYOUTCREATEVIEWPORT is forced to 1 before generation, so new layouts would receive
        // automatic viewports. The value must still be 1 afterwards, meaning Generate restored
        // what it found. The check at 460 then catches any automatic viewport left behind.
        try { Application.SetSystemVariable("LAYOUTCREATEVIEWPORT", 1); created = DrawingWriter.Generate(db, plan, options); Require(Convert.ToInt32(Application.GetSystemVariable("LAYOUTCREATEVIEWPORT")) == 1, "Layout viewport preference was not restored."); }
        finally { Application.SetSystemVariable("LAYOUTCREATEVIEWPORT", oldCreateViewport); }
        // One layout per sheet plus the overview layout.
        Require(created == plan.Sheets.Count + 1, "Unexpected number of generated layouts.");
        int allViewports = 0, layoutsFound = 0, fragmentCount = 0;
        // This transaction is never committed. The page-number edit below, and any other change
        // made here, is rolled back when it is disposed.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            bool Named(BlockReference b, string prefix) =>
                ((BlockTableRecord)tr.GetObject(b.BlockTableRecord, OpenMode.ForRead)).Name.StartsWith(prefix, StringComparison.Ordinal);
            foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            {
                // Earlier scenarios' layouts stay in the drawing, so only this prefix is counted.
                // The prefixes do not nest: "GD_MANY_001" does not start with "GD_MAN_".
                if (!entry.Key.StartsWith(options.LayoutPrefix, StringComparison.Ordinal)) continue;
                layoutsFound++;
                bool overview = entry.Key == options.LayoutPrefix + "Схема";
                // Layout names use three-digit sheet numbers, so sheet 7 must be prefix + "007".
                // Single throws on a prefixed layout that matches no sheet.
                var sheet = overview ? null : plan.Sheets.Single(s => entry.Key == options.LayoutPrefix + s.Number.ToString("D3", Invariant));
                var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                var objects = ((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
                var references = objects.OfType<BlockReference>().ToList();
                var border = references.Single(b => Named(b, "GD_BORDER_"));
                Require(references.Any(b => Named(b, "GD_FORM3_")), "Title block must remain a block.");
                var borderObjects = ((BlockTableRecord)tr.GetObject(border.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
                // The overview is always checked as 420 x 297 mm.
                double paperWidth = overview ? 420 : sheet.Format.WidthMm;
                double paperHeight = overview ? 297 : sheet.Format.HeightMm;
                // The pagination cell is 7 mm tall and 10 mm wide in the top-right corner. On A3
                // (420 x 297) the vertical edge runs at X = 405 from Y = 292 to 285, and the
                // bottom edge at Y = 285 from X = 405 to 415.
                Require(borderObjects.OfType<Line>().Any(l => Near(l.StartPoint.X, paperWidth - 15) && Near(l.EndPoint.X, paperWidth - 15) && Near(l.StartPoint.Y, paperHeight - 5) && Near(l.EndPoint.Y, paperHeight - 12)), "Pagination cell vertical dimension must be 7mm.");
                Require(borderObjects.OfType<Line>().Any(l => Near(l.StartPoint.X, paperWidth - 15) && Near(l.EndPoint.X, paperWidth - 5) && Near(l.StartPoint.Y, paperHeight - 12) && Near(l.EndPoint.Y, paperHeight - 12)), "Pagination cell horizontal dimension must be 10mm.");
                var title = references.Single(b => Named(b, "GD_FORM3_"));
                var titleBlock = (BlockTableRecord)tr.GetObject(title.BlockTableRecord, OpenMode.ForRead);
                var titleObjects = titleBlock.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).ToList();
                CheckRevisionHeadings(titleObjects.OfType<DBText>()
                    .Where(t => !(t is AttributeDefinition)).ToList());
                Require(titleObjects.OfType<MText>().All(t => Near(t.TextHeight, 2.5)), "Title captions must share height 2.5mm.");
                var attributes = titleObjects.OfType<AttributeDefinition>().ToList();
                Require(attributes.All(t => Near(t.Height, 2.5)), "Title fields must share height 2.5mm.");
                foreach (ObjectId attributeId in title.AttributeCollection) { var attribute = (AttributeReference)tr.GetObject(attributeId, OpenMode.ForRead); Require(Near(attribute.Height, 2.5), "Title reference height differs from 2.5mm."); }
                var captions = borderObjects.OfType<MText>().ToList();
                Require(captions.Any(t => t.Contents.EndsWith("Согласовано", StringComparison.Ordinal)) == options.IncludeApprovalStamp, "Approval toggle failed.");
                if (options.IncludeApprovalStamp)
                {
                    var appr = captions.Single(t => t.Contents.EndsWith("Согласовано", StringComparison.Ordinal));
                    Require(appr.Attachment == AttachmentPoint.MiddleLeft && Near(appr.Location.X, 7.5) &&
                        Near(appr.Location.Y, 90.5) && Near(appr.Rotation, Math.PI / 2), "Approval text must start at the physical bottom of its cell.");
                }
                // Page numbers run on from StartPageNumber in sheet order, and the overview takes
                // the number after the last sheet.
                int expectedNumber = options.StartPageNumber + (overview ? plan.Sheets.Count : sheet.Number - 1);
                var pageAttribute = borderObjects.OfType<AttributeDefinition>().Single(t => t.Tag == "PAGE_NUMBER");
                Require(!pageAttribute.Constant && !pageAttribute.Invisible && Near(pageAttribute.Height, 2.5), "Page number must be an editable visible attribute.");
                var pageReference = border.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForWrite))
                    .Single(a => a.Tag == "PAGE_NUMBER");
                // The page number must sit at the centre of the cell: (W - 10, H - 8.5), so (410,
                // 288.5) on A3.
                Require(pageReference.TextString == expectedNumber.ToString(Invariant) && Near(pageReference.AlignmentPoint.X, paperWidth - 10) && Near(pageReference.AlignmentPoint.Y, paperHeight - 8.5), "Continuous page number missing or misaligned.");
                // Writes 987 to this reference only and checks that the attribute definition's
                // default text is unchanged. The number is then written back.
                pageReference.TextString = "987"; pageReference.AdjustAlignment(db);
                Require(pageReference.TextString == "987" && pageAttribute.TextString == expectedNumber.ToString(Invariant), "Editing a page number must change only this block reference.");
                pageReference.TextString = expectedNumber.ToString(Invariant); pageReference.AdjustAlignment(db);
                // Each paper entity is checked, recursing into block contents and attributes, for
                // an explicit black colour.
                foreach (var entity in objects.OfType<Entity>()) CheckPaperColour(tr, entity);
                var layoutViewports = layout.GetViewports();
                Require(layoutViewports.Count > 0, "Overall paper-space viewport missing.");
                // Every viewport apart from the overall one is content and must be on GD_VIEWPORT;
                // an automatically created viewport would be on another layer.
                var contentViewports = objects.OfType<Viewport>().Where(v => v.ObjectId != layoutViewports[0]).ToList();
                Require(contentViewports.All(v => v.Layer == "GD_VIEWPORT"), "Unexpected automatic viewport remains on layout.");
                var viewportReports = new List<object>();
                var layoutReport = Obj("name", entry.Key, "overview", overview, "media", layout.CanonicalMediaName,
                    "plotter", layout.PlotConfigurationName, "paperMm", new[] { layout.PlotPaperSize.X, layout.PlotPaperSize.Y }, "rotation", layout.PlotRotation.ToString(), "viewports", viewportReports);
                layouts.Add(layoutReport);
                // The overview expects no content viewports, so the sheet-based conversion below
                // never runs with a null sheet.
                var expectedContours = overview ? new List<List<Point2>>() : ViewportContours.Build(partition.VisibleRegions[sheet.Number]);
                Require(contentViewports.Count == expectedContours.Count, "Viewport count differs from partition: " + entry.Key);
                var expectedClips = expectedContours.Select(p => p.Select(v => ToPaper(v, sheet, options)).ToList()).ToList();
                foreach (var viewport in contentViewports)
                {
                    var item = Obj("locked", viewport.Locked, "scale", viewport.CustomScale, "nonRectClipOn", viewport.NonRectClipOn, "twistAngle", viewport.TwistAngle);
                    viewportReports.Add(item);
                    // 2.0 is the 1000 / 500 scale of these options. The clip entity must also
                    // exist.
                    Require(viewport.Locked && Math.Abs(viewport.CustomScale - 2.0) < 1e-9 && viewport.NonRectClipOn && !viewport.NonRectClipEntityId.IsNull, "Viewport lock/scale/nonrect clip failed: " + entry.Key);
                    Require(!((LayerTableRecord)tr.GetObject(viewport.LayerId, OpenMode.ForRead)).IsPlottable, "Viewport layer is printable.");
                    var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // GD_PREVIEW and GD_MANUAL must be frozen in the viewport, so planning frames
                    // do not show through on paper.
                    Require(viewport.IsLayerFrozenInViewport(layerTable["GD_PREVIEW"]) && viewport.IsLayerFrozenInViewport(layerTable["GD_MANUAL"]), "Construction frames remain visible inside viewport.");
                    var totalAngle = viewport.TwistAngle + sheet.AngleRadians;
                    Require(Math.Abs(Math.Atan2(Math.Sin(totalAngle), Math.Cos(totalAngle))) < 1e-8, "Viewport rotation failed: " + entry.Key);
                    var clip = tr.GetObject(viewport.NonRectClipEntityId, OpenMode.ForRead) as Polyline;
                    Require(clip != null && clip.Closed && clip.NumberOfVertices >= 3, "Invalid viewport clipping polyline: " + entry.Key);
                    Require(!((LayerTableRecord)tr.GetObject(clip.LayerId, OpenMode.ForRead)).IsPlottable, "Clip contour is printable.");
                    var points = Enumerable.Range(0, clip.NumberOfVertices).Select(i => { var p = clip.GetPoint2dAt(i); return new Point2(p.X, p.Y); }).ToList();
                    item["clipPaper"] = points.Select(XY).ToArray();
                    // Each native clip must match one remaining expected contour, in any rotation
                    // or direction, and that contour is then removed. Two viewports therefore
                    // cannot both match the same contour.
                    int expected = expectedClips.FindIndex(p => SamePolygon(points, p));
                    Require(expected >= 0, "Native clipping polygon differs from expected partition: " + entry.Key);
                    expectedClips.RemoveAt(expected);
                    allViewports++;
                }
                double width = overview ? 420 : sheet.Format.WidthMm, height = overview ? 297 : sheet.Format.HeightMm;
                var paperSize = layout.PlotPaperSize;
                // Either orientation of the media is accepted, so 297 x 420 passes for an A3
                // sheet.
                Require(Near(paperSize.X, width) && Near(paperSize.Y, height) || Near(paperSize.X, height) && Near(paperSize.Y, width), "Wrong physical media dimensions: " + entry.Key);
                var circles = objects.OfType<Circle>().Where(c => c.Layer == "GD_FRAME").ToList();
                // Index numbers are MText whose trimmed contents are plain digits;
                // NumberStyles.None rejects signs and separators. Each must have a circle on
                // GD_FRAME.
                var labels = objects.OfType<MText>().Where(t => int.TryParse(t.Contents.Trim(), System.Globalization.NumberStyles.None, Invariant, out _)).ToList();
                Require(labels.Count > 0 && labels.Count == circles.Count, "Each index number must have a circle: " + entry.Key);
                var circleReports = new List<object>(); layoutReport["numbers"] = circleReports;
                var numbers = new List<int>();
                // Index box in paper millimetres. The overview uses 25..395 by 70..275. Sheets
                // narrower than 300 mm use right edge W - 7 and 66..82 vertically. Wider sheets
                // use 22..(W - 195) by 14..48, so A3 gives 22..225 by 14..48.
                double boxLeft = overview ? 25 : 22, boxRight = overview ? 395 : width < 300 ? width - 7 : width - 195;
                double boxBottom = overview ? 70 : width < 300 ? 66 : 14, boxTop = overview ? 275 : width < 300 ? 82 : 48;
                foreach (var label in labels)
                {
                    int value = int.Parse(label.Contents.Trim(), Invariant);
                    // Numbers must lie in 1..sheet count and appear only once per layout.
                    Require(value >= 1 && value <= plan.Sheets.Count && !numbers.Contains(value), "Invalid/duplicate index number: " + entry.Key);
                    numbers.Add(value);
                    Require(Near(label.TextHeight, 2.5) && label.Attachment == AttachmentPoint.MiddleCenter, "Index number must be centred at h=2.5mm: " + entry.Key);
                    // The circle is the one centred on the label's location within 1e-6.
                    var circle = circles.SingleOrDefault(c => c.Center.DistanceTo(label.Location) < 1e-6);
                    Require(circle != null && circle.Radius >= 2.499999, "Missing/undersized centred circle: " + entry.Key);
                    Require(circle.Center.X - circle.Radius >= boxLeft - 1e-6 && circle.Center.X + circle.Radius <= boxRight + 1e-6 &&
                        circle.Center.Y - circle.Radius >= boxBottom - 1e-6 && circle.Center.Y + circle.Radius <= boxTop + 1e-6,
                        "Index circle clips outside its box: " + entry.Key);
                    // Half the diagonal of the text extents must fit in the radius. Text 3 x 2 mm
                    // gives sqrt(13) / 2 ≈ 1.80, within a 2.5 mm circle.
                    Require(Math.Sqrt(label.ActualWidth * label.ActualWidth + label.ActualHeight * label.ActualHeight) / 2 <= circle.Radius + 1e-6, "Number does not fit its circle: " + entry.Key);
                    circleReports.Add(Obj("number", value, "heightMm", label.TextHeight, "center", new[] { circle.Center.X, circle.Center.Y }, "radiusMm", circle.Radius));
                }
                // Circles may touch but not overlap: each pair must be at least the sum of their
                // radii apart, within 1e-6.
                for (int a = 0; a < circles.Count; a++) for (int b = a + 1; b < circles.Count; b++)
                        Require(circles[a].Center.DistanceTo(circles[b].Center) >= circles[a].Radius + circles[b].Radius - 1e-6, "Index circles overlap: " + entry.Key);
                // A mini-index is treated as a fragment when any MText contains "фрагмент".
                bool fragment = objects.OfType<MText>().Any(t => t.Contents.Contains("фрагмент"));
                if (fragment) fragmentCount++;
                if (overview) Require(numbers.Count == plan.Sheets.Count, "Complete index omitted a number.");
                else
                {
                    Require(numbers.Contains(sheet.Number), "Mini-index omitted its current sheet.");
                    // A sheet's mini-index must show itself and at least min(3, sheet count)
                    // numbers. If it shows fewer than all sheets, it must carry the fragment
                    // notice.
                    Require(numbers.Count >= Math.Min(3, plan.Sheets.Count), "Mini-index omitted neighbouring sheets.");
                    Require(numbers.Count == plan.Sheets.Count || fragment, "Partial mini-index has no fragment notice.");
                }
                layoutReport["fragment"] = fragment;
                if (!overview)
                {
                    var north = references.Single(b => b.Layer == "GD_NORTH");
                    // Folds the symbol's rotation into (-pi, pi] before comparing it with the 45
                    // degree limit.
                    double northAngle = Math.Atan2(Math.Sin(north.Rotation), Math.Cos(north.Rotation));
                    // +Y is north for angle 0, and the paper symbol angle is
                    // model rotation plus its block angle.
                    double arrow = northAngle + sheet.AngleRadians;
                    Require(Math.Abs(Math.Atan2(Math.Sin(arrow), Math.Cos(arrow))) < 1e-8, "North arrow does not point along model +Y.");
                    Require(!options.RestrictNorthRotation || Math.Abs(northAngle) <= Math.PI / 4 + 1e-8, "North arrow exceeds the enabled angle limit.");
                    // The symbol's 20 x 26 mm footprint must lie wholly inside one visible region
                    // in paper coordinates, so clipping never cuts it.
                    var northBounds = Geometry.Rectangle(new Point2(north.Position.X, north.Position.Y), 20, 26, northAngle);
                    Require(partition.VisibleRegions[sheet.Number]
                        .Select(r => r.Select(p => ToPaper(p, sheet, options)).ToList())
                        .Any(r => northBounds.All(p => Geometry.Contains(r, p))),
                        "North symbol is outside clipped viewport.");
                    Require(objects.OfType<MText>().Any(t => t.Contents == "Схема расположения листов" && Near(t.TextHeight, 3.5)), "Mini-index title missing.");
                    if (requireFragment) Require(numbers.Count <= 10, "Mini-index still shrinks too many sheets into the box.");
                    var contents = contentViewports.Select(v => (Polyline)tr.GetObject(v.NonRectClipEntityId, OpenMode.ForRead)).Select(p =>
                        Enumerable.Range(0, p.NumberOfVertices).Select(i => { var q = p.GetPoint2dAt(i); return new Point2(q.X, q.Y); }).ToList()).ToList();
                    var matchLabels = objects.OfType<MText>().Where(t => t.Contents.StartsWith("Линия совмещения с листом ", StringComparison.Ordinal)).ToList();
                    // Expected labels are one per distinct neighbour in plan.MatchLines, however
                    // many segments that neighbour shares.
                    int expectedNumbers = plan.MatchLines.Where(m => m.SheetA == sheet.Number || m.SheetB == sheet.Number)
                        .Select(m => m.SheetA == sheet.Number ? m.SheetB : m.SheetA).Distinct().Count();
                    Require(matchLabels.Count == expectedNumbers, "Missing match-line label.");
                    var matchLines = objects.OfType<Line>().Where(l => l.Layer == "GD_TEXT").ToList();
                    layoutReport["matchLeaders"] = matchLines.Select(l => Obj("start", new[] { l.StartPoint.X, l.StartPoint.Y }, "end", new[] { l.EndPoint.X, l.EndPoint.Y })).ToArray();
                    layoutReport["matchLabels"] = matchLabels.Select(t => Obj("text", t.Contents, "angle", t.Rotation, "center", new[] { t.Location.X, t.Location.Y }, "width", t.ActualWidth, "height", t.ActualHeight)).ToArray();
                    foreach (var t in matchLabels)
                    {
                        // The neighbour number is the last word of the caption.
                        int neighbour = int.Parse(t.Contents.Substring(t.Contents.LastIndexOf(' ') + 1), Invariant);
                        var bounds = Geometry.Rectangle(new Point2(t.Location.X, t.Location.Y), t.ActualWidth, t.ActualHeight, t.Rotation);
                        // Label rectangles must stay at least 0.49 mm inside the paper edge.
                        Require(bounds.All(p => p.X >= .49 && p.X <= width - .49 && p.Y >= .49 && p.Y <= height - .49), "Match label outside paper.");
                        Require(contents.All(p => !Geometry.Intersects(p, bounds)), "Match label overlaps visible model area.");
                        // Four 0.8 mm strips stand for the printed frame lines at X = 20, X = W -
                        // 5, Y = 5 and Y = H - 5. The label may cross none of them.
                        Require(new[] { Geometry.Rectangle(new Point2(20, height / 2), .8, height - 9.2, 0),
                            Geometry.Rectangle(new Point2(width - 5, height / 2), .8, height - 9.2, 0),
                            Geometry.Rectangle(new Point2((20 + width - 5) / 2, 5), width - 24.2, .8, 0),
                            Geometry.Rectangle(new Point2((20 + width - 5) / 2, height - 5), width - 24.2, .8, 0) }.All(p => !Geometry.Intersects(p, bounds)), "Match label crosses printed frame.");
                        // Parallel means the sine of the angle difference is near 0, so a label
                        // facing the opposite way along the line also passes.
                        Require(plan.MatchLines.Where(m => (m.SheetA == sheet.Number && m.SheetB == neighbour) ||
                            (m.SheetB == sheet.Number && m.SheetA == neighbour))
                            .Any(m => { var d = ToPaper(m.End, sheet, options) - ToPaper(m.Start, sheet, options);
                                return Math.Abs(Math.Sin(t.Rotation - Math.Atan2(d.Y, d.X))) < 1e-8; }), "Match label is not parallel to its line.");
                    }
                }
            }
        }
        // The total expected viewports is the contour count over all sheets, which must equal the
        // number actually checked.
        int expectedViewports = partition.VisibleRegions.Values.Sum(v => ViewportContours.Build(v).Count);
        Require(layoutsFound == created && allViewports == expectedViewports, "Scenario viewport/layout totals disagree.");
        // The forty-sheet fixture passes only if at least one mini-index was a fragment.
        Require(!requireFragment || fragmentCount > 0, "Large fixture did not exercise local mini-index fragments.");
        report["status"] = "PASS"; report["viewportCount"] = allViewports; report["fragmentCount"] = fragmentCount;
        summary.AppendLine(options.LayoutPrefix + " layouts=" + layoutsFound.ToString() + " viewports=" + allViewports.ToString() + " miniFragments=" + fragmentCount.ToString());
    }

    /// <summary>
    /// Viewports and anything on GD_VIEWPORT are skipped. Every other entity must have an explicit
    /// true-colour black (0, 0, 0), neither ByLayer nor the red current colour set in Run.
    /// </summary>
    static void CheckPaperColour(Transaction tr, Entity entity)
    {
        if (entity.Layer == "GD_VIEWPORT" || entity is Viewport) return;
        var colour = entity.Color;
        Require(colour.ColorMethod == Colors.ColorMethod.ByColor && colour.Red == 0 && colour.Green == 0 && colour.Blue == 0,
            "Paper entity inherited current colour: " + entity.GetType().Name);
        // Block contents and attribute references are checked too; a block definition used by
        // several references is checked once for each reference.
        if (entity is BlockReference reference)
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Entity child) CheckPaperColour(tr, child);
            foreach (ObjectId id in reference.AttributeCollection)
                CheckPaperColour(tr, (Entity)tr.GetObject(id, OpenMode.ForRead));
        }
    }

    /// <summary>
    /// Maps a model point to paper millimetres for one sheet. The offset from the sheet centre is
    /// rotated by minus the sheet angle and scaled by f = 2. The map's centre sits at X = 20 + half
    /// the map width and Y = H - 12 - half the map height. With angle 0, a point 10 units east of
    /// the centre lands 20 mm right of the map centre.
    /// </summary>
    static Point2 ToPaper(Point2 p, Sheet sheet, TopoPlanOptions options)
    {
        var local = p - sheet.Center; double c = Math.Cos(sheet.AngleRadians), s = Math.Sin(sheet.AngleRadians);
        double f = options.MillimetersPerDrawingUnit / options.ScaleDenominator; double titleTop = sheet.Format.HeightMm - 12;
        return new Point2(20 + sheet.ModelWidth * f / 2 + (local.X * c + local.Y * s) * f,
            titleTop - sheet.ModelHeight * f / 2 + (-local.X * s + local.Y * c) * f);
    }
    /// <summary>
    /// True when both polygons have the same vertices within 1e-6, in the same cyclic order, from
    /// any start and in either direction.
    /// </summary>
    static bool SamePolygon(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b)
    {
        if (a.Count != b.Count) return false;
        for (int offset = 0; offset < b.Count; offset++)
            foreach (var direction in new[] { -1, 1 })
            {
                bool same = true;
                // Adding b.Count keeps the index non-negative when walking backwards. With a = [P,
                // Q, R] and b = [R, Q, P], offset 2 and direction -1 read b[2], b[1], b[0] = P, Q,
                // R, which matches.
                for (int i = 0; i < a.Count; i++) if ((a[i] - b[(offset + direction * i + b.Count) % b.Count]).Length > 1e-6) { same = false; break; }
                if (same) return true;
            }
        return false;
    }
    /// <summary>
    /// Saves to a temporary DWG with a unique name in the target folder, then moves it onto the
    /// output name. While saving, the report holds temporaryDwg, so a failed save or move leaves
    /// the leftover file named in the JSON.
    /// </summary>
    static void SaveNewDrawing(Database db, string output, Dictionary<string, object> report)
    {
        string temp = Path.Combine(Path.GetDirectoryName(output)!, ".gdclip-" + Guid.NewGuid().ToString("N") + ".dwg");
        // The two-argument File.Move throws if the destination exists, so a file that appeared in
        // the meantime is not replaced.
        report["temporaryDwg"] = temp; db.SaveAs(temp, DwgVersion.Newest); File.Move(temp, output);
        report["savedDwg"] = output; report.Remove("temporaryDwg");
    }
    /// <summary>
    /// Absolute tolerance of 1e-5 drawing units, used for millimetre comparisons on paper.
    /// </summary>
    static bool Near(double a, double b) { return Math.Abs(a - b) < .00001; }
    /// <summary>
    /// Every failed check throws InvalidOperationException; CheckLinkedUpdate relies on that same
    /// exception type for the rejected overlap.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    static double[] XY(Point2 p) { return new[] { p.X, p.Y }; }
    /// <summary>
    /// Builds a dictionary from alternating key/value arguments. An odd count makes the last key
    /// read past the end of the array, and a repeated key makes Add throw.
    /// </summary>
    static Dictionary<string, object> Obj(params object[] values)
    {
        var result = new Dictionary<string, object>();
        for (int i = 0; i < values.Length; i += 2) result.Add((string)values[i], values[i + 1]);
        return result;
    }
    /// <summary>
    /// Minimal JSON writer for the report shapes used here: null, string, bool, dictionary,
    /// enumerable, double, and anything else via invariant Convert.ToString.
    /// </summary>
    static string Json(object value)
    {
        // Strings are tested before IEnumerable because a string is itself enumerable and would
        // otherwise come out as an array of characters.
        if (value == null) return "null"; if (value is string s)
        {
            var b = new StringBuilder("\""); foreach (char c in s) { if (c == '"') b.Append("\\\""); else if (c == '\\') b.Append("\\\\"); else if (c < ' ') b.Append("\\u" + ((int)c).ToString("x4", Invariant)); else b.Append(c); }
            return b.Append('"').ToString();
        }
        // Dictionaries are tested before IEnumerable because they are enumerable too. Bools are
        // written in lowercase because Convert.ToString would produce "True".
        if (value is bool flag) return flag ? "true" : "false"; if (value is IDictionary d) { var p = new List<string>(); foreach (DictionaryEntry e in d) p.Add(Json(e.Key.ToString()) + ":" + Json(e.Value)); return "{" + string.Join(",", p) + "}"; }
        if (value is IEnumerable e2) { var p = new List<string>(); foreach (var x in e2) p.Add(Json(x)); return "[" + string.Join(",", p) + "]"; }
        // "R" keeps doubles round-trippable; NaN and infinities are not valid JSON numbers and
        // become null.
        if (value is double dv) return double.IsNaN(dv) || double.IsInfinity(dv) ? "null" : dv.ToString("R", Invariant);
        return Convert.ToString(value, Invariant) ?? "null";
    }
}
