using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AnnoPro
{
	/// <summary>
	/// Dim Across Elev: in an elevation or section, one horizontal dimension string across the
	/// active scope box, along its bottom in the view's plane, through the faces of the walls and
	/// curtain wall mullions in the box that face across the view. Each wall or mullion position
	/// (depth, height) gets a temporary guide line across the box that gathers the references.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	public class DimCrossElevationCmd : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				UIDocument uidoc = commandData.Application.ActiveUIDocument;
				Document doc = uidoc.Document;
				View view = doc.ActiveView;

				if (view.ViewType != ViewType.Elevation && view.ViewType != ViewType.Section)
				{
					TaskDialog.Show("Dim Across Elevation", "Active view must be an elevation or section.");
					return Result.Cancelled;
				}

				Element scopeBox = SelectionService.GetActiveScopeBox(uidoc, doc);
				Transform toModel = view.CropBox.Transform;
				Transform toView = toModel.Inverse;

				// The box's eight corners in view coordinates give its extent across the view and its bottom.
				BoundingBoxXYZ sb = scopeBox.get_BoundingBox(null);
				XYZ[] corners = SpotElevCmd.AllCorners(sb, toView.Multiply(sb.Transform));
				double x0 = corners.Min(p => p.X), x1 = corners.Max(p => p.X), bottom = corners.Min(p => p.Y);

				DimSession session = AnnotationEngine.ClassifyElements(
					SelectionService.GetElementsInBoundingBox(doc, DimBoundCmd.ScopeBoxExtents(scopeBox), view));

				// One guide line per position (view depth and height of the centre) of the walls and mullions.
				var centres = session.WallIds.Concat(session.MullionIds)
					.Select(id => doc.GetElement(id).get_BoundingBox(null)).Where(b => b != null)
					.Select(b => toView.OfPoint((b.Min + b.Max) / 2))
					.GroupBy(c => (Math.Round(c.Y), Math.Round(c.Z))).Select(g => g.First()).ToList();
				var refs = new List<Reference>();
				foreach (XYZ c in centres)
				{
					ModelLine guide = CreationService.CreateModelLine(doc,
						toModel.OfPoint(new XYZ(x0, c.Y, c.Z)), toModel.OfPoint(new XYZ(x1, c.Y, c.Z)));
					refs.AddRange(AnnotationEngine.GetAllPerpReferences(doc, session.WallIds, guide.Id, WallService.GetPerpendicularReferences));
					refs.AddRange(AnnotationEngine.GetAllPerpReferences(doc, session.MullionIds, guide.Id, MullionService.GetPerpendicularReferences));
					CreationService.DeleteModelLines(doc, new List<ElementId> { guide.Id });
				}

				// A face met by several guide lines is kept once.
				refs = ReferenceService.RemoveDuplicateReferences(doc, refs);
				if (refs.Count < 2)
				{
					TaskDialog.Show("Dim Across Elevation", "No walls or mullions to dimension across the box.");
					return Result.Cancelled;
				}

				Line line = Line.CreateBound(toModel.OfPoint(new XYZ(x0, bottom, 0)), toModel.OfPoint(new XYZ(x1, bottom, 0)));
				DimService.CreateContinuousDimension(doc, view, refs, line);
				return Result.Succeeded;
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
			catch (Exception ex) { message = ex.Message; return Result.Failed; }
		}
	}
}
