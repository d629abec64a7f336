// Stand-in of the host API (Revit), used to build and run the add-in here.
using Autodesk.Revit.DB;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using RevitStandIn;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

    [Flags]
    public enum ObjectSnapTypes
    {
        None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16,
        Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512
    }

    public partial interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>Picks take their answers from RevitStandIn.Picks, in order; an empty queue is the user pressing Esc.</summary>
    public partial class Selection
    {
        readonly Document _doc;
        internal Selection(Document doc) { _doc = doc; }

        public ICollection<ElementId> GetElementIds() =>
            _doc.SelectionIds.Where(id => _doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _doc.SelectionIds.Clear();
            _doc.SelectionIds.AddRange(elementIds.Distinct());
        }

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, null);
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => PickObject(objectType, selectionFilter, null);

        /// <summary>
        /// objectType and statusPrompt are ignored: every pick gives a whole-element Reference,
        /// where Revit lets the user pick an edge, face or point as asked and shows the prompt in
        /// its status bar.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            // Each id of an entry is one click; a click on an element the filter refuses does nothing.
            while (Picks.Elements.Count > 0)
            {
                var r = Picks.Elements.Dequeue().Select(id => Pick(id, selectionFilter)).FirstOrDefault(x => x != null);
                if (r != null) return r;
            }
            throw new OperationCanceledException();
        }

        public IList<Reference> PickObjects(ObjectType objectType) => PickObjects(objectType, null, null);
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => PickObjects(objectType, selectionFilter, null);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (Picks.Elements.Count == 0) throw new OperationCanceledException();
            return Picks.Elements.Dequeue().Distinct().Select(id => Pick(id, selectionFilter)).Where(x => x != null).ToList();
        }

        Reference Pick(long id, ISelectionFilter filter)
        {
            var e = _doc.GetElement(new ElementId(id));
            return e != null && (filter == null || filter.AllowElement(e)) ? new Reference(e) : null;
        }

        public XYZ PickPoint() => PickPoint(ObjectSnapTypes.None, null);
        public XYZ PickPoint(string statusPrompt) => PickPoint(ObjectSnapTypes.None, statusPrompt);
        public XYZ PickPoint(ObjectSnapTypes snapSettings) => PickPoint(snapSettings, null);

        /// <summary>
        /// snapSettings and statusPrompt are ignored here, whereas Revit picks the point with those
        /// snaps on the active work plane.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) =>
            Picks.Points.Count > 0 ? Picks.Points.Dequeue() : throw new OperationCanceledException();
    }
}
