// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : IEnumerable
    {
        readonly List<Element> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element item) { if (Contains(item)) return false; _items.Add(item); return true; }
        public bool Contains(Element item) => _items.Any(e => e.Id == item.Id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
