// Stand-in for AutoCAD itself, the part a plug-in meets: it opens a new drawing, loads the plug-in
// named on the command line, calls its IExtensionApplication.Initialize and then runs commands read
// from standard input, one per line. Besides the plug-in's [CommandMethod]s it knows only PLINE
// (points until an empty line, C closes), CTAB <layout> and SAVEAS <path>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: AcadHost <path to GeoDraftSheets.Cad.dll>");
            return 2;
        }
        string path = Path.GetFullPath(args[0]);
        var documents = Application.DocumentManager;
        var document = documents.Add("acad.dwt");
        var plugin = new PluginContext(path).LoadFromAssemblyPath(path);
        var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in plugin.GetTypes())
        {
            // Calls Initialize on every non-abstract type implementing IExtensionApplication and
            // never calls Terminate, whereas AutoCAD calls Terminate when it shuts down.
            if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
            // Commands are keyed by GlobalName alone, so a LocalName typed at the prompt is not
            // found, unlike AutoCAD, which accepts the local name too.
            foreach (var method in type.GetMethods())
                if (method.GetCustomAttribute<CommandMethodAttribute>() is CommandMethodAttribute command) commands[command.GlobalName] = method;
        }
        Console.WriteLine("Loaded " + path + ": " + string.Join(", ", commands.Keys.OrderBy(k => k)));
        var editor = document.Editor;
        while (true)
        {
            var input = documents.Pending.Count > 0 ? null : editor.GetString(new PromptStringOptions("\nCommand: "));
            if (input?.Status == PromptStatus.Cancel) break;
            string line = input?.StringResult ?? documents.Pending.Dequeue();
            string name = line.Split(' ')[0], argument = line.Substring(name.Length).Trim();
            if (name.Length == 0) continue;
            try
            {
                // An instance command gets a new object of its class on every call, unlike
                // AutoCAD, which keeps one instance per document.
                if (commands.TryGetValue(name, out var method))
                    method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                else if (name.Equals("PLINE", StringComparison.OrdinalIgnoreCase)) Pline(document);
                else if (name.Equals("CTAB", StringComparison.OrdinalIgnoreCase))
                    LayoutManager.Current.CurrentLayout = argument.Length > 0 ? argument : editor.GetString(new PromptStringOptions("\nEnter new value for CTAB: ")).StringResult;
                else if (name.Equals("SAVEAS", StringComparison.OrdinalIgnoreCase))
                {
                    string file = argument.Length > 0 ? argument : editor.GetString(new PromptStringOptions("\nFile name: ")).StringResult;
                    document.Database.SaveAs(file, DwgVersion.Newest);
                    editor.WriteMessage("\nSaved " + file + " (plain-text dump, not DWG).");
                }
                else editor.WriteMessage("\nUnknown command \"" + name + "\".");
            }
            catch (System.Exception e)
            {
                var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                editor.WriteMessage(WpfMissing(error)
                    ? "\n" + name + ": WPF is not available on this machine, so the palette cannot open (" + error.Message.Trim() + ")"
                    : "\n" + name + " failed: " + error);
            }
        }
        Console.WriteLine();
        return 0;
    }

    private static bool WpfMissing(System.Exception error)
    {
        for (var e = error; e != null; e = e.InnerException)
            if ((e is TypeLoadException || e is FileNotFoundException || e is FileLoadException) &&
                new[] { "PresentationFramework", "PresentationCore", "WindowsBase", "System.Xaml" }.Any(e.Message.Contains)) return true;
        return false;
    }

    private static void Pline(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        var points = new List<Point2d>();
        bool closed = false;
        while (true)
        {
            var input = document.Editor.GetString(new PromptStringOptions(points.Count == 0 ? "\nSpecify start point: " : "\nSpecify next point or [Close]: "));
            string text = input.StringResult ?? "";
            if (input.Status != PromptStatus.OK || text.Length == 0) break;
            if (text.Equals("C", StringComparison.OrdinalIgnoreCase) || text.Equals("Close", StringComparison.OrdinalIgnoreCase)) { closed = true; break; }
            var xy = text.Split(',');
            if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) points.Add(new Point2d(x, y));
            else document.Editor.WriteMessage("Point or option keyword required.");
        }
        if (points.Count == 0) return;
        using var tr = document.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(document.Database), OpenMode.ForWrite);
        var polyline = new Polyline { Closed = closed };
        for (int i = 0; i < points.Count; i++) polyline.AddVertexAt(i, points[i], 0, 0, 0);
        model.AppendEntity(polyline); tr.AddNewlyCreatedDBObject(polyline, true);
        tr.Commit();
        document.Editor.WriteMessage("\nPolyline created, handle " + polyline.Handle + ".");
    }

    /// <summary>
    /// Loads the plug-in with Core and UI from its own folder and the WPF type stand-ins from wpf/,
    /// and shares the host's copy of the AutoCAD stand-in.
    /// </summary>
    private sealed class PluginContext : AssemblyLoadContext
    {
        private readonly string[] folders;
        public PluginContext(string plugin) : base("GeoDraftSheets") =>
            folders = new[] { Path.Combine(AppContext.BaseDirectory, "wpf"), Path.GetDirectoryName(plugin) };
        protected override Assembly Load(AssemblyName name)
        {
            if (name.Name == typeof(Database).Assembly.GetName().Name) return null;
            string file = folders.Select(folder => Path.Combine(folder, name.Name + ".dll")).FirstOrDefault(File.Exists);
            return file == null ? null : LoadFromAssemblyPath(file);
        }
    }
}
