/*
 * Connects the GeoDraft sheet planner to AutoCAD. It registers commands, hosts a palette, and
 * remembers which polyline was picked in each open drawing, per planning mode. Palette buttons do
 * not do the work themselves; they queue the matching GD* command. Each command goes through Run,
 * which checks the command gate and reports any exception in the panel and on the command line.
 * Preview and Generate build a plan in Calculate, either from the picked polyline or from manual
 * frames, and PreparePlan cleans it before DrawingWriter draws previews or creates layouts.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using Core = GeoDraftSheets.Core;
using GeoDraftSheets.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GeoDraftSheets.Cad
{
    /// <summary>
    /// AutoCAD calls Initialize when the assembly loads and Terminate when it unloads. All state is
    /// static, so every document shares one palette and one panel.
    /// </summary>
    public sealed class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Created on the first GEODRAFT call and kept until Terminate. A null value means the
        /// panel events have not been wired yet.
        /// </summary>
        private static PaletteSet palette;
        private static TopoPlanControl panel;
        /// <summary>
        /// Stores the picked polyline per drawing and per planning mode, so switching between area
        /// and route keeps both picks. Entries are removed when a drawing is destroyed. An ObjectId
        /// may still point to an erased entity, so every reader also checks IsValid and IsErased.
        /// </summary>
        private static readonly Dictionary<Document, Dictionary<PlanningMode, ObjectId>> selections = new Dictionary<Document, Dictionary<PlanningMode, ObjectId>>();
        public void Initialize()
        {
            // Both handlers are static, so the matching unsubscribes in Terminate detach exactly
            // these delegates.
            AcadApp.DocumentManager.DocumentToBeDestroyed += DocumentClosing;
            AcadApp.DocumentManager.DocumentActivated += DocumentActivated;
        }

        public void Terminate()
        {
            AcadApp.DocumentManager.DocumentToBeDestroyed -= DocumentClosing;
            AcadApp.DocumentManager.DocumentActivated -= DocumentActivated;
            palette?.Dispose();
            palette = null;
            panel = null;
            selections.Clear();
        }
        private static void DocumentClosing(object sender, DocumentCollectionEventArgs e)
        {
            // Removing the entry stops the Document key, and its ObjectIds, from outliving the
            // drawing.
            selections.Remove(e.Document);
        }

        private static void DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            // The panel is shared by all drawings, so on activation the selection message is
            // rebuilt for the new drawing. Any preview is also cleared, because it belonged to the
            // previously active drawing.
            RefreshSelectionMessage(e.Document);
            panel?.SetPreview(Array.Empty<SheetPreview>(), "Чертёж изменён. Рассчитайте раскладку заново.");
            panel?.SetStatus("Чертёж изменён. Рассчитайте раскладку заново.", false);
        }

        [CommandMethod("GEODRAFT")]
        public void Show()
        {
            Document document = AcadApp.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            string gateMessage;
            // If the gate refuses, its message is shown as an error and the palette is neither
            // created nor shown.
            if (!DemoCommandGate.TryEnter(document, out gateMessage))
            {
                panel?.SetStatus(gateMessage, true);
                return;
            }

            // Lazy creation means the panel handlers below are attached exactly once, however many
            // times GEODRAFT is run.
            if (palette == null)
            {
                panel = new TopoPlanControl();
                palette = new PaletteSet("ГеоДрафт · Листы", "GEODRAFT", new System.Guid("9C58AD44-A3CC-4183-BFFC-887A8E339CA2"))
                {
                    MinimumSize = new System.Drawing.Size(410, 480),
                    Size = new System.Drawing.Size(520, 800),
                    Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton
                };
                palette.AddVisual("Оформление листов", panel, true);
                // A mode change in the panel must re-check whether this drawing already has a
                // polyline stored for the newly chosen mode.
                panel.OptionsChanged += (_, _) => RefreshSelectionMessage(AcadApp.DocumentManager.MdiActiveDocument);
                // Each button sends a command instead of calling the method directly, so the work
                // runs as a normal AutoCAD command from the command line.
                panel.SelectAreaRequested += (_, _) => Queue("GDSELECTAREA");
                panel.SelectRouteRequested += (_, _) => Queue("GDSELECTROUTE");
                panel.PlaceManualFrameRequested += (_, _) => Queue("GDMANUAL");
                panel.ClearManualFramesRequested += (_, _) => Queue("GDCLEARMANUAL");
                panel.PreviewRequested += (_, _) => Queue("GDPREVIEW");
                panel.UpdateSheetsRequested += (_, _) => Queue("GDUPDATE");
                panel.GenerateRequested += (_, _) => Queue("GDGENERATE");
            }
            palette.Visible = true;
            // On success the gate's message is shown as a normal, non-error status.
            panel?.SetStatus(gateMessage, false);
        }

        [CommandMethod("GD_SHEETS")]
        public void ShowSpds()
        {
            Show();
        }

        private static void Queue(string command)
        {
            Document document = AcadApp.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                panel?.SetStatus("Откройте DWG.", true);
                return;
            }
            // Sending a command while another is active would mix input into that command, so the
            // request is refused with a status message.
            if (!document.Editor.IsQuiescent)
            {
                panel?.SetStatus("Завершите текущую команду AutoCAD.", true);
                return;
            }
            // The trailing space acts as Enter to submit the command. The remaining flags activate
            // the document, skip wrapping up an inactive document, and do not echo the command.
            document.SendStringToExecute(command + " ", true, false, false);
        }

        [CommandMethod("GDSELECTAREA")]
        public void SelectArea()
        {
            Run(doc => Select(doc, true));
        }

        [CommandMethod("GDSELECTROUTE")]
        public void SelectRoute()
        {
            Run(doc => Select(doc, false));
        }

        private static void Select(Document doc, bool area)
        {
            // One prompt serves both modes: area needs a closed boundary, route needs an axis
            // line.
            PromptEntityOptions options = new PromptEntityOptions(area ? "\nВыберите замкнутую 2D-полилинию границы: " : "\nВыберите 2D-полилинию оси линейного объекта: ");
            options.SetRejectMessage("\nНужна плоская 2D-полилиния. Трассу Civil 3D сначала преобразуйте в полилинию.");
            // The exact-match flag allows only lightweight Polyline entities. Other curve types
            // are rejected with the message above.
            options.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult result = doc.Editor.GetEntity(options);
            if (result.Status != PromptStatus.OK) return;
            // The transaction is only read from and is disposed without Commit. If
            // ValidatePolyline throws, nothing is stored, and Run reports the message.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                Polyline line = (Polyline)tr.GetObject(result.ObjectId, OpenMode.ForRead);
                ValidatePolyline(line, area);
                if (!selections.TryGetValue(doc, out var documentSelections))
                    selections[doc] = documentSelections = new Dictionary<PlanningMode, ObjectId>();
                // A new pick replaces any earlier one for the same mode in this drawing.
                documentSelections[area ? PlanningMode.Area : PlanningMode.Route] = result.ObjectId;
            }
            panel?.SetSelectionInfo(area ? "Замкнутая граница выбрана" : "Ось линейного объекта выбрана");
            panel?.SetStatus("Настройте формат и масштаб, затем рассчитайте раскладку.", false);
        }

        private static void RefreshSelectionMessage(Document document)
        {
            if (panel == null || document == null) return;
            PlanningMode mode = panel.SelectedPlanningMode;
            // Manual mode works from frames already drawn in the model, so no stored polyline is
            // needed.
            if (mode == PlanningMode.Manual)
            {
                panel.SetSelectionInfo("Расчёт по рамкам в модели.");
                return;
            }
            // Short-circuit order matters: the id is only tested once both dictionary lookups have
            // succeeded.
            bool found =
                selections.TryGetValue(document, out var documentSelections) &&
                documentSelections.TryGetValue(mode, out ObjectId id) &&
                id.IsValid && !id.IsErased;
            panel.SetSelectionInfo(mode == PlanningMode.Area
                ? found ? "Замкнутая граница выбрана" : "Выберите замкнутую границу объекта"
                : found ? "Ось линейного объекта выбрана" : "Выберите ось линейного объекта");
        }

        /// <summary>
        /// Throws on the first failed rule. An area boundary must be closed with at least 3
        /// vertices, a route needs at least 2, and either must lie in XY with a +Z normal. An open
        /// 3-vertex polyline therefore fails as an area but passes as a route.
        /// </summary>
        private static void ValidatePolyline(Polyline line, bool area)
        {
            if (area && !line.Closed) throw new InvalidOperationException("Граница площадки должна быть замкнута.");
            if (line.NumberOfVertices < (area ? 3 : 2)) throw new InvalidOperationException("В полилинии недостаточно вершин.");
            if (!line.Normal.IsEqualTo(Vector3d.ZAxis)) throw new InvalidOperationException("Полилиния должна лежать в плоскости XY с нормалью +Z.");
        }

        private static Core.LayoutPlan Calculate(Document doc, TopoPlanOptions options)
        {
            Core.LayoutOptions core = PlannerBridge.ToCore(options);
            // Manual mode builds the plan from frames read out of the database. PreparePlan is
            // told it is manual, so fully overlapped frames raise an error instead of being
            // dropped.
            if (options.Mode == PlanningMode.Manual)
                return PreparePlan(
                    Core.LayoutEngine.BuildPlan(DrawingWriter.ReadManualFrames(doc.Database, core), core.RestrictNorthRotation),
                    true, core.RestrictNorthRotation);
            if (!selections.TryGetValue(doc, out var documentSelections) ||
                !documentSelections.TryGetValue(options.Mode, out ObjectId id) || !id.IsValid || id.IsErased)
            {
                throw new InvalidOperationException("Сначала выберите границу/ось в текущем чертеже.");
            }
            // The polyline is validated again because it may have been edited since it was picked.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                Polyline line = (Polyline)tr.GetObject(id, OpenMode.ForRead);
                ValidatePolyline(line, options.Mode == PlanningMode.Area);
                // Curves are sampled so the chord error stays within 0.1 paper millimetre,
                // expressed in model units. For example, with ModelPerPaperMm = 500 the tolerance
                // is 50 model units.
                var points = Sample(line, core.ModelPerPaperMm * 0.1);
                return PreparePlan(options.Mode == PlanningMode.Area
                    ? Core.LayoutEngine.PlanArea(points, core)
                    : Core.LayoutEngine.PlanLinear(points, core),
                    false, core.RestrictNorthRotation);
            }
        }

        /// <summary>
        /// Splits the sheets into their own regions. An automatic plan drops sheets whose region is
        /// empty and is rebuilt from the rest. The earlier warnings are copied first because
        /// BuildPlan returns a new plan. The partition is built again so the match lines fit the
        /// remaining sheets.
        /// </summary>
        private static Core.LayoutPlan PreparePlan(Core.LayoutPlan plan, bool manual, bool restrictNorthRotation)
        {
            Core.SheetPartitionResult partition = Core.SheetPartition.Build(plan.Sheets);
            if (partition.EmptySheetNumbers.Count > 0)
            {
                if (manual) throw new InvalidOperationException(
                    "Рамки полностью перекрыты другими: " + string.Join(", ", partition.EmptySheetNumbers) +
                    ". Удалите лишние ручные рамки и рассчитайте заново.");
                List<string> warnings = plan.Warnings.ToList();
                plan = Core.LayoutEngine.BuildPlan(
                    plan.Sheets.Where(s => !partition.EmptySheetNumbers.Contains(s.Number)),
                    restrictNorthRotation);
                plan.Warnings.AddRange(warnings);
                partition = Core.SheetPartition.Build(plan.Sheets);
            }
            plan.MatchLines = partition.MatchLines;
            return plan;
        }

        /// <summary>
        /// Turns the polyline into points, one edge at a time. A straight edge gives only its start
        /// point. A bulged edge is split into equal parameter steps, so the arc's sagitta stays
        /// within the tolerance. A closed polyline does not repeat its first point; an open one
        /// appends its last vertex.
        /// </summary>
        private static List<Core.Point2> Sample(Polyline polyline, double tolerance)
        {
            List<Core.Point2> points = new List<Core.Point2>();
            // A closed polyline has one more edge than an open one: the closing edge back to
            // vertex 0, reached through the modulo below.
            int stopIndex = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
            for (int i = 0; i < stopIndex; i++)
            {
                Point3d a = polyline.GetPoint3dAt(i);
                Point3d b = polyline.GetPoint3dAt((i + 1) % polyline.NumberOfVertices);
                double bulge = polyline.GetBulgeAt(i);
                int segments = 1;
                if (Math.Abs(bulge) > 1e-10)
                {
                    // The included angle of the arc is 4·atan(bulge). The radius comes from
                    // chord·(1+b²)/(4|b|). Example: bulge 1 on a 10-unit chord gives delta π and
                    // radius 5.
                    double delta = Math.Abs(4 * Math.Atan(bulge));
                    double radius = a.DistanceTo(b) * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
                    // This is the largest step angle whose sagitta is at most the tolerance. The
                    // clamp keeps acos defined when the radius is smaller than the tolerance. With
                    // radius 5 and tolerance 0.1, maxDelta = 2·acos(0.98) ≈ 0.40, so π/0.40 rounds
                    // up to 8 segments.
                    double maxDelta = 2 * Math.Acos(
                        Math.Max(-1, Math.Min(1, 1 - tolerance / Math.Max(radius, tolerance))));
                    double required = Math.Ceiling(delta / Math.Max(maxDelta, 1e-9));
                    if (required > 10000) throw new InvalidOperationException(
                        "Дуга требует слишком много сегментов для точности 0,1 мм бумаги.");
                    segments = Math.Max(1, (int)required);
                }
                // The total point count is capped at 10 000. The check runs before the edge's
                // points are added.
                if (points.Count + segments > 10000) throw new InvalidOperationException(
                    "После аппроксимации более 10 000 вершин. Упростите полилинию.");
                for (int j = 0; j < segments; j++)
                {
                    // Lightweight polyline parameters run from vertex index to vertex index, so i
                    // + j/segments spreads the points evenly along edge i, starting at vertex i.
                    Point3d p = polyline.GetPointAtParameter(i + (double)j / segments);
                    points.Add(new Core.Point2(p.X, p.Y));
                }
            }
            if (!polyline.Closed)
            {
                Point3d p = polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                points.Add(new Core.Point2(p.X, p.Y));
            }
            return points;
        }

        [CommandMethod("GDMANUAL")]
        public void Manual()
        {
            Run(doc =>
            {
                TopoPlanOptions opts = Options();
                // A new frame takes the only allowed format. Frames already placed keep their own
                // formats.
                if (opts.AllowedFormats.Count != 1)
                    throw new InvalidOperationException(
                        "Для добавления новой рамки оставьте один формат на вкладке «Лист». " +
                        "Форматы уже размещённых рамок сохраняются.");
                Core.LayoutOptions core = PlannerBridge.ToCore(opts);
                PromptPointResult pr = doc.Editor.GetPoint("\nУкажите центр области будущего листа: ");
                if (pr.Status != PromptStatus.OK) return;
                // The picked point is in the current UCS and is converted to world coordinates
                // before it becomes the sheet centre.
                Point3d world = pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                var sheet = Core.LayoutEngine.CreateManualSheet(
                    new Core.Point2(world.X, world.Y),
                    opts.FixedRotationDegrees * Math.PI / 180.0,
                    core.Formats.First(), core);
                DrawingWriter.AddManualFrame(doc.Database, sheet);
                panel?.SetSelectionInfo(
                    "Ручная рамка добавлена. MOVE/ROTATE меняют положение. " +
                    "Масштаб задаётся в панели.");
                panel?.SetStatus("Добавьте остальные рамки и рассчитайте раскладку в ручном режиме.", false);
            });
        }

        [CommandMethod("GDCLEARMANUAL")]
        public void ClearManual()
        {
            Run(doc =>
            {
                DrawingWriter.ClearManualFrames(doc.Database);
                panel?.SetStatus("Ручные рамки GeoDraft удалены из текущего чертежа.", false);
            });
        }

        [CommandMethod("GDPREVIEW")]
        public void Preview()
        {
            Run(doc =>
            {
                TopoPlanOptions opts = Options();
                Core.LayoutPlan plan = Calculate(doc, opts);
                // An empty plan is reported as an error instead of drawing an empty preview.
                if (plan.Sheets.Count == 0) throw new InvalidOperationException("Нет листов: добавьте рамки или проверьте границу.");
                DrawingWriter.Preview(doc.Database, plan);
                // Builds a per-format count for the summary, such as "A3: 4; A2: 1".
                string formats = string.Join("; ", plan.Sheets.GroupBy(s => s.Format.Name).Select(g => $"{g.Key}: {g.Count()}"));
                panel?.SetPreview(plan.Sheets.Select(PlannerBridge.ToPreview),
                    $"{plan.Sheets.Count} листов · {plan.PaperAreaSquareMeters:0.###} м² бумаги · {formats}. " +
                    string.Join(" ", plan.Warnings));
                // The regen makes the newly drawn preview visible.
                doc.Editor.Regen();
            });
        }

        [CommandMethod("GDGENERATE")]
        public void Generate()
        {
            Run(doc =>
            {
                TopoPlanOptions opts = Options();
                Core.LayoutPlan plan = Calculate(doc, opts);
                if (plan.Sheets.Count == 0) throw new InvalidOperationException("Нет листов для создания.");
                int created = DrawingWriter.Generate(doc.Database, plan, opts);
                panel?.SetStatus($"Создано листов: {created}. Проверьте предпросмотр печати и заполнение штампа.", false);
                doc.Editor.WriteMessage($"\nGeoDraft: создано {created} листов. Шрифт и печать необходимо проверить на этом компьютере.");
                doc.Editor.Regen();
            });
        }

        [CommandMethod("GDUPDATE")]
        public void UpdateSheets()
        {
            Run(doc =>
            {
                // Edits the extent of the sheet shown on the current paper layout. It switches to
                // model space for the prompts and always switches back in the finally block. The
                // linked sheets are updated only after the prompts finish without cancel.
                LayoutManager layouts = LayoutManager.Current;
                string restoreLayout = layouts.CurrentLayout;
                ObjectId currentLayoutId = layouts.GetLayoutId(restoreLayout);
                if (doc.Database.TileMode) throw new InvalidOperationException(
                    "Перейдите на плановый лист нужного комплекта.");
                // Legacy linking runs first so EditableSheet can find the sheet for this layout.
                DrawingWriter.TryLinkLegacy(doc.Database, currentLayoutId);
                Core.Sheet current = DrawingWriter.EditableSheet(
                    doc.Database, currentLayoutId, out bool aligned);
                // While the palette is open, its north-rotation setting overrides the value stored
                // with the sheet.
                if (palette?.Visible == true && panel != null) aligned = panel.RestrictNorthRotation;
                Core.Point2 centre = current.Center;
                double angle = current.AngleRadians;
                int updated;
                string message;
                try
                {
                    // Prompts for model-space points need model space active. The finally block
                    // restores the layout even when a prompt is cancelled or throws.
                    doc.Database.TileMode = true;
                    List<Core.Point2> corners = current.Corners;
                    for (int i = 0; i < corners.Count; i++)
                    {
                        Core.Point2 a = corners[i], b = corners[(i + 1) % corners.Count];
                        // Draws the current frame as temporary vectors in colour 4, not
                        // highlighted. They are display-only and disappear at the next regen.
                        doc.Editor.DrawVector(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0), 4, false);
                    }
                    PromptPointOptions centreOptions = new PromptPointOptions(
                        string.Format(
                            "\nЛист {0}. Новый центр охвата в модели <оставить {1}>: ",
                            current.Number, centre));
                    centreOptions.AllowNone = true;
                    PromptPointResult centreResult = doc.Editor.GetPoint(centreOptions);
                    // OK moves the centre. None, from Enter, keeps the old centre. Any other
                    // status, such as Esc, stops the command without updating anything.
                    if (centreResult.Status == PromptStatus.OK)
                    {
                        Point3d point = centreResult.Value
                            .TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                        centre = new Core.Point2(point.X, point.Y);
                    }
                    else if (centreResult.Status != PromptStatus.None)
                    {
                        return;
                    }
                    PromptDoubleOptions angleOptions = new PromptDoubleOptions(
                        string.Format(
                            "\nУгол рамки в градусах от оси X модели <{0:0.##}> ",
                            angle * 180.0 / Math.PI));
                    angleOptions.AllowNone = true;
                    angleOptions.AllowNegative = true;
                    angleOptions.AllowZero = true;
                    angleOptions.Keywords.Add("Free", "Свободно", "Свободно");
                    PromptDoubleResult angleResult = doc.Editor.GetDouble(angleOptions);
                    // The Free keyword clears alignment and asks for an unrestricted angle. Enter
                    // at the second prompt keeps the previous angle.
                    if (angleResult.Status == PromptStatus.Keyword)
                    {
                        aligned = false;
                        PromptDoubleOptions valueOptions = new PromptDoubleOptions(
                            "\nСвободный угол в градусах <оставить прежний>: ");
                        valueOptions.AllowNone = true;
                        valueOptions.AllowNegative = true;
                        valueOptions.AllowZero = true;
                        angleResult = doc.Editor.GetDouble(valueOptions);
                    }
                    if (angleResult.Status == PromptStatus.OK)
                    {
                        angle = angleResult.Value * Math.PI / 180.0;
                    }
                    else if (angleResult.Status != PromptStatus.None)
                    {
                        return;
                    }
                }
                finally
                {
                    layouts.CurrentLayout = restoreLayout;
                }
                // Runs only when neither prompt was cancelled. The early returns above skip it,
                // although the layout is still restored.
                updated = DrawingWriter.UpdateLinkedSheet(doc.Database, currentLayoutId, centre, angle, aligned);
                doc.Editor.Regen();
                message = $"Изменён охват листа {current.Number}. Обновлено вкладок: {updated}.";
                panel?.SetStatus(message, false);
                doc.Editor.WriteMessage("\n" + message);
            });
        }

        private static TopoPlanOptions Options()
        {
            // The options live in the panel, so commands that need them fail until GEODRAFT has
            // created it.
            if (panel == null) throw new InvalidOperationException("Сначала откройте GEODRAFT.");
            return panel.GetOptions();
        }

        /// <summary>
        /// Every command body runs through here. A refused gate shows its message and skips the
        /// action. Any exception is shown in the panel and on the command line instead of reaching
        /// AutoCAD.
        /// </summary>
        private static void Run(Action<Document> action)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            string gateMessage;
            if (!DemoCommandGate.TryEnter(doc, out gateMessage))
            {
                panel?.SetStatus(gateMessage, true);
                return;
            }
            try
            {
                panel?.SetBusy(true);
                action(doc);
            }
            catch (System.Exception ex)
            {
                panel?.SetStatus(ex.Message, true);
                doc.Editor.WriteMessage("\nGeoDraft: " + ex.Message);
            }
            finally
            {
                // Busy is cleared on every path, including a cancelled or failed action.
                panel?.SetBusy(false);
            }
        }
    }
}
