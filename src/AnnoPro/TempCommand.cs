using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.Attributes;
using System.Collections.Generic;

namespace AnnoPro
{
	[Transaction(TransactionMode.Manual)]
	public class TempCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				UIDocument uidoc = commandData.Application.ActiveUIDocument;
				Document doc = uidoc.Document;
				View view = doc.ActiveView;

				Element scopeBox = SelectionService.GetActiveScopeBox(uidoc, doc);

				Options geoOptions = new Options();
				GeometryElement geoElement = scopeBox.get_Geometry(geoOptions);

				List<XYZ> allPts = new List<XYZ>();
				foreach (GeometryObject geoObject in geoElement)
				{
					Line line = geoObject as Line;
					if (line != null)
					{
						allPts.Add(line.GetEndPoint(0));
						allPts.Add(line.GetEndPoint(1));
					}
				}

				// Endpoints are taken only from Line objects directly in the geometry; if none are
				// found, Min throws and the command returns Failed with that message.
				double minZ = allPts.Min(p => p.Z);

				// Points within 0.01 of the lowest Z count as bottom; the grouping key rounds X,Y
				// to five places so shared edge endpoints collapse to one corner.
				List<XYZ> bottomPts = allPts
					.Where(p => Math.Abs(p.Z - minZ) < 0.01)
					.GroupBy(p => $"{Math.Round(p.X, 5)},{Math.Round(p.Y, 5)}")
					.Select(g => g.First())
					.ToList();

				XYZ cornerA = null, cornerB = null;
				double maxDist = 0;

				// Every pair is compared, so the result is the bottom diagonal; with fewer than
				// two distinct corners both stay null.
				for (int i = 0; i < bottomPts.Count; i++)
				{
					for (int j = i + 1; j < bottomPts.Count; j++)
					{
						double d = bottomPts[i].DistanceTo(bottomPts[j]);
						if (d > maxDist) { maxDist = d; cornerA = bottomPts[i]; cornerB = bottomPts[j]; }
					}
				}

				CreationService.CreateACircle(doc, cornerA, 5);
				CreationService.CreateACircle(doc, cornerB, 5);

				// get crop box transform
				BoundingBoxXYZ cropBox = view.CropBox;
				if (cropBox == null)
					throw new System.InvalidOperationException("Active view has no crop box.");

				Transform cropTransform = cropBox.Transform;
				Transform inverse = cropTransform.Inverse;

				// cornerA and cornerB are in model space — transform to view space to read their view X,Y
				// then project back: keep their view X,Y, set Z to 0 (view plane)
				XYZ aView = inverse.OfPoint(cornerA);
				XYZ bView = inverse.OfPoint(cornerB);

				// set Z = 0 in view space (on the view plane)
				XYZ aViewFlat = new XYZ(aView.X, aView.Y, 0);
				XYZ bViewFlat = new XYZ(bView.X, bView.Y, 0);

				// transform back to model space — these are the corners as seen from the elevation
				// viewed at their X,Y coords on the view plane
				XYZ aModel = cropTransform.OfPoint(aViewFlat);
				XYZ bModel = cropTransform.OfPoint(bViewFlat);

				CreationService.CreateACircle(doc, aModel, 5);
				CreationService.CreateACircle(doc, bModel, 5);

				return Result.Succeeded;
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
			catch (Exception ex) { message = ex.Message; return Result.Failed; }
		}
	}
}
