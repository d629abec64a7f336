using Autodesk.Revit.DB;

namespace AnnoPro
{
    /// <summary>
    /// The element ids that AnnotationEngine.ClassifyElements sorts into one list per category.
    /// </summary>
    public class DimSession
    {
        public List<ElementId> WallIds { get; } = new List<ElementId>();
        public List<ElementId> MullionIds { get; } = new List<ElementId>();
        public List<ElementId> DoorIds { get; } = new List<ElementId>();
        public List<ElementId> WindowIds { get; } = new List<ElementId>();
        public List<ElementId> ColumnIds { get; } = new List<ElementId>();
    }
}
