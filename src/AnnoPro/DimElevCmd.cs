using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AnnoPro
{
    /// <summary>
    /// Dim Elevation: in an elevation or section, one vertical dimension string per column of the
    /// walls, floors, doors and windows visible in the view (Spot Elev's front layer: what the view
    /// shows less what lies behind the nearest walls), through the top and bottom faces of
    /// the column's elements. Columns are seeded from the narrowest element up: an element joins
    /// the first column whose horizontal extent holds its centre, else it starts a new one; the
    /// string stands at the middle of that extent, in the view's plane.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DimElevCmd : IExternalCommand
    {
        private static readonly BuiltInCategory[] Categories =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;
                View view = doc.ActiveView;

                if (view.ViewType != ViewType.Elevation && view.ViewType != ViewType.Section)
                {
                    TaskDialog.Show("Dim Elevation", "Active view must be an elevation or section.");
                    return Result.Cancelled;
                }

                Transform toModel = view.CropBox.Transform;
                Transform toView = toModel.Inverse;
                var shown = new FilteredElementCollector(doc, view.Id)
                    .WherePasses(new ElementMulticategoryFilter(Categories))
                    .WhereElementIsNotElementType()
                    .ToList();
                // What is visible: Spot Elev's front layer, narrowest first.
                var visible = SpotElevCmd.FilterOccluded(shown, toView)
                    .Select(e => (E: e, V: ViewExtents(e, toView)))
                    .Where(x => x.V != null)
                    .Select(x => (x.E, x.V.Value.Lo, x.V.Value.Hi))
                    .OrderBy(x => x.Hi.X - x.Lo.X);

                // Columns: horizontal extent (X0..X1) of the seed, vertical extent of all members, references
                var columns = new List<(double X0, double X1, double Y0, double Y1, List<Reference> Refs)>();
                foreach (var (elem, lo, hi) in visible)
                {
                    var refs = new List<Reference>();
                    SpotElevCmd.GetTopBottomRefs(elem, refs, refs);
                    if (refs.Count == 0) continue;

                    double cx = (lo.X + hi.X) / 2;
                    int i = columns.FindIndex(c => cx >= c.X0 && cx <= c.X1);
                    if (i < 0)
                    {
                        columns.Add((lo.X, hi.X, lo.Y, hi.Y, refs));
                        continue;
                    }
                    var col = columns[i];
                    col.Refs.AddRange(refs);
                    columns[i] = (col.X0, col.X1, Math.Min(col.Y0, lo.Y), Math.Max(col.Y1, hi.Y), col.Refs);
                }

                foreach (var col in columns.Where(c => c.Refs.Count >= 2))
                {
                    double x = (col.X0 + col.X1) / 2;
                    Line line = Line.CreateBound(toModel.OfPoint(new XYZ(x, col.Y0, 0)), toModel.OfPoint(new XYZ(x, col.Y1, 0)));
                    DimService.CreateContinuousDimension(doc, view, col.Refs, line);
                }
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>
        /// The element's box in view coordinates (X right, Y up, Z towards the viewer): the lowest
        /// and highest of its eight corners; null when it has no box.
        /// </summary>
        private static (XYZ Lo, XYZ Hi)? ViewExtents(Element e, Transform viewInv)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb == null) return null;
            XYZ[] c = SpotElevCmd.AllCorners(bb, viewInv);
            return (new XYZ(c.Min(p => p.X), c.Min(p => p.Y), c.Min(p => p.Z)), new XYZ(c.Max(p => p.X), c.Max(p => p.Y), c.Max(p => p.Z)));
        }
    }
}
