// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Collections;
using System.Reflection;
using RvtArg = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Nothing is derived lazily here: every result is computed when read, so there is nothing to update.</summary>
        public void Regenerate() => CheckModifiable();

        internal SortedDictionary<long, Element> elements = new();
        internal Dictionary<ElementTypeGroup, ElementId> defaults = new();
        internal Dictionary<long, Category> categories = new();
        internal List<string> journal = new();
        internal long nextId = 1;
        internal bool Loading;
        /// <summary>The current selection (the model file's "selection"; the UI document reads and sets it).</summary>
        internal List<ElementId> SelectionIds = new();
        internal Transaction openTx;
        internal ForgeTypeId lengthUnit = UnitTypeId.Millimeters;
        Autodesk.Revit.Creation.Document create;

        internal Document() { Settings = new Settings(this); }

        public string PathName { get; internal set; } = "";
        public string Title => PathName == "" ? "Project1" : System.IO.Path.GetFileNameWithoutExtension(PathName.Replace('\\', '/'));
        public View ActiveView { get; internal set; }
        public ProjectInfo ProjectInformation { get; internal set; }
        public Settings Settings { get; }
        public bool IsModifiable => openTx != null;
        public DisplayUnit DisplayUnitSystem =>
            lengthUnit == UnitTypeId.Feet || lengthUnit == UnitTypeId.Inches ? DisplayUnit.IMPERIAL : DisplayUnit.METRIC;

        public Autodesk.Revit.Creation.Document Create => create ??= new Autodesk.Revit.Creation.Document(this);

        public Units GetUnits() => new Units(lengthUnit);

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            defaults.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            var t = GetElement(typeId) as ElementType ?? throw new RvtArg("typeId is not an element type.");
            CheckModifiable();
            defaults[defaultTypeId] = typeId;
            Log($"changed default {defaultTypeId}: {t.Name}");
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>Deletes the elements and what depends on them (hosted, owned by a deleted view, of a deleted type);
        /// ids of categories that are not built in delete those categories.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            CheckModifiable();
            var gone = new List<ElementId>();
            var todo = new Queue<Element>();
            foreach (var id in elementIds)
            {
                if (id.Value >= 0 && categories.TryGetValue(id.Value, out var c))
                {
                    categories.Remove(id.Value);
                    c.Parent?.SubCategories.map.Remove(c.Name);
                    gone.Add(id);
                    Log($"deleted category {id} {c.Name}");
                }
                else todo.Enqueue(GetElement(id) ?? throw new RvtArg($"The element {id} is not in the document."));
            }
            while (todo.Count > 0)
            {
                var e = todo.Dequeue();
                if (!elements.Remove(e.Id.Value)) continue;
                gone.Add(e.Id);
                Log($"deleted {Label(e)}");
                foreach (var d in elements.Values.Where(d => d.DependsOn(e.Id) || d.OwnerViewId == e.Id || d.GetTypeId() == e.Id))
                    todo.Enqueue(d);
            }
            return gone;
        }

        // ---- stand-in internals ----
        internal bool Has(Element e) => elements.TryGetValue(e.Id.Value, out var x) && ReferenceEquals(x, e);
        internal IEnumerable<Element> All => elements.Values;

        /// <summary>Adds a new element (needs an open transaction unless loading): assigns id, unique id, document, category; journals it.</summary>
        internal T AddElement<T>(T e) where T : Element
        {
            CheckModifiable();
            if (e.Id == ElementId.InvalidElementId || elements.ContainsKey(e.Id.Value)) e.Id = new ElementId(nextId);
            nextId = Math.Max(nextId, e.Id.Value + 1);
            e.UniqueId ??= "uid-" + e.Id.Value;
            e.Document = this;
            e.Category ??= Category.For(this, e.DefaultCategory);
            elements[e.Id.Value] = e;
            string type = GetElement(e.GetTypeId())?.Name, what = Loading ? null : e.Describe();
            Log($"created {Label(e)}" + (type != null ? " type=" + type : "") + (what != null ? ": " + what : ""));
            return e;
        }

        /// <summary>Journals a change of an element (needs an open transaction unless loading).</summary>
        internal void Touch(Element e, string what)
        {
            CheckModifiable();
            if (Has(e)) Log($"changed {Label(e)}: {what}");
        }

        internal void CheckModifiable()
        {
            if (openTx == null && !Loading) throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }

        internal void Log(string line)
        {
            if (!Loading) journal.Add(line);
        }

        internal static string Label(Element e)
        {
            var t = e.GetType();
            while (!t.IsPublic) t = t.BaseType;
            return $"{e.Id} {t.Name} ({e.Category?.Name ?? "-"})";
        }
    }

    /// <summary>The document's state when a transaction starts: the element store, and every field of the elements and
    /// categories and of the stand-in objects they hold (collections copied). Restore puts it all back.</summary>
    internal sealed class Snapshot
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        readonly Document doc;
        readonly SortedDictionary<long, Element> elements;
        readonly Dictionary<long, Category> categories;
        readonly Dictionary<ElementTypeGroup, ElementId> defaults;
        readonly long nextId;
        readonly int journalCount;
        readonly Dictionary<object, object[]> states = new(ReferenceEqualityComparer.Instance);

        internal Snapshot(Document d)
        {
            doc = d; elements = new(d.elements); categories = new(d.categories); defaults = new(d.defaults);
            nextId = d.nextId; journalCount = d.journal.Count;
            foreach (var o in d.categories.Values.Cast<object>().Concat(d.elements.Values)) Walk(o);
        }

        internal void Restore()
        {
            doc.elements = new(elements); doc.categories = new(categories); doc.defaults = new(defaults);
            doc.nextId = nextId;
            doc.journal.RemoveRange(journalCount, doc.journal.Count - journalCount);
            foreach (var (o, vals) in states)
            {
                var fs = Fields(o.GetType());
                for (int i = 0; i < fs.Length; i++)
                {
                    if (vals[i] is not Coll c) { fs[i].SetValue(o, vals[i]); continue; }
                    fs[i].SetValue(o, c.Target);
                    if (c.Target is Array a) { Array.Copy((Array)c.Items, a, a.Length); continue; }
                    var t = c.Target.GetType();
                    t.GetMethod("Clear").Invoke(c.Target, null);
                    foreach (var item in (IEnumerable)c.Items)
                        if (c.Target is IDictionary d) d.Add(((DictionaryEntry)item).Key, ((DictionaryEntry)item).Value);
                        else t.GetMethod("Add").Invoke(c.Target, new[] { item });
                }
            }
        }

        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var fs)) return fs;
                var l = new List<FieldInfo>();
                for (var b = t; b != typeof(object); b = b.BaseType)
                    l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                return fieldCache[t] = l.ToArray();
            }
        }

        static bool Owned(object v) => v != null && v is not Element && v is not Document && v is not Transaction
            && !v.GetType().IsValueType && v.GetType().Assembly == typeof(Element).Assembly;

        static bool IsColl(object v) => v is Array || (v is IEnumerable && v.GetType().IsGenericType && v.GetType().Namespace == "System.Collections.Generic");

        /// <summary>A collection field's value: the collection itself and a copy of its items.</summary>
        sealed record Coll(object Target, object Items);

        static object Copy(object v) => v is Array a ? a.Clone()
            : v is IDictionary d ? d.Keys.Cast<object>().Select(k => new DictionaryEntry(k, d[k])).ToList() : ((IEnumerable)v).Cast<object>().ToList();

        void Walk(object o)
        {
            if (!states.TryAdd(o, null)) return;
            var fs = Fields(o.GetType());
            var vals = new object[fs.Length];
            for (int i = 0; i < fs.Length; i++)
            {
                var v = fs[i].GetValue(o);
                vals[i] = IsColl(v) ? new Coll(v, Copy(v)) : v;
                foreach (var item in IsColl(v) ? (v is IDictionary d ? d.Values : (IEnumerable)v) : new[] { v })
                    if (Owned(item)) Walk(item);
            }
            states[o] = vals;
        }
    }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5 }

    /// <summary>One document change scope: only one may be open at a time; RollBack, or Dispose without Commit, restores
    /// the elements as they were at Start.</summary>
    public partial class Transaction : IDisposable
    {
        readonly Document doc;
        Snapshot snap;
        TransactionStatus status;

        public Transaction(Document document, string name = "Transaction") { doc = document; }

        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;

        public TransactionStatus Start(string transactionName) => Start();
        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized || doc.openTx != null)
                throw new InvalidOperationException("Starting a transaction is not permitted: it has started already, or another is open.");
            snap = new Snapshot(doc);
            doc.openTx = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }

        TransactionStatus End(TransactionStatus to)
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction is not open.");
            doc.openTx = null;
            if (to == TransactionStatus.RolledBack) snap.Restore();
            return status = to;
        }
    }

    /// <summary>Groups transactions; may not start or end while a transaction is open.</summary>
    public partial class TransactionGroup : IDisposable
    {
        readonly Document doc;
        Snapshot snap;
        TransactionStatus status;

        public TransactionGroup(Document document, string name = "Transaction Group") { doc = document; }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized || doc.openTx != null)
                throw new InvalidOperationException("The group has started already, or a transaction is open.");
            snap = new Snapshot(doc);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public void Dispose() { if (status == TransactionStatus.Started && doc.openTx == null) RollBack(); }

        TransactionStatus End(TransactionStatus to)
        {
            if (status != TransactionStatus.Started || doc.openTx != null)
                throw new InvalidOperationException("The group is not open, or a transaction inside it is still open.");
            if (to == TransactionStatus.RolledBack) snap.Restore();
            return status = to;
        }
    }

    public partial class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }
}
