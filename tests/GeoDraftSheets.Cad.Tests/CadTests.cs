/*
 * Runs the plug-in's own AutoCAD code in two ways: directly in this process for commands that
 * touch no WPF type, and through a child host process fed typed command lines for commands that go
 * through the palette's code. The static constructor points XDG_DATA_HOME, XDG_CONFIG_HOME and
 * ACAD at a fresh temporary profile before any test of this class runs. Trial state, settings and
 * the support font therefore come from there. Helpers add a new drawing, build UI options with one
 * default paper format and a title block, and plan a fixed 350 × 170 area. Host starts the child
 * process, gathers its output on a background thread and returns what was printed up to each next
 * command prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using GeoDraftSheets.Core;
using GeoDraftSheets.UI;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GeoDraftSheets.Cad.Tests;

/// <summary>
/// Runs the plug-in's own code on the AutoCAD stand-in: in this process where no WPF type is
/// touched, and through the stand-in host for the commands that go through the palette's code.
/// </summary>
public class CadTests
{
    /// <summary>
    /// Built by the static field initializer, which runs before the static constructor body, so the
    /// constructor below can already use the path.
    /// </summary>
    private static readonly string Profile = NewProfile();

    static CadTests()
    {
        // This process gets a fresh profile too, so the demo period starts as for a new user.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Profile, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Profile, ".config"));
        // ACAD points at the support folder where NewProfile wrote the font file that Options
        // names for the title block.
        Environment.SetEnvironmentVariable("ACAD", Path.Combine(Profile, "support"));
    }

    /// <summary>A new home with the folders every user profile has and the title-block font in a support folder.</summary>
    private static string NewProfile()
    {
        // The GUID in "N" form has no hyphens and is new on each call, so this process and every
        // Host get separate profiles.
        string home = Path.Combine(Path.GetTempPath(), "gd-cad-tests-" + Guid.NewGuid().ToString("N"));
        foreach (var folder in new[] { ".local/share", ".config", "support" }) Directory.CreateDirectory(Path.Combine(home, folder));
        // The font file is written empty; only a file of that name in the support folder is set
        // up.
        File.WriteAllBytes(Path.Combine(home, "support", "GOST_Common Italic.ttf"), new byte[0]);
        return home;
    }

    /// <summary>
    /// ClipTestPasses ignores the returned database and calls this only so a document has been
    /// added before the smoke test runs.
    /// </summary>
    private static Database NewDrawing() => Application.DocumentManager.Add("acad.dwt").Database;

    /// <summary>
    /// The prefix starts every layout name, so each test's tabs can be told apart by name; the font
    /// name matches the file written by NewProfile.
    /// </summary>
    private static TopoPlanOptions Options(string prefix) => new TopoPlanOptions
    {
        AllowedFormats = new[] { new PaperFormatOption() },
        AllowRotation = false, LayoutPrefix = prefix,
        TitleBlock = new TitleBlockOptions { FontName = "GOST_Common Italic.ttf", DrawingTitle = "План" }
    };

    /// <summary>
    /// The UI options go through PlannerBridge.ToCore, the same conversion the writer tests use,
    /// before the 350 × 170 rectangle is planned.
    /// </summary>
    private static LayoutPlan Area(TopoPlanOptions options) => LayoutEngine.PlanArea(new[]
        { new Point2(0, 0), new Point2(350, 0), new Point2(350, 170), new Point2(0, 170) }, PlannerBridge.ToCore(options));

    /// <summary>
    /// Every object is opened through the given transaction, so this must be called while that
    /// transaction is open; entities not of type T are dropped.
    /// </summary>
    private static List<T> Entities<T>(Transaction tr, ObjectId block) =>
        ((BlockTableRecord)tr.GetObject(block, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();

    [Fact]
    public void ClipTestPasses()
    {
        NewDrawing();
        string output = Path.Combine(Profile, "clip.dwg");
        // GD_CLIP_OUTPUT names the drawing path; the smoke test's verdicts are read from the
        // .result.txt and .json files beside it.
        Environment.SetEnvironmentVariable("GD_CLIP_OUTPUT", output);
        new MixedSmokeTest().Run();
        Assert.StartsWith("PASS", File.ReadAllText(output + ".result.txt"));
        Assert.Contains("\"status\":\"PASS\"", File.ReadAllText(output + ".json"));
    }

    [Fact]
    public void ManualFramesRoundTripAndClear()
    {
        var db = NewDrawing();
        var core = PlannerBridge.ToCore(Options("M_"));
        // The second frame is offset and turned 0.3 rad, so a round trip must keep both position
        // and angle.
        var placed = new[] { LayoutEngine.CreateManualSheet(new Point2(0, 0), 0, core.Formats[0], core), LayoutEngine.CreateManualSheet(new Point2(150, 40), 0.3, core.Formats[0], core) };
        foreach (var sheet in placed) DrawingWriter.AddManualFrame(db, sheet);
        var read = DrawingWriter.ReadManualFrames(db, core);
        // Centres are compared by their distance from the origin, in read order, within the 1e-6
        // of Tolerance.
        Assert.Equal(placed.Select(s => (s.Center - new Point2(0, 0)).Length), read.Select(s => (s.Center - new Point2(0, 0)).Length), new Tolerance());
        Assert.Equal(0.3, read[1].AngleRadians, 9);
        // After clearing, reading must find no frame at all.
        DrawingWriter.ClearManualFrames(db);
        Assert.Empty(DrawingWriter.ReadManualFrames(db, core));
    }

    [Fact]
    public void PreviewReplacesEarlierFrames()
    {
        var db = NewDrawing();
        var plan = Area(Options("P_"));
        // Preview runs twice on purpose: the counts below allow one polyline per sheet, so the
        // second call must replace the first call's frames, not add to them.
        DrawingWriter.Preview(db, plan);
        DrawingWriter.Preview(db, plan);
        using var tr = db.TransactionManager.StartTransaction();
        var model = Entities<Entity>(tr, SymbolUtilityServices.GetBlockModelSpaceId(db)).Where(e => e.Layer == "GD_PREVIEW").ToList();
        Assert.Equal(plan.Sheets.Count, model.OfType<Polyline>().Count());
        // Each frame's text is its sheet number, in plan order.
        Assert.Equal(plan.Sheets.Select(s => s.Number.ToString()), model.OfType<DBText>().Select(t => t.TextString));
    }

    [Fact]
    public void GenerateCreatesOneTabPerSheetAndTheIndex()
    {
        var db = NewDrawing();
        var options = Options("G_");
        var plan = Area(options);
        // One tab per sheet plus the index tab, which is named prefix + "Схема".
        Assert.Equal(plan.Sheets.Count + 1, DrawingWriter.Generate(db, plan, options));
        // TileMode true means model space is active again after generation.
        Assert.True(db.TileMode);
        Assert.Equal(1, Convert.ToInt32(Application.GetSystemVariable("LAYOUTCREATEVIEWPORT")));
        var layouts = LayoutManager.Current;
        Assert.True(layouts.LayoutExists("G_Схема"));
        // Sheet tabs are named prefix + three-digit number, so "G_002" is the sheet at index 1;
        // EditableSheet reads the sheet linked to that tab.
        var second = DrawingWriter.EditableSheet(db, layouts.GetLayoutId("G_002"), out _);
        Assert.Equal(plan.Sheets[1].Center.X, second.Center.X, 6);
    }

    [Fact]
    public void TryLinkLegacyRelinksASetWhoseLinkRecordsWereRemoved()
    {
        var db = NewDrawing();
        var options = Options("L_");
        var plan = Area(options);
        DrawingWriter.Generate(db, plan, options);
        // Erases every entry of each layout's extension dictionary, removing the link records
        // while the tabs and their drawings stay.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            {
                var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                // A null id cannot be opened, so layouts without an extension dictionary are
                // skipped.
                if (layout.ExtensionDictionary.IsNull) continue;
                foreach (DBDictionaryEntry link in (DBDictionary)tr.GetObject(layout.ExtensionDictionary, OpenMode.ForRead))
                    tr.GetObject(link.Value, OpenMode.ForWrite).Erase();
            }
            tr.Commit();
        }
        var first = LayoutManager.Current.GetLayoutId("L_001");
        // With its link records gone the tab is no longer recognised as a linked sheet.
        Assert.Throws<InvalidOperationException>(() => DrawingWriter.EditableSheet(db, first, out _));
        Assert.True(DrawingWriter.TryLinkLegacy(db, first));
        var sheet = DrawingWriter.EditableSheet(db, first, out bool aligned);
        // Redrawing with the unchanged centre and angle still updates every sheet tab plus the
        // index tab.
        Assert.Equal(plan.Sheets.Count + 1, DrawingWriter.UpdateLinkedSheet(db, first, sheet.Center, sheet.AngleRadians, aligned));
        // The sign found on the old tab was linked as managed, so the redraw replaced it.
        using var read = db.TransactionManager.StartTransaction();
        var paper = ((Layout)read.GetObject(first, OpenMode.ForRead)).BlockTableRecordId;
        // Exactly one block reference on GD_NORTH: a second one would mean the old sign was kept
        // beside the new one.
        Assert.Single(Entities<BlockReference>(read, paper), b => b.Layer == "GD_NORTH");
    }

    [Fact]
    public void DemoTrialStoreBranches()
    {
        string folder = Path.Combine(Profile, "trial");
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var now = start;
        // The clock lambda captures the local now, so each assignment below changes the time the
        // store sees on its next Check.
        var store = new DemoTrialStore(folder, () => now);
        var first = store.Check();
        Assert.Equal((DemoTrialStatus.Active, 15), (first.Status, first.DaysLeft));
        // An hour before the recorded start counts as the clock having been turned back.
        now = start.AddHours(-1);
        Assert.Equal(DemoTrialStatus.ClockRollback, store.Check().Status);
        // Fifteen days after the start the trial is over.
        now = start.AddDays(15);
        Assert.Equal(DemoTrialStatus.Expired, store.Check().Status);
        // A state file the store cannot read is reported, not reset.
        File.WriteAllText(Path.Combine(folder, DemoTrialStore.StateFileName), "damaged");
        Assert.Equal(DemoTrialStatus.InvalidState, store.Check().Status);
    }

    [Fact]
    public void SelectionsAreStoredOrRefused()
    {
        // Each Host has its own profile, so trial state and selections do not leak between tests.
        using var host = new Host();
        // PLINE takes the vertices and then "C" to close the polyline; the open ones end the
        // command with an empty line instead.
        string closed = host.Polyline("0,0", "100,0", "100,80", "0,80", "C");
        string open = host.Polyline("0,0", "100,0", "200,50", "");
        string single = host.Polyline("0,0", "");
        // No "GeoDraft:" message in the output means the selection was accepted.
        Assert.DoesNotContain("GeoDraft:", host.Send("GDSELECTAREA", closed));
        Assert.Contains("GeoDraft: Граница площадки должна быть замкнута.", host.Send("GDSELECTAREA", open));
        Assert.DoesNotContain("GeoDraft:", host.Send("GDSELECTROUTE", open));
        Assert.Contains("GeoDraft: В полилинии недостаточно вершин.", host.Send("GDSELECTROUTE", single));
        // GEODRAFT opens the palette, whose WPF controls the host process does not have, so it
        // reports that instead of failing.
        Assert.Contains("GEODRAFT: WPF is not available", host.Send("GEODRAFT"));
        // Selecting an already stored polyline again echoes it with its handle.
        Assert.Contains("Selected Polyline " + closed, host.Send("GDSELECTAREA", closed));
    }

    [Fact]
    public void SelfTestPassesAndUpdateMovesItsSheet()
    {
        using var host = new Host();
        // The self-test writes its verdict next to the path passed to the host as GD_TEST_OUTPUT.
        Assert.Contains("GDSELFTEST PASS", host.Send("GDSELFTEST"));
        Assert.StartsWith("PASS", File.ReadAllText(host.SelfTestOutput + ".result.txt"));
        // CTAB makes the self-test's first sheet tab current, which GDUPDATE then edits.
        host.Send("CTAB GD_QA_001");
        // GDUPDATE gets a new centre point and 10 at its next two prompts and reports sheet 1 plus
        // the five tabs it rewrote.
        Assert.Contains("Изменён охват листа 1. Обновлено вкладок: 5.", host.Send("GDUPDATE", "500100,6000060", "10"));
    }

    private sealed class Tolerance : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        /// <summary>
        /// A constant hash keeps values that Equals treats as equal from being told apart by their
        /// hash codes.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }

    /// <summary>The stand-in host with the plug-in, in a fresh profile, fed a line at a time.</summary>
    private sealed class Host : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Filled by the reader thread and read by Send, so every access takes a lock on it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// This host's own profile, deleted in Dispose.
        /// </summary>
        private readonly string home = NewProfile();
        public readonly string SelfTestOutput;

        public Host()
        {
            SelfTestOutput = Path.Combine(home, "self.dwg");
            // The host program's path comes from the "AcadHost" assembly metadata; Single throws
            // if that entry is missing or repeated.
            string host = typeof(CadTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AcadHost").Value!;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = home };
            start.ArgumentList.Add(host);
            // The second argument is the plug-in assembly that the host loads.
            start.ArgumentList.Add(typeof(DrawingWriter).Assembly.Location);
            // HOME, both XDG folders and ACAD are set for the child as the static constructor sets
            // them for this process.
            start.Environment["HOME"] = home;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            start.Environment["ACAD"] = Path.Combine(home, "support");
            start.Environment["GD_TEST_OUTPUT"] = SelfTestOutput;
            process = Process.Start(start)!;
            // Reads one character at a time because the "Command: " prompt ends without a newline,
            // so a line-based read would wait on it.
            new Thread(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0) lock (output) output.Append((char)c);
            }) { IsBackground = true }.Start();
            // Sending no lines just waits for the first prompt, so the host is ready once the
            // constructor returns.
            Send();
        }

        /// <summary>Types the lines and returns what was printed until the next command prompt.</summary>
        public string Send(params string[] lines)
        {
            int from;
            // Remembers where this call's output starts, so only text printed after the lines were
            // typed is returned.
            lock (output) from = output.Length;
            foreach (var line in lines) process.StandardInput.WriteLine(line);
            // Flush hands the lines to the child now rather than when the buffer fills.
            process.StandardInput.Flush();
            var timer = Stopwatch.StartNew();
            // Polls every 20 ms for up to two minutes until the new text ends with the next
            // command prompt.
            while (timer.Elapsed < TimeSpan.FromMinutes(2))
            {
                lock (output)
                {
                    string text = output.ToString(from, output.Length - from);
                    if (text.EndsWith("Command: ", StringComparison.Ordinal)) return text;
                }
                Thread.Sleep(20);
            }
            // On timeout the whole output so far becomes the exception message.
            lock (output) throw new TimeoutException(output.ToString());
        }

        public string Polyline(params string[] points)
        {
            string text = Send(new[] { "PLINE" }.Concat(points).ToArray());
            // Returns the text after "handle " up to the next '.', so output holding "handle 1F."
            // gives "1F".
            return text.Substring(text.IndexOf("handle ", StringComparison.Ordinal) + 7).Split('.')[0];
        }

        public void Dispose()
        {
            // Closing standard input ends the host's input; it gets 60 s to exit before being
            // killed, and its profile is deleted afterwards.
            process.StandardInput.Close();
            if (!process.WaitForExit(60000)) process.Kill();
            process.Dispose();
            Directory.Delete(home, true);
        }
    }
}
