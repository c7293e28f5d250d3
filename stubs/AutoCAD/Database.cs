// Stand-in for the AutoCAD .NET API namespace Autodesk.AutoCAD.DatabaseServices, database part:
// object ids and handles, database-resident objects, nested transactions that undo on abort,
// symbol tables, dictionaries, Xrecords, XData, file lookup and a plain text dump for SaveAs.
// It holds only what GeoDraftSheets.Cad and the stand-in host call; all work is done in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Keeps drawing objects in memory under handles numbered upward from 0x10. Symbol tables,
    /// dictionaries, blocks and layouts hold lists of the ids they own, and erased entries are
    /// filtered out whenever those lists are read. Each transaction copies an object's fields the
    /// first time it touches that object. When the transaction is disposed without Commit, it
    /// writes those copies back and unregisters the objects it created.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { AC1032 = 33, Newest = 33 }
    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject O;
        internal ObjectId(DBObject o) { O = o; }
        public static ObjectId Null => default;
        public bool IsNull => O == null;
        public bool IsValid => O?.Database != null;
        public bool IsErased => O != null && O.IsErased;
        public Handle Handle => O?.Handle ?? default;
        public Database Database => O?.Database;
        public bool Equals(ObjectId other) => ReferenceEquals(O, other.O);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => O == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(O);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> ids;
        public ObjectIdCollection() { ids = new List<ObjectId>(); }
        public ObjectIdCollection(ObjectId[] values) { ids = new List<ObjectId>(values); }
        public int Count => ids.Count;
        public ObjectId this[int index] => ids[index];
        public int Add(ObjectId id) { ids.Add(id); return ids.Count - 1; }
        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Convert.ToString(Value, CultureInfo.InvariantCulture) + ")";
    }

    public sealed class ResultBuffer : IDisposable, IEnumerable
    {
        private readonly List<TypedValue> values;
        public ResultBuffer(params TypedValue[] values) { this.values = new List<TypedValue>(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator GetEnumerator() => values.GetEnumerator();
        public void Dispose() { }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public abstract class DBObject : IDisposable
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        // XData kept per application, each array starting with its (1001, name) item.
        private List<TypedValue[]> xdata = new List<TypedValue[]>();
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Handle.Value == 0 ? ObjectId.Null : new ObjectId(this);
        public ObjectId OwnerId { get; internal set; }
        public ObjectId ExtensionDictionary { get; private set; }
        public bool IsErased { get; internal set; }
        /// <summary>
        /// No change in this stub checks this flag, so writing to an object opened ForRead succeeds
        /// here, unlike AutoCAD, which throws eNotOpenForWrite.
        /// </summary>
        public bool IsWriteEnabled { get; internal set; } = true;

        /// <summary>Records this object's state in the innermost open transaction before a change.</summary>
        internal void W() => Database?.TransactionManager.TopTransaction?.Touch(this);
        internal static Runtime.Exception Error(ErrorStatus status) => new Runtime.Exception(status);

        /// <summary>Puts a new object into this one's database, owned by this one and listed in its list.</summary>
        internal ObjectId AddOwned(List<ObjectId> list, DBObject o)
        {
            if (Database == null) throw Error(ErrorStatus.NotInDatabase);
            W();
            Database.Register(o, ObjectId);
            list.Add(o.ObjectId);
            return o.ObjectId;
        }
        public void UpgradeOpen() { W(); IsWriteEnabled = true; }
        public virtual void Erase() { W(); IsErased = true; }
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            if (Database == null) throw Error(ErrorStatus.NotInDatabase);
            W();
            var dictionary = new DBDictionary();
            Database.Register(dictionary, ObjectId);
            Database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(dictionary, true);
            ExtensionDictionary = dictionary.ObjectId;
        }

        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.SelectMany(x => x).ToArray());
            // Any application name is accepted here, unlike AutoCAD, which rejects XData whose
            // application name has no record in the RegAppTable.
            set
            {
                W();
                TypedValue[] all = value?.AsArray() ?? new TypedValue[0];
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].TypeCode != 1001) continue;
                    int end = i + 1;
                    while (end < all.Length && all[end].TypeCode != 1001) end++;
                    string app = (string)all[i].Value;
                    xdata.RemoveAll(x => string.Equals((string)x[0].Value, app, StringComparison.OrdinalIgnoreCase));
                    if (end > i + 1) xdata.Add(all.Skip(i).Take(end - i).ToArray());
                }
            }
        }
        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var found = xdata.FirstOrDefault(x => string.Equals((string)x[0].Value, applicationName, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : new ResultBuffer(found);
        }

        /// <summary>A copy that is not in any database, as AutoCAD's Clone gives.</summary>
        public virtual object Clone()
        {
            var copy = Copy();
            copy.Database = null; copy.Handle = default; copy.OwnerId = ObjectId.Null; copy.ExtensionDictionary = ObjectId.Null; copy.IsErased = false;
            return copy;
        }
        public virtual void Dispose() { }

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (var t = type; t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return FieldCache[type] = list.ToArray();
            }
        }
        /// <summary>A member-wise copy whose lists are copied too; list items are values or immutable.</summary>
        internal DBObject Copy()
        {
            var copy = (DBObject)MemberwiseClone();
            foreach (var field in Fields(GetType()))
                if (field.GetValue(copy) is IList list && field.FieldType.IsGenericType)
                    field.SetValue(copy, Activator.CreateInstance(field.FieldType, list));
            return copy;
        }
        internal void Restore(DBObject saved)
        {
            foreach (var field in Fields(GetType())) field.SetValue(this, field.GetValue(saved));
        }
    }

    public sealed class TransactionManager
    {
        private readonly List<Transaction> open = new List<Transaction>();
        internal TransactionManager(Database database) { Database = database; }
        internal Database Database { get; }
        public Transaction TopTransaction => open.Count == 0 ? null : open[open.Count - 1];
        public int NumberOfActiveTransactions => open.Count;
        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this, TopTransaction);
            open.Add(transaction);
            return transaction;
        }
        internal void End(Transaction transaction) => open.Remove(transaction);
    }

    /// <summary>
    /// Keeps the state every object had when this transaction first touched it, and the objects it
    /// created. Commit hands both to the enclosing transaction; an abort (Dispose without Commit)
    /// puts the states back and takes the created objects out of the database.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly Transaction outer;
        private readonly Dictionary<DBObject, DBObject> saved = new Dictionary<DBObject, DBObject>();
        private readonly HashSet<DBObject> created = new HashSet<DBObject>();
        private bool ended;
        internal Transaction(TransactionManager manager, Transaction outer) { this.manager = manager; this.outer = outer; }

        internal void Touch(DBObject o)
        {
            if (!created.Contains(o) && !saved.ContainsKey(o)) saved[o] = o.Copy();
        }
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull || !id.IsValid) throw DBObject.Error(ErrorStatus.NullObjectId);
            if (id.IsErased) throw DBObject.Error(ErrorStatus.WasErased);
            Touch(id.O);
            id.O.IsWriteEnabled = mode == OpenMode.ForWrite;
            return id.O;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) created.Add(obj);
        }
        public void Commit()
        {
            if (ended) return;
            if (outer != null)
            {
                foreach (var pair in saved)
                    if (!outer.created.Contains(pair.Key) && !outer.saved.ContainsKey(pair.Key)) outer.saved[pair.Key] = pair.Value;
                outer.created.UnionWith(created);
            }
            ended = true; manager.End(this);
        }
        public void Abort()
        {
            if (ended) return;
            foreach (var pair in saved) pair.Key.Restore(pair.Value);
            foreach (var o in created) o.Database?.Unregister(o);
            ended = true; manager.End(this);
        }
        public void Dispose() => Abort();
    }

    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 0x10;
        private string currentLayout = "Model", lastPaperLayout;

        /// <summary>
        /// Only these six containers are made here, while AutoCAD's database also holds the
        /// dimension style, UCS, view and viewport tables and a named objects dictionary.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Own(new BlockTable());
            LayerTableId = Own(new LayerTable());
            LinetypeTableId = Own(new LinetypeTable());
            TextStyleTableId = Own(new TextStyleTable());
            RegAppTableId = Own(new RegAppTable());
            LayoutDictionaryId = Own(new DBDictionary());
            if (!buildDefaultDrawing) return;
            Table(LayerTableId).Add(new LayerTableRecord { Name = "0" });
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }) Table(LinetypeTableId).Add(new LinetypeTableRecord { Name = name });
            Table(TextStyleTableId).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            Table(RegAppTableId).Add(new RegAppTableRecord { Name = "ACAD" });
            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            Table(BlockTableId).Add(model);
            ((DBDictionary)LayoutDictionaryId.O).SetAt("Model", new Layout(true) { LayoutName = "Model", BlockTableRecordId = model.ObjectId });
            NewLayout("Layout1");
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId ContinuousLinetype => Table(LinetypeTableId)["Continuous"];
        public Color Cecolor { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Filename { get; private set; } = "";

        /// <summary>True while the Model tab is current; false switches to the last paper tab used.</summary>
        public bool TileMode
        {
            get => currentLayout == "Model";
            set
            {
                if (value == TileMode) return;
                if (value) { currentLayout = "Model"; return; }
                var layouts = Layouts().Where(l => !l.ModelType).OrderBy(l => l.TabOrder).ToList();
                currentLayout = layouts.FirstOrDefault(l => l.LayoutName == lastPaperLayout)?.LayoutName ?? layouts.First().LayoutName;
                lastPaperLayout = currentLayout;
            }
        }
        internal string CurrentLayout
        {
            get => currentLayout;
            set
            {
                var layout = Layouts().FirstOrDefault(l => string.Equals(l.LayoutName, value, StringComparison.OrdinalIgnoreCase)) ?? throw DBObject.Error(ErrorStatus.KeyNotFound);
                currentLayout = layout.LayoutName;
                if (!layout.ModelType) lastPaperLayout = layout.LayoutName;
            }
        }
        internal IEnumerable<Layout> Layouts() => ((DBDictionary)LayoutDictionaryId.O).Cast<DBDictionaryEntry>().Select(e => (Layout)e.Value.O);

        /// <summary>
        /// Adds a paper layout with its own paper-space block and the overall paper viewport, plus a
        /// model viewport while LAYOUTCREATEVIEWPORT is 1.
        /// </summary>
        internal ObjectId NewLayout(string name)
        {
            var dictionary = (DBDictionary)LayoutDictionaryId.O;
            if (dictionary.Contains(name)) throw DBObject.Error(ErrorStatus.DuplicateKey);
            var blocks = Table(BlockTableId);
            int count = blocks.Cast<ObjectId>().Count(id => ((BlockTableRecord)id.O).Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase));
            var paper = new BlockTableRecord { Name = "*Paper_Space" + (count == 0 ? "" : (count - 1).ToString(CultureInfo.InvariantCulture)) };
            blocks.Add(paper);
            var layout = new Layout { LayoutName = name, BlockTableRecordId = paper.ObjectId, TabOrder = dictionary.Count };
            dictionary.SetAt(name, layout);
            paper.AppendEntity(new Viewport { Number = 1, CenterPoint = new Point3d(210, 148.5, 0), Width = 420, Height = 297, On = true });
            if (Convert.ToInt32(ApplicationServices.Core.Application.GetSystemVariable("LAYOUTCREATEVIEWPORT"), CultureInfo.InvariantCulture) == 1)
                paper.AppendEntity(new Viewport { Number = 2, CenterPoint = new Point3d(210, 148.5, 0), Width = 400, Height = 277, On = true });
            return layout.ObjectId;
        }

        private ObjectId Own(DBObject o) { Register(o, ObjectId.Null); return o.ObjectId; }
        private SymbolTable Table(ObjectId id) => (SymbolTable)id.O;
        internal void Register(DBObject o, ObjectId owner)
        {
            if (o.Handle.Value != 0) throw DBObject.Error(ErrorStatus.AlreadyInDb);
            o.Database = this; o.OwnerId = owner; o.Handle = new Handle(nextHandle++);
            objects[o.Handle.Value] = o;
        }
        internal void Unregister(DBObject o)
        {
            objects.Remove(o.Handle.Value);
            o.IsErased = true; o.Database = null;
        }
        internal IEnumerable<DBObject> Objects => objects.Values.Where(o => !o.IsErased);

        /// <summary>
        /// createIfNotFound and identifier are ignored, so an unknown handle always throws here,
        /// whereas AutoCAD can make a new id for it when createIfNotFound is true.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier) =>
            objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : throw DBObject.Error(ErrorStatus.KeyNotFound);

        /// <summary>Writes every live object with its plain properties as readable text; this is not a DWG writer.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var text = new StringBuilder("AutoCAD stand-in drawing, plain-text dump (not a DWG file)\n");
            foreach (var o in Objects.OrderBy(o => o.Handle.Value))
            {
                text.Append(o.Handle).Append(' ').Append(o.GetType().Name).Append(" owner=").Append(o.OwnerId.Handle);
                foreach (var property in o.GetType().GetProperties())
                {
                    var type = property.PropertyType;
                    if (property.GetIndexParameters().Length > 0 || property.DeclaringType == typeof(DBObject) || !(type.IsPrimitive || type.IsEnum || type == typeof(string) ||
                        type == typeof(Point3d) || type == typeof(Point2d) || type == typeof(ObjectId) || type == typeof(Color))) continue;
                    object value;
                    try { value = property.GetValue(o); } catch { continue; }
                    text.Append(' ').Append(property.Name).Append('=').Append(Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace("\r", "").Replace("\n", "\\n"));
                }
                text.Append('\n');
            }
            File.WriteAllText(fileName, text.ToString());
            Filename = fileName;
        }
        public void Dispose() { }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.O)[BlockTableRecord.ModelSpace];
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        public static Database WorkingDatabase { get; set; }
        /// <summary>Looks for the file as given, then in each folder of the support path; here the ACAD environment variable, a ';' list.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (Path.IsPathRooted(fileName)) return File.Exists(fileName) ? fileName : throw DBObject.Error(ErrorStatus.FileNotFound);
            foreach (var folder in (Environment.GetEnvironmentVariable("ACAD") ?? "").Split(';'))
                if (folder.Trim().Length > 0 && File.Exists(Path.Combine(folder.Trim(), fileName))) return Path.Combine(folder.Trim(), fileName);
            throw DBObject.Error(ErrorStatus.FileNotFound);
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private List<ObjectId> records = new List<ObjectId>();
        private ObjectId Find(string name) =>
            records.FirstOrDefault(id => !id.IsErased && string.Equals(((SymbolTableRecord)id.O).Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => !Find(name).IsNull;
        public ObjectId this[string name] => Find(name) is var id && !id.IsNull ? id : throw Error(ErrorStatus.KeyNotFound);
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw Error(ErrorStatus.DuplicateRecordName);
            return AddOwned(records, record);
        }
        public IEnumerator GetEnumerator() => records.Where(id => !id.IsErased).ToList().GetEnumerator();
    }
    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }
    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsPlottable { get; set; } = true;
    }
    public sealed class LinetypeTableRecord : SymbolTableRecord { }
    public sealed class RegAppTableRecord : SymbolTableRecord { }
    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public string FileName { get; set; } = "";
        public GraphicsInterface.FontDescriptor Font { get; set; }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        private List<ObjectId> entities = new List<ObjectId>();
        public ObjectId AppendEntity(Entity entity) => AddOwned(entities, entity);
        /// <summary>Live block references to this block anywhere in the database.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new ObjectIdCollection(Database.Objects.OfType<BlockReference>().Where(r => r.BlockTableRecord == ObjectId).Select(r => r.ObjectId).ToArray());
        /// <summary>Lists the live entities in the order they were appended.</summary>
        public IEnumerator GetEnumerator() => entities.Where(id => !id.IsErased).ToList().GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Keys are case-insensitive and listed in sorted order; erased entries are left out.</summary>
    public class DBDictionary : DBObject, IEnumerable
    {
        private List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();
        private IEnumerable<DBDictionaryEntry> Live => entries.Where(e => !e.Value.IsErased).OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase);
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        public int Count => Live.Count();
        public bool Contains(string key) => Live.Any(e => Same(e.Key, key));
        public ObjectId GetAt(string key) => Live.FirstOrDefault(e => Same(e.Key, key)).Value is var id && !id.IsNull ? id : throw Error(ErrorStatus.KeyNotFound);
        public ObjectId SetAt(string key, DBObject value)
        {
            if (Database == null) throw Error(ErrorStatus.NotInDatabase);
            W();
            entries.RemoveAll(e => Same(e.Key, key));
            if (value.Database == null) Database.Register(value, ObjectId);
            entries.Add(new DBDictionaryEntry(key, value.ObjectId));
            return value.ObjectId;
        }
        public void Remove(string key) { W(); entries.RemoveAll(e => Same(e.Key, key)); }
        public IEnumerator GetEnumerator() => Live.ToList().GetEnumerator();
    }

    public sealed class Xrecord : DBObject
    {
        private TypedValue[] data;
        public bool XlateReferences { get; set; }
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data);
            set { W(); data = value?.AsArray(); }
        }
    }
}
