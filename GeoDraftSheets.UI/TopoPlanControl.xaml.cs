/*
 * A WPF panel that gathers sheet-layout settings, turns them into a checked TopoPlanOptions, and
 * passes the user's button presses to a host through request events. The host feeds results back
 * through SetPreview, SetBusy, SetStatus and SetSelectionInfo, which it may call from any thread.
 * Each input change clears the current preview through InvalidateOptions and disables Generate.
 * Generate is enabled again only by a non-empty SetPreview while the panel is not busy. The
 * preview canvas draws each returned sheet frame rotated in model coordinates and fits all frames
 * into the available space.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GeoDraftSheets.UI;

public partial class TopoPlanControl : UserControl
{
    /// <summary>
    /// Set only at the end of the constructor; until then OnModeChanged and InvalidateOptions
    /// return at once, so events raised while the XAML loads do not clear anything.
    /// </summary>
    private bool _initialized;
    private bool _busy;
    /// <summary>
    /// True only when the last SetPreview delivered at least one sheet and no input has changed
    /// since; together with _busy it decides whether GenerateButton is enabled.
    /// </summary>
    private bool _hasPreview;
    private List<SheetPreview> _preview = new();
    /// <summary>
    /// Model units per paper millimetre, used to size the drawn frames. For example, scale 500 with
    /// metre units (1000 mm per unit) gives 500 / 1000 = 0.5.
    /// </summary>
    private double _previewModelUnitsPerMm = 0.5;

    public event EventHandler? SelectAreaRequested;
    public event EventHandler? SelectRouteRequested;
    public event EventHandler? PlaceManualFrameRequested;
    public event EventHandler? ClearManualFramesRequested;
    public event EventHandler? PreviewRequested;
    public event EventHandler? GenerateRequested;
    public event EventHandler? UpdateSheetsRequested;
    public event EventHandler? OptionsChanged;

    public TopoPlanControl()
    {
        InitializeComponent();
        // These defaults are assigned before the handlers below are attached, so they do not
        // invalidate anything.
        FontNameBox.Text = "OpenGostTypeB-Regular.ttf";
        FontNameLabel.Text = "Чертёжный шрифт (SHX / TTF)";
        FontNameBox.ToolTip = "Комплектный OpenGost Type B TT подключается автоматически. Другой SHX или TTF должен быть установлен.";
        // Handlers on the control itself catch TextChanged and SelectionChanged bubbling up from
        // every nested input, so no text box needs its own wiring.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnInputTextChanged));
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnInputSelectionChanged));
        foreach (var box in FormatBoxes.Concat(new CheckBox[] { ExtendedBox, AllowRotationBox, FreeNorthRotationBox, AllowMixedFormatsBox, IndexSheetBox, ApprovalStampBox }))
        {
            box.Checked += OnInputChecked;
            box.Unchecked += OnInputChecked;
        }
        _initialized = true;
        // Called explicitly because OnModeChanged ignored the mode events raised before
        // _initialized was set.
        UpdateModeControls();
    }

    private IEnumerable<CheckBox> FormatBoxes => new[] { A4Box, A3Box, A2Box, A1Box, A0Box };

    /// <summary>
    /// Manual wins over Route; Area is the fallback when neither is checked.
    /// </summary>
    public PlanningMode SelectedPlanningMode =>
        ManualMode.IsChecked == true ? PlanningMode.Manual :
        RouteMode.IsChecked == true ? PlanningMode.Route : PlanningMode.Area;

    /// <summary>
    /// An unchecked or indeterminate (null) check box both count as restricted.
    /// </summary>
    public bool RestrictNorthRotation => FreeNorthRotationBox.IsChecked != true;

    /// <summary>
    /// Checks fields in this order: formats, scale, overlap, prefix. The first failure throws
    /// InvalidOperationException carrying the message shown to the user.
    /// </summary>
    public TopoPlanOptions GetOptions()
    {
        var formats = FormatBoxes
            .Where(c => c.IsChecked == true)
            .Select(c => ParseFormat((string)c.Tag!))
            .ToList();
        if (ExtendedBox.IsChecked == true && ExtendedFormatBox.SelectedItem is ComboBoxItem extended)
            formats.Add(ParseFormat((string)extended.Tag!));
        if (formats.Count == 0)
            throw new InvalidOperationException("На вкладке «Лист» выберите хотя бы один формат.");

        var mode = SelectedPlanningMode;
        var scale = ParseNumber(ScaleBox.Text, "Масштаб", 1, 1_000_000);
        var overlap = ParseNumber(OverlapBox.Text, "Перекрытие", 0, 100);
        // Overlap must be smaller than the usable area of every chosen format: width minus 25, and
        // height minus 72, minus another 30 when the width is under 300 mm. For A4 (210×297) that
        // is min(185, 195) = 185, so the overlap must be below 185 mm.
        if (formats.Any(f => overlap >= Math.Min(f.WidthMm - 25, f.HeightMm - 72 - (f.WidthMm < 300 ? 30 : 0))))
            throw new InvalidOperationException("Перекрытие должно быть меньше полезной области самого маленького листа.");
        var prefix = LayoutPrefixBox.Text.Trim();
        if (prefix.Length == 0 || prefix.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', ',' }) >= 0)
            throw new InvalidOperationException("Укажите непустой префикс без специальных символов AutoCAD.");
        return new TopoPlanOptions
        {
            Mode = mode,
            AllowedFormats = formats,
            ScaleDenominator = scale,
            OverlapMm = overlap,
            CorridorWidth = mode == PlanningMode.Route ? ParseNumber(CorridorWidthBox.Text, "Ширина коридора", 0.000001, 10_000_000) : 50,
            MillimetersPerDrawingUnit = UnitsBox.SelectedIndex == 1 ? 1 : 1000,
            AllowRotation = AllowRotationBox.IsChecked == true,
            RestrictNorthRotation = RestrictNorthRotation,
            AllowMixedFormats = AllowMixedFormatsBox.IsChecked == true,
            FixedRotationDegrees = mode == PlanningMode.Manual ? ParseManualRotation(RotationBox.Text, RestrictNorthRotation) : 0,
            IncludeIndexSheet = IndexSheetBox.IsChecked == true,
            IncludeApprovalStamp = ApprovalStampBox.IsChecked == true,
            StartPageNumber = ParseStartPageNumber(StartPageNumberBox.Text),
            LayoutPrefix = prefix,
            TitleBlock = new TitleBlockOptions
            {
                Organization = OrganizationBox.Text.Trim(), ProjectName = ProjectNameBox.Text.Trim(), ObjectName = ObjectNameBox.Text.Trim(),
                DrawingTitle = DrawingTitleBox.Text.Trim(), DocumentCode = DocumentCodeBox.Text.Trim(), Stage = StageBox.Text.Trim(),
                DesignedBy = DesignedByBox.Text.Trim(), CheckedBy = CheckedByBox.Text.Trim(), ApprovedBy = ApprovedByBox.Text.Trim(),
                Date = DateBox.Text.Trim(), FontName = FontNameBox.Text.Trim()
            }
        };
    }

    /// <summary>
    /// Only InvalidateOperationException is turned into false plus a message; other exceptions
    /// still propagate.
    /// </summary>
    public bool TryGetOptions(out TopoPlanOptions? options, out string error)
    {
        try { options = GetOptions(); error = ""; return true; }
        catch (InvalidOperationException ex) { options = null; error = ex.Message; return false; }
    }

    /// <summary>
    /// OnUi lets the host call this from a worker thread.
    /// </summary>
    public void SetSelectionInfo(string text) => OnUi(() => SelectionInfo.Text = text ?? "");

    public void SetStatus(string text, bool isError = false) => OnUi(() =>
    {
        StatusText.Text = text ?? "";
        StatusText.Foreground = new SolidColorBrush(isError ? Color.FromRgb(166, 36, 36) : Color.FromRgb(47, 72, 82));
    });

    public void SetBusy(bool busy) => OnUi(() =>
    {
        _busy = busy;
        Steps.IsEnabled = !busy;
        PreviewButton.IsEnabled = !busy;
        // The same rule as in SetPreview and InvalidateOptions: Generate needs both an idle panel
        // and a preview.
        GenerateButton.IsEnabled = !busy && _hasPreview;
    });

    public void SetPreview(IEnumerable<SheetPreview> sheets, string summary) => OnUi(() =>
    {
        // A copy is stored, so the later Clear in InvalidateOptions leaves the caller's sequence
        // untouched.
        _preview = (sheets ?? Enumerable.Empty<SheetPreview>()).ToList();
        _hasPreview = _preview.Count > 0;
        // If the inputs are currently invalid, the previous units-per-mm value is kept for
        // drawing.
        if (TryGetOptions(out var options, out _) && options != null)
            _previewModelUnitsPerMm = options.ScaleDenominator / options.MillimetersPerDrawingUnit;
        SheetsGrid.ItemsSource = _preview;
        PreviewSummary.Text = summary ?? "";
        GenerateButton.IsEnabled = !_busy && _hasPreview;
        // Switches the Steps control to its fourth entry only when there is something to show.
        if (_hasPreview) Steps.SelectedIndex = 3;
        DrawPreview();
    });

    private void OnUi(Action action)
    {
        // Invoke is synchronous, so a caller on another thread waits until the action has run on
        // the UI thread.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.Invoke(action);
    }

    /// <summary>
    /// The Tag text has the form name;width;height, with the numbers in invariant culture.
    /// </summary>
    private static PaperFormatOption ParseFormat(string value)
    {
        var parts = value.Split(';');
        return new()
        {
            Name = parts[0],
            WidthMm = double.Parse(parts[1], CultureInfo.InvariantCulture),
            HeightMm = double.Parse(parts[2], CultureInfo.InvariantCulture)
        };
    }

    private static double ParseNumber(string value, string name, double min, double max)
    {
        // The comma is replaced so that both 0,5 and 0.5 parse. NaN and infinity are rejected, and
        // both bounds are inclusive.
        if (!double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ||
            double.IsNaN(result) || double.IsInfinity(result) || result < min || result > max)
            throw new InvalidOperationException($"{name}: введите число от {min.ToString(CultureInfo.CurrentCulture)} до {max.ToString(CultureInfo.CurrentCulture)}.");
        return result;
    }

    private static int ParseStartPageNumber(string value)
    {
        // NumberStyles.None rejects signs, inner spaces and group separators; accepted range is 1
        // to 999 000.
        if (!int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var result) ||
            result < 1 || result > 999_000)
            throw new InvalidOperationException("Начальная сквозная страница: введите целое число от 1 до 999 000.");
        return result;
    }

    /// <summary>
    /// When restricted, the angle is folded by its 180° period into [-90, 90] and must then lie
    /// within ±45. Examples: 200 gives 20, -150 gives -150 + 180 = 30, and 120 gives -60, which is
    /// rejected. The folded value is returned, not the typed one.
    /// </summary>
    private static double ParseManualRotation(string value, bool restrictNorthRotation)
    {
        var angle = ParseNumber(value, "Угол рамки", -360, 360);
        if (!restrictNorthRotation) return angle;
        var normalized = angle % 180;
        if (normalized > 90) normalized -= 180;
        if (normalized < -90) normalized += 180;
        if (normalized < -45 || normalized > 45)
            throw new InvalidOperationException("Допустимый угол от −45° до +45°. Измените угол рамки или снимите ограничение на вкладке «Лист».");
        return normalized;
    }

    /// <summary>
    /// The layout depends on ActualWidth and ActualHeight, so the preview is redrawn on load and on
    /// each resize.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => DrawPreview();
    private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e) => DrawPreview();
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        UpdateModeControls();
        InvalidateOptions();
    }

    /// <summary>
    /// Manual mode hides the selection card and disables the rotation and mixed-format options. The
    /// rotation rule text and tooltip follow the free-north check box.
    /// </summary>
    private void UpdateModeControls()
    {
        AreaControls.Visibility = AreaMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RouteControls.Visibility = RouteMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ManualControls.Visibility = ManualMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SelectionInfoCard.Visibility = ManualMode.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        AllowRotationBox.IsEnabled = ManualMode.IsChecked != true;
        AllowMixedFormatsBox.IsEnabled = ManualMode.IsChecked != true;
        ExtendedFormatBox.IsEnabled = ExtendedBox.IsChecked == true;
        RotationRule.Text = FreeNorthRotationBox.IsChecked == true
            ? "Север (+Y модели) может быть направлен в любую сторону листа."
            : "Север (+Y модели) направлен вверх с отклонением до 45°.";
        RotationBox.ToolTip = FreeNorthRotationBox.IsChecked == true
            ? "Угол в градусах, от −360° до +360°."
            : "Угол ограничен ±45°. Разворот на 180° приводит к той же ориентации.";
    }

    private void OnInputTextChanged(object sender, TextChangedEventArgs e) => InvalidateOptions();
    /// <summary>
    /// A check box may change which controls apply, so they are refreshed before invalidating.
    /// </summary>
    private void OnInputChecked(object sender, RoutedEventArgs e)
    {
        UpdateModeControls();
        InvalidateOptions();
    }

    /// <summary>
    /// SelectionChanged bubbles from every selector in the panel; only these three count as option
    /// edits, so picking a row or switching a step elsewhere does not discard the preview.
    /// </summary>
    private void OnInputSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, UnitsBox) || ReferenceEquals(e.OriginalSource, ScaleBox) || ReferenceEquals(e.OriginalSource, ExtendedFormatBox))
            InvalidateOptions();
    }

    /// <summary>
    /// Each call drops _hasPreview and raises OptionsChanged. The grid, canvas and status message
    /// are cleared only when sheets were actually shown.
    /// </summary>
    private void InvalidateOptions()
    {
        if (!_initialized) return;
        _hasPreview = false;
        GenerateButton.IsEnabled = false;
        if (_preview.Count > 0)
        {
            _preview.Clear();
            SheetsGrid.ItemsSource = null;
            PreviewCanvas.Children.Clear();
            PreviewSummary.Text = "Параметры изменились. Рассчитайте раскладку заново.";
            SetStatus("Параметры изменились. Нажмите «Рассчитать».");
        }
        OptionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Validation, when requested, runs before the subscriber check. With no subscriber an error
    /// status is shown instead. An exception from the handler clears the busy state and shows its
    /// message.
    /// </summary>
    private void RaiseRequest(EventHandler? handler, bool validate = false)
    {
        if (validate && !TryGetOptions(out _, out var error)) { SetStatus(error, true); return; }
        if (handler == null) { SetStatus("Действие доступно после подключения к AutoCAD.", true); return; }
        try { handler(this, EventArgs.Empty); }
        catch (Exception ex) { SetBusy(false); SetStatus(ex.Message, true); }
    }

    /// <summary>
    /// The mode is forced first, so the host receives the request with matching options.
    /// </summary>
    private void OnSelectArea(object sender, RoutedEventArgs e) { AreaMode.IsChecked = true; InvalidateOptions(); RaiseRequest(SelectAreaRequested); }
    private void OnSelectRoute(object sender, RoutedEventArgs e) { RouteMode.IsChecked = true; InvalidateOptions(); RaiseRequest(SelectRouteRequested); }
    private void OnPlaceManual(object sender, RoutedEventArgs e)
    {
        ManualMode.IsChecked = true;
        InvalidateOptions();
        // Placing a frame needs valid options with exactly one allowed format, and this is checked
        // before the request is raised.
        if (!TryGetOptions(out var options, out var error)) { SetStatus(error, true); return; }
        if (options == null || options.AllowedFormats.Count != 1)
        { SetStatus("Для добавления рамки выберите ровно один формат на вкладке «Лист». Для расчёта и создания уже расставленных рамок можно выбрать несколько форматов.", true); return; }
        RaiseRequest(PlaceManualFrameRequested);
    }

    private void OnClearManual(object sender, RoutedEventArgs e) { ManualMode.IsChecked = true; InvalidateOptions(); RaiseRequest(ClearManualFramesRequested); }
    private void OnPreview(object sender, RoutedEventArgs e) => RaiseRequest(PreviewRequested, true);
    private void OnGenerate(object sender, RoutedEventArgs e) => RaiseRequest(GenerateRequested, true);
    /// <summary>
    /// Updating existing sheets skips validation of the current inputs.
    /// </summary>
    private void OnUpdateSheets(object sender, RoutedEventArgs e) => RaiseRequest(UpdateSheetsRequested, false);

    /// <summary>
    /// Builds a rotated rectangle for each sheet in model coordinates. It then scales all of them
    /// uniformly to fit the canvas with a 14-pixel margin on every side and flips Y, because canvas
    /// Y grows downward.
    /// </summary>
    private void DrawPreview()
    {
        // Guards calls made before the named XAML elements exist.
        if (PreviewCanvas == null) return;
        PreviewCanvas.Children.Clear();
        var width = PreviewCanvas.ActualWidth;
        var height = PreviewCanvas.ActualHeight;
        // 28 is the two 14-pixel margins; a smaller canvas is left empty.
        if (_preview.Count == 0 || width <= 28 || height <= 28) return;

        var figures = _preview.Select(sheet =>
        {
            var radians = sheet.RotationDegrees * Math.PI / 180.0;
            // Uses the given view size when present, else the paper size minus margins: width
            // minus 25, height minus 72, or minus 102 under 300 mm wide. For A4 at 0.5 units per
            // mm that gives 185 × 0.5 / 2 = 46.25 and 195 × 0.5 / 2 = 48.75.
            var halfWidth = (sheet.ViewWidthMm ?? (sheet.WidthMm - 25)) * _previewModelUnitsPerMm / 2.0;
            var halfHeight = (sheet.ViewHeightMm ?? (sheet.HeightMm - (sheet.WidthMm < 300 ? 102 : 72))) * _previewModelUnitsPerMm / 2.0;
            // The corners are rotated counter-clockwise by RotationDegrees about the sheet centre.
            var corners = new[]
            {
                new Point(-halfWidth, -halfHeight), new Point(halfWidth, -halfHeight),
                new Point(halfWidth, halfHeight), new Point(-halfWidth, halfHeight)
            }.Select(p => new Point(
                sheet.CenterX + (p.X * Math.Cos(radians) - p.Y * Math.Sin(radians)),
                sheet.CenterY + (p.X * Math.Sin(radians) + p.Y * Math.Cos(radians)))).ToArray();
            return new { Sheet = sheet, Corners = corners };
        }).Where(f => f.Corners.All(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y))).ToList();
        if (figures.Count == 0) return;
        var minX = figures.Min(f => f.Corners.Min(p => p.X));
        var maxX = figures.Max(f => f.Corners.Max(p => p.X));
        var minY = figures.Min(f => f.Corners.Min(p => p.Y));
        var maxY = figures.Max(f => f.Corners.Max(p => p.Y));
        // One zoom for both axes keeps proportions; the 0.001 floor avoids dividing by zero when
        // all corners share a coordinate.
        var zoom = Math.Min((width - 28) / Math.Max(maxX - minX, 0.001), (height - 28) / Math.Max(maxY - minY, 0.001));
        // Offsets centre the scaled bounds in the leftover space.
        var offsetX = (width - (maxX - minX) * zoom) / 2;
        var offsetY = (height - (maxY - minY) * zoom) / 2;
        Func<Point, Point> map = p => new Point(offsetX + (p.X - minX) * zoom, height - offsetY - (p.Y - minY) * zoom);

        foreach (var item in figures)
        {
            var polygon = new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection(item.Corners.Select(map)),
                Stroke = new SolidColorBrush(Color.FromRgb(0, 111, 115)),
                StrokeThickness = 1.2,
                Fill = new SolidColorBrush(Color.FromArgb(40, 0, 111, 115)),
                ToolTip = $"Лист {item.Sheet.Number} · {item.Sheet.Format}"
            };
            PreviewCanvas.Children.Add(polygon);
            // The number label is centred on the sheet centre, mapped the same way as the corners.
            var center = map(new Point(item.Sheet.CenterX, item.Sheet.CenterY));
            var label = new TextBlock
            {
                Text = item.Sheet.Number.ToString(CultureInfo.CurrentCulture), FontWeight = FontWeights.SemiBold,
                FontSize = 11, Background = Brushes.White, Padding = new Thickness(3, 1, 3, 1),
                Foreground = new SolidColorBrush(Color.FromRgb(0, 87, 91))
            };
            // Measure fills DesiredSize before layout runs, which centring the label needs.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, center.X - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, center.Y - label.DesiredSize.Height / 2);
            PreviewCanvas.Children.Add(label);
        }
    }
}
