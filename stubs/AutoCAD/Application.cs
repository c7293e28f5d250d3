// Stand-in for the AutoCAD .NET API namespaces Autodesk.AutoCAD.ApplicationServices (application,
// documents, system variables, the Files preferences) and Autodesk.AutoCAD.EditorInput (the
// command line: messages and prompts). Prompts read the next line of standard input and echo it,
// as AutoCAD's command line shows what was typed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// Only LAYOUTCREATEVIEWPORT is known here; both accessors throw for any other name, where
        /// AutoCAD knows its full set of system variables.
        /// </summary>
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["LAYOUTCREATEVIEWPORT"] = (short)1
        };
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static object GetSystemVariable(string name) =>
            Variables.TryGetValue(name, out var value) ? value : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
        public static void SetSystemVariable(string name, object value)
        {
            if (!Variables.ContainsKey(name)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            // Any value is stored without checking its type, unlike AutoCAD, which rejects a value
            // of the wrong type.
            Variables[name] = value;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        /// <summary>AutoCAD's preferences object; only Files is stood in for.</summary>
        public static object Preferences { get; } = new PreferencesStandIn();
        internal static PreferencesFilesStandIn PreferenceFiles => ((PreferencesStandIn)Preferences).Files;
    }

    public sealed class PreferencesStandIn
    {
        public PreferencesFilesStandIn Files { get; } = new PreferencesFilesStandIn();
    }

    /// <summary>The plotter folders of the user's profile; AutoCAD keeps them under the roaming profile.</summary>
    public sealed class PreferencesFilesStandIn
    {
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AutoCAD stand-in", "Plotters");
        public string PrinterConfigPath { get; set; } = Root;
        public string PrinterDescPath { get; set; } = Path.Combine(Root, "PMP Files");
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();
        private Document active;
        /// <summary>Command strings sent with SendStringToExecute, which the host runs next.</summary>
        internal readonly Queue<string> Pending = new Queue<string>();
        public event DocumentCollectionEventHandler DocumentActivated;
        /// <summary>No drawing is ever closed in the stand-in host, so this event never fires.</summary>
        public event DocumentCollectionEventHandler DocumentToBeDestroyed { add { } remove { } }
        public int Count => documents.Count;
        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }
        /// <summary>Opens a new empty drawing and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            // The template name is ignored and the drawing starts from an empty database, whereas
            // AutoCAD builds the new drawing from the named template.
            var document = new Document(new Database(true, false), "Drawing" + (documents.Count + 1) + ".dwg");
            documents.Add(document);
            MdiActiveDocument = document;
            return document;
        }
        public IEnumerator GetEnumerator() => documents.GetEnumerator();
    }

    public sealed class Document
    {
        internal Document(Database database, string name) { Database = database; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public string Name { get; }
        public Editor Editor { get; }
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>
        /// The flags are ignored and the trimmed string is queued as one whole command line,
        /// whereas AutoCAD feeds it in as typed keys, so a trailing space or newline is needed
        /// there to enter it.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            Core.Application.DocumentManager.Pending.Enqueue(command.Trim());
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public sealed class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName) { GlobalName = globalName; LocalName = localName; DisplayName = displayName; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
    }

    public sealed class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> keywords = new List<Keyword>();
        public int Count => keywords.Count;
        public void Add(string globalName, string localName, string displayName) => keywords.Add(new Keyword(globalName, localName, displayName));
        public void Add(string globalAndLocalName) => Add(globalAndLocalName, globalAndLocalName, globalAndLocalName);
        /// <summary>A keyword matches by its local or global name or a leading part of either, ignoring case.</summary>
        internal Keyword Find(string input) => input.Length == 0 ? null : keywords.FirstOrDefault(k =>
            k.LocalName.StartsWith(input, StringComparison.OrdinalIgnoreCase) || k.GlobalName.StartsWith(input, StringComparison.OrdinalIgnoreCase));
        public IEnumerator GetEnumerator() => keywords.GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        internal string Text => Message + (AppendKeywordsToMessage && Keywords.Count > 0
            ? "[" + string.Join("/", Keywords.Cast<Keyword>().Select(k => k.DisplayName)) + "] " : "");
    }
    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        /// <summary>
        /// Ignored: GetPoint returns None on an empty line and never matches Keywords, where
        /// AutoCAD re-prompts on Enter unless AllowNone is set and reports a typed keyword.
        /// </summary>
        public bool AllowNone { get; set; }
    }
    public sealed class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; }
        public bool AllowZero { get; set; } = true;
    }
    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        /// <summary>
        /// Ignored: GetString returns the whole line with its spaces, unlike AutoCAD, where a space
        /// ends the input unless AllowSpaces is set.
        /// </summary>
        public bool AllowSpaces { get; set; }
    }
    public sealed class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();
        internal string RejectMessage = "\nObject of the wrong type.";
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// No reject message has to be set first here, unlike AutoCAD, which throws when
        /// AddAllowedClass comes before SetRejectMessage.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = "") { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status) { Value = value; }
        public Point3d Value { get; }
    }
    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0, string keyword = "") : base(status, keyword) { Value = value; }
        public double Value { get; }
    }
    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default) : base(status) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    /// <summary>
    /// The command line. An entity is picked by typing its handle, a point as "x,y" or "x,y,z";
    /// an empty line is Enter (status None) and the end of input cancels.
    /// </summary>
    public sealed class Editor
    {
        private readonly ApplicationServices.Document document;
        internal Editor(ApplicationServices.Document document) { this.document = document; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>
        /// Always true, unlike AutoCAD, which reports false while a command is in progress.
        /// </summary>
        public bool IsQuiescent => true;
        public void WriteMessage(string message, params object[] parameter) =>
            Console.Write(parameter.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, parameter));
        /// <summary>Display only: there is no screen to regenerate or to draw temporary vectors on.</summary>
        public void Regen() { }
        public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted) { }
        /// <summary>
        /// Does nothing, whereas AutoCAD makes paper space active on the current layout.
        /// </summary>
        public void SwitchToPaperSpace() { }

        private static string Read(string prompt)
        {
            Console.Write(prompt);
            string line = Console.ReadLine();
            Console.Write((line ?? "*Cancel*") + "\n");
            return line?.Trim();
        }
        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Read(options.Text);
                if (line == null) return new PromptPointResult(PromptStatus.Cancel);
                if (line.Length == 0) return new PromptPointResult(PromptStatus.None);
                var parts = line.Split(',');
                var values = new double[3];
                if (parts.Length >= 2 && parts.Length <= 3 && parts.Select((p, i) => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(values[0], values[1], values[2]));
                WriteMessage("Point or option keyword required.");
            }
        }
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Read(options.Text);
                if (line == null) return new PromptEntityResult(PromptStatus.Cancel);
                if (line.Length == 0) return new PromptEntityResult(PromptStatus.None);
                Entity entity = long.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle) ? Find(handle) : null;
                if (entity == null) { WriteMessage("No object with handle " + line + "."); continue; }
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.Value ? entity.GetType() == a.Key : a.Key.IsInstanceOfType(entity)))
                {
                    WriteMessage(options.RejectMessage.TrimStart('\n') + "\n");
                    continue;
                }
                WriteMessage("Selected " + entity.GetType().Name + " " + entity.Handle + ".");
                return new PromptEntityResult(PromptStatus.OK, entity.ObjectId);
            }
        }
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string line = Read(options.Text);
                if (line == null) return new PromptDoubleResult(PromptStatus.Cancel);
                if (line.Length == 0 && options.AllowNone) return new PromptDoubleResult(PromptStatus.None);
                var keyword = options.Keywords.Find(line);
                if (keyword != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, keyword.GlobalName);
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
                    (options.AllowNegative || value >= 0) && (options.AllowZero || value != 0))
                    return new PromptDoubleResult(PromptStatus.OK, value);
                WriteMessage("Requires a number or an option keyword.");
            }
        }
        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Read(options.Text);
            return line == null ? new PromptResult(PromptStatus.Cancel) : new PromptResult(PromptStatus.OK, line);
        }

        private Entity Find(long handle)
        {
            try
            {
                var id = document.Database.GetObjectId(false, new Handle(handle), 0);
                return id.IsErased ? null : id.O as Entity;
            }
            catch (Runtime.Exception) { return null; }
        }
    }
}
