// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements of the document, of a view (what it shows) or of a set of ids, in id order.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> source;

        public FilteredElementCollector(Document document) { source = document.All.ToList(); }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            source = document.All.Where(view.Shows).ToList();
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            // An empty id collection gives an empty collector here, whereas Revit throws an
            // ArgumentException for an empty collection.
            var ids = new HashSet<ElementId>(elementIds);
            source = document.All.Where(e => ids.Contains(e.Id)).ToList();
        }

        FilteredElementCollector Where(Func<Element, bool> test) { source = source.Where(test); return this; }

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => !e.ViewSpecific);

        /// <summary>
        /// Revit throws when elements are taken from a collector that has no filter applied. This
        /// stub returns every element in the source, whether or not a filter was added.
        /// </summary>
        public IList<Element> ToElements() => source.ToList();
        public ICollection<ElementId> ToElementIds() => source.Select(e => e.Id).ToList();
        public Element FirstElement() => source.FirstOrDefault();
        public IEnumerator<Element> GetEnumerator() => source.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class ElementFilter
    {
        internal bool inverted;
        internal abstract bool Test(Element e);
        public bool PassesFilter(Element element) => element != null && Test(element) != inverted;
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        readonly List<ElementFilter> filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : this(new[] { filter1, filter2 }) { }
        internal override bool Test(Element e) => filters.Any(f => f.PassesFilter(e));
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        readonly List<ElementFilter> filters;
        public LogicalAndFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : this(new[] { filter1, filter2 }) { }
        internal override bool Test(Element e) => filters.All(f => f.PassesFilter(e));
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        readonly long id;
        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) { id = (long)category; this.inverted = inverted; }
        public ElementCategoryFilter(ElementId categoryId, bool inverted = false) { id = categoryId.Value; this.inverted = inverted; }
        internal override bool Test(Element e) => e.Category?.Id.Value == id;
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<long> ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false)
        {
            ids = categories.Select(c => (long)c).ToHashSet(); this.inverted = inverted;
        }
        internal override bool Test(Element e) => e.Category != null && ids.Contains(e.Category.Id.Value);
    }

    public partial class ElementClassFilter : ElementFilter
    {
        readonly Type type;
        public ElementClassFilter(Type type, bool inverted = false) { this.type = type; this.inverted = inverted; }
        /// <summary>
        /// Any type is accepted here through IsInstanceOfType. Revit throws for classes it cannot
        /// filter natively, such as Room, and asks for a base class like SpatialElement with a
        /// later cast.
        /// </summary>
        internal override bool Test(Element e) => type.IsInstanceOfType(e);
    }

    public partial class ElementLevelFilter : ElementFilter
    {
        readonly ElementId levelId;
        public ElementLevelFilter(ElementId levelId, bool inverted = false) { this.levelId = levelId; this.inverted = inverted; }
        internal override bool Test(Element e) => e.LevelId == levelId;
    }

    public partial class ElementIdSetFilter : ElementFilter
    {
        readonly HashSet<ElementId> ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { this.ids = new HashSet<ElementId>(ids); }
        internal override bool Test(Element e) => ids.Contains(e.Id);
    }

    /// <summary>Passes elements whose bounding box meets the outline (widened by the tolerance).</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline outline;
        readonly double tolerance;
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted = false) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted = false)
        {
            this.outline = outline; this.tolerance = tolerance; this.inverted = inverted;
        }

        internal override bool Test(Element e)
        {
            var pts = View.Corners(e).ToList();
            XYZ a = outline.MinimumPoint, b = outline.MaximumPoint;
            double t = tolerance + 1e-9;
            return pts.Count > 0 && Enumerable.Range(0, 3).All(i => pts.Min(p => p[i]) <= b[i] + t && pts.Max(p => p[i]) >= a[i] - t);
        }
    }
}
