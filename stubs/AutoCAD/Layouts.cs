// Stand-in for the AutoCAD .NET API namespace Autodesk.AutoCAD.DatabaseServices, layout part:
// plot settings, Layout, LayoutManager and PlotSettingsValidator. The validator lists the media of
// the PC3 set on a layout, reading the PC3 from Preferences.Files.PrinterConfigPath and the PMP it
// names from Preferences.Files.PrinterDescPath, both in the stand-in's plain-text format:
//   PC3: lines "key=value"; "pmp=<file name>" names the PMP.
//   PMP: lines "<media name>|<width mm>|<height mm>|<left>|<bottom>|<right>|<top margin mm>";
//        empty lines and lines starting with '#' are skipped.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public class PlotSettings : DBObject
    {
        // Media of the current configuration as name, width, height and four margins.
        internal List<string[]> Media = new List<string[]>();
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public Point2d PlotPaperSize { get; internal set; }
        public Extents2d PlotPaperMargins { get; internal set; }
        public PlotRotation PlotRotation { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; }
        public PlotType PlotType { get; internal set; }
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; }
        public Point2d PlotOrigin { get; internal set; }
        public bool PlotPlotStyles { get; set; }
        public bool PrintLineweights { get; set; }
    }

    public class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        internal Layout(bool modelType) : base(modelType) { }
        public string LayoutName { get; set; } = "";
        public ObjectId BlockTableRecordId { get; internal set; }
        public int TabOrder { get; set; }
        /// <summary>The live viewports of the layout; the overall paper viewport, created first, comes first.</summary>
        public ObjectIdCollection GetViewports() => new ObjectIdCollection(
            ((BlockTableRecord)BlockTableRecordId.O).Cast<ObjectId>().Where(id => id.O is Viewport).ToArray());
    }

    public sealed class LayoutManager
    {
        private readonly Database db;
        private LayoutManager(Database db) { this.db = db; }
        public static LayoutManager Current => new LayoutManager(HostApplicationServices.WorkingDatabase);
        public string CurrentLayout { get => db.CurrentLayout; set => db.CurrentLayout = value; }
        public ObjectId CreateLayout(string newLayoutName) => db.NewLayout(newLayoutName);
        public bool LayoutExists(string name) => !GetLayoutId(name).IsNull;
        public ObjectId GetLayoutId(string name)
        {
            var layouts = (DBDictionary)db.LayoutDictionaryId.O;
            return layouts.Contains(name) ? layouts.GetAt(name) : ObjectId.Null;
        }
        /// <summary>Erases the layout, its paper-space block and what that block holds.</summary>
        public void DeleteLayout(string name)
        {
            var layout = (Layout)GetLayoutId(name).O ?? throw DBObject.Error(ErrorStatus.KeyNotFound);
            if (layout.ModelType) throw DBObject.Error(ErrorStatus.NotApplicable);
            if (string.Equals(CurrentLayout, layout.LayoutName, StringComparison.OrdinalIgnoreCase)) db.TileMode = true;
            var paper = (BlockTableRecord)layout.BlockTableRecordId.O;
            foreach (ObjectId id in paper) id.O.Erase();
            paper.Erase(); layout.Erase();
        }
    }

    public sealed class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public void RefreshLists(PlotSettings settings) => settings.Media = ReadMedia(settings.PlotConfigurationName);
        public void SetPlotConfigurationName(PlotSettings settings, string plotDeviceName, string mediaName)
        {
            settings.Media = ReadMedia(plotDeviceName);
            settings.PlotConfigurationName = plotDeviceName;
            if (mediaName != null) SetCanonicalMediaName(settings, mediaName);
            else if (settings.Media.Count > 0 && !settings.Media.Any(m => m[0] == settings.CanonicalMediaName)) SetCanonicalMediaName(settings, settings.Media[0][0]);
        }
        public StringCollection GetCanonicalMediaNameList(PlotSettings settings)
        {
            var names = new StringCollection();
            foreach (var media in settings.Media) names.Add(media[0]);
            return names;
        }
        public void SetCanonicalMediaName(PlotSettings settings, string mediaName)
        {
            var media = settings.Media.FirstOrDefault(m => m[0] == mediaName) ?? throw DBObject.Error(ErrorStatus.InvalidInput);
            var v = media.Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            settings.CanonicalMediaName = mediaName;
            settings.PlotPaperSize = new Point2d(v[0], v[1]);
            settings.PlotPaperMargins = new Extents2d(new Point2d(v[2], v[3]), new Point2d(v[4], v[5]));
        }
        /// <summary>
        /// These setters store the value with none of the checks AutoCAD's validator makes before
        /// it accepts a setting, so calls that AutoCAD would refuse succeed here.
        /// </summary>
        public void SetPlotPaperUnits(PlotSettings settings, PlotPaperUnit units) => settings.PlotPaperUnits = units;
        public void SetPlotRotation(PlotSettings settings, PlotRotation rotation) => settings.PlotRotation = rotation;
        public void SetPlotType(PlotSettings settings, PlotType plotType) => settings.PlotType = plotType;
        public void SetUseStandardScale(PlotSettings settings, bool useStandard) => settings.UseStandardScale = useStandard;
        public void SetStdScaleType(PlotSettings settings, StdScaleType scaleType) => settings.StdScaleType = scaleType;
        public void SetPlotOrigin(PlotSettings settings, Point2d origin) => settings.PlotOrigin = origin;

        private static List<string[]> ReadMedia(string configuration)
        {
            if (string.IsNullOrEmpty(configuration) || configuration == "None") return new List<string[]>();
            var files = ApplicationServices.Application.PreferenceFiles;
            string pc3 = Path.Combine(files.PrinterConfigPath, configuration);
            if (!File.Exists(pc3)) throw DBObject.Error(ErrorStatus.FileNotFound);
            string pmp = File.ReadAllLines(pc3).Select(l => l.Trim()).Where(l => l.StartsWith("pmp=", StringComparison.Ordinal))
                .Select(l => l.Substring(4)).FirstOrDefault() ?? throw DBObject.Error(ErrorStatus.InvalidInput);
            return File.ReadAllLines(Path.Combine(files.PrinterDescPath, pmp)).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#')
                .Select(l => l.Split('|')).Where(p => p.Length == 7).ToList();
        }
    }
}
