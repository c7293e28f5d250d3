/*
 * Runs an end-to-end check of the sheet layout pipeline inside the active drawing and reports PASS
 * or FAIL into a text file next to a new DWG. It first records how each paper format configures a
 * layout, then plans a fixed 350 by 170 unit rectangle, draws a line grid over it and generates
 * the layouts. It then walks every layout whose key starts with the prefix GD_QA_, checking
 * viewport scale, lock and clipping and the SHEET and SHEETS title attributes. Finally it compares
 * the counts with what SheetPartition and ViewportContours predict and saves the drawing. Any
 * exception after the path checks is caught and written as FAIL.
 */
namespace GeoDraftSheets.Cad
{
    using System;
    using System.IO;
    using System.Linq;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using GeoDraftSheets.Core;
    using GeoDraftSheets.UI;

    /// <summary>
    /// Regression test command. The DWG path comes from GD_TEST_OUTPUT in the process environment or is asked for.
    /// </summary>
    public sealed class SmokeTest
    {
        [CommandMethod("GDSELFTEST")]
        public void Run()
        {
            string output = Environment.GetEnvironmentVariable("GD_TEST_OUTPUT");
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The command stops silently when the gate refuses entry; the reason string is not
            // shown to the user.
            if (!DemoCommandGate.TryEnter(doc, out string reason)) return;
            if (string.IsNullOrWhiteSpace(output))
            {
                var prompt = new PromptStringOptions("\nАбсолютный путь нового тестового DWG (существующий файл не перезаписывается): ")
                { AllowSpaces = true };
                PromptResult pathResult = doc.Editor.GetString(prompt);
                if (pathResult.Status != PromptStatus.OK) return;
                // Surrounding quotes are stripped so that a path pasted with quotes still passes
                // the rooted-path and extension checks.
                output = pathResult.StringResult.Trim().Trim('"');
            }
            if (string.IsNullOrWhiteSpace(output) || !Path.IsPathRooted(output) ||
                !string.Equals(Path.GetExtension(output), ".dwg", StringComparison.OrdinalIgnoreCase))
            {
                doc.Editor.WriteMessage("\nGDSELFTEST skipped: required absolute path ending in .dwg.");
                return;
            }
            // Both the DWG and its result file must be new, so a stale PASS from an earlier run
            // can never be mistaken for the current one.
            if (File.Exists(output) || File.Exists(output + ".result.txt"))
            {
                doc.Editor.WriteMessage("\nGDSELFTEST skipped: DWG or result file already exists. Choose a new path.");
                return;
            }
            try
            {
                var mediaLog = new System.Text.StringBuilder();
                // A5 is appended to the standard list so that a size outside the allowed sheet
                // formats is also logged; each Layout is a throwaway object used only to read back
                // the paper settings.
                foreach (PaperFormat f in StandardFormats.All.Concat(new[] { new PaperFormat("A5", 148.0, 210.0) }))
                    using (Layout layout = new Layout())
                    {
                        DrawingWriter.ConfigurePaper(layout, f.WidthMm, f.HeightMm);
                        mediaLog.AppendLine($"{f.Name}: {layout.CanonicalMediaName}; {layout.PlotPaperSize}; margins={layout.PlotPaperMargins}");
                    }
                // The media log goes to a separate file and does not affect PASS or FAIL.
                File.WriteAllText(output + ".media.txt", mediaLog.ToString());

                // With 1000 mm per drawing unit at 1:500, one unit maps to 1000 / 500 = 2 paper
                // millimetres, which is the CustomScale the viewport check later requires.
                var topoOptions = new TopoPlanOptions
                {
                    AllowedFormats = new[] { new PaperFormatOption { Name = "A3", WidthMm = 420, HeightMm = 297 } },
                    ScaleDenominator = 500, MillimetersPerDrawingUnit = 1000.0, OverlapMm = 10.0,
                    AllowRotation = false, IncludeIndexSheet = true, LayoutPrefix = "GD_QA_",
                    TitleBlock = new TitleBlockOptions
                    {
                        FontName = "GOST_Common Italic.ttf", ProjectName = "Проверка плагина", ObjectName = "Тестовый участок",
                        Organization = "GeoDraftSheets", DocumentCode = "GD-QA", DrawingTitle = "Топографический план",
                        Date = "11.26"
                    }
                };
                // The rectangle is 350 by 170 units; at 2 mm per unit that is 700 by 340 mm of
                // paper to split into A3 sheets with a 10 mm overlap and no rotation.
                var plan = LayoutEngine.PlanArea(new[] {
                    new Point2(500000.0, 6000000.0), new Point2(500350.0, 6000000.0),
                    new Point2(500350.0, 6000170.0), new Point2(500000.0, 6000170.0) }, PlannerBridge.ToCore(topoOptions));
                // The grid is committed before Preview and Generate run, so the viewports have
                // model-space content to show.
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                    // A 25-unit grid of lines over the planned area.
                    for (double x = 500000.0; x <= 500350.0; x += 25.0)
                    {
                        var vertical = new Line(new Point3d(x, 6000000.0, 0), new Point3d(x, 6000170.0, 0));
                        modelSpace.AppendEntity(vertical); tr.AddNewlyCreatedDBObject(vertical, true);
                    }
                    // The loop stops at y = 6000150 because the next step, 6000175, is past the
                    // top edge, so 7 horizontal lines are drawn, against 15 vertical ones from
                    // 500000 to 500350.
                    for (double y = 6000000.0; y <= 6000170.0; y += 25.0)
                    {
                        var horizontal = new Line(new Point3d(500000.0, y, 0), new Point3d(500350.0, y, 0));
                        modelSpace.AppendEntity(horizontal); tr.AddNewlyCreatedDBObject(horizontal, true);
                    }
                    tr.Commit();
                }
                DrawingWriter.Preview(doc.Database, plan);
                int created = DrawingWriter.Generate(doc.Database, plan, topoOptions);
                // Generate must create one layout per planned sheet plus one for the index sheet
                // that IncludeIndexSheet requests.
                if (created != plan.Sheets.Count + 1) throw new InvalidOperationException("Wrong layout count");

                int viewports = 0, titles = 0;
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in dict)
                    {
                        // Layouts from other runs or from the user are skipped by the prefix test.
                        if (!entry.Key.StartsWith("GD_QA_", StringComparison.Ordinal)) continue;
                        var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                        var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                        foreach (ObjectId id in block)
                        {
                            var obj = tr.GetObject(id, OpenMode.ForRead);
                            // Only viewports on the GD_VIEWPORT layer are checked and counted;
                            // viewports on other layers are ignored.
                            if (obj is Viewport viewport && string.Equals(viewport.Layer, "GD_VIEWPORT", StringComparison.Ordinal))
                            {
                                // A viewport fails if it is unlocked, if its scale differs from 2
                                // by more than 1e-9, or if it has no polygonal clip boundary.
                                if (!viewport.Locked || Math.Abs(viewport.CustomScale - 2.0) > 1e-9 ||
                                    !viewport.NonRectClipOn || viewport.NonRectClipEntityId.IsNull)
                                    throw new InvalidOperationException($"Viewport scale/lock failed: layout={entry.Key}, number={viewport.Number}, scale={viewport.CustomScale:R}, locked={viewport.Locked}");
                                viewports++;
                            }
                            if (obj is BlockReference block_reference)
                                foreach (ObjectId attributeId in block_reference.AttributeCollection)
                                {
                                    var attribute = (AttributeReference)tr.GetObject(attributeId, OpenMode.ForRead);
                                    // Each SHEET attribute counts one title block, so titles equal
                                    // to created means exactly one SHEET tag per generated layout.
                                    if (attribute.Tag == "SHEET")
                                    {
                                        // The layout whose key ends in that suffix must show the
                                        // total layout count; every other layout must show the
                                        // number from its last three characters, for example
                                        // GD_QA_003 gives "3".
                                        string expected = entry.Key.EndsWith("Схема", StringComparison.Ordinal)
                                            ? created.ToString() : int.Parse(entry.Key.Substring(entry.Key.Length - 3)).ToString();
                                        if (attribute.TextString != expected) throw new InvalidOperationException("Wrong SHEET attribute in " + entry.Key + ": " + attribute.TextString);
                                        titles++;
                                    }
                                    if (attribute.Tag == "SHEETS")
                                    {
                                        // Only the layout ending in 001 carries the total in
                                        // SHEETS, for example "5" when five layouts were created;
                                        // all other layouts must leave it empty.
                                        string expected = entry.Key.EndsWith("001", StringComparison.Ordinal)
                                            ? created.ToString() : "";
                                        if (attribute.TextString != expected) throw new InvalidOperationException("Wrong SHEETS attribute in " + entry.Key + ": " + attribute.TextString);
                                    }
                                }
                        }
                    }
                }
                // One viewport must exist for each visible polygon of each sheet.
                var partition = SheetPartition.Build(plan.Sheets);
                // Each sheet's visible parts may be split into several contours, and each contour
                // is expected to get its own viewport.
                int expectedViewports = partition.VisibleRegions.Values.Sum(parts =>
                    ViewportContours.Build(parts).Count);
                if (viewports != expectedViewports || titles != created)
                    throw new InvalidOperationException("Viewport/title block count failed");

                // The drawing is saved only after every check has passed, in the AC1032 DWG
                // format.
                doc.Database.SaveAs(output, DwgVersion.AC1032);
                // The result file records the counts that were verified, so a harness can read
                // more than the PASS line.
                File.WriteAllText(output + ".result.txt",
                    $"PASS\nLayouts={created}\nViewports={viewports}\nTitleBlocks={titles}\nScale=2 (metres, 1:500)\n");
                doc.Editor.WriteMessage("\nGDSELFTEST PASS " + output);
            }
            catch (System.Exception ex)
            {
                // The failure text is the full exception, including the layout key, viewport
                // number and scale given in the thrown messages.
                File.WriteAllText(output + ".result.txt", "FAIL\n" + ex);
                doc.Editor.WriteMessage("\nGDSELFTEST FAIL " + ex);
            }
        }
    }
}
