using System;
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace AnnoPro
{
    // this service class contans some methods that create the various elements:
    // model lines, circles, vector visualizations, and deletes model lines.
    internal class CreationService
    {
        public static ModelLine CreateModelLine(Document doc, XYZ startPoint, XYZ endPoint)
        {
            if (doc == null) { throw new System.ArgumentNullException(nameof(doc)); }
            if (startPoint == null) { throw new System.ArgumentNullException(nameof(startPoint)); }
            if (endPoint == null) { throw new System.ArgumentNullException(nameof(endPoint)); }

            ModelLine modelLine = null;
            // The using declaration disposes the transaction when the method returns.
            using var transaction = new Transaction(doc);
            {
                try
                {
                    // start transaction for model line
                    transaction.Start("Create Model Line");
                    // create a plane and sketch plane
                    Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, startPoint);
                    // Each call makes a new sketch plane at the start point's height, so the line
                    // lies in that horizontal plane.
                    SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
                    // create a line
                    Line line = Line.CreateBound(startPoint, endPoint);

                    // create the model line
                    modelLine = doc.Create.NewModelCurve(line, sketchPlane) as ModelLine;

                    // end the transaction
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Only an open transaction is rolled back; the failure is then wrapped with
                    // its message and rethrown.
                    if (transaction.HasStarted() && !transaction.HasEnded())
                    {
                        transaction.RollBack();
                    }

                    throw new Exception($"Failed to create model line: {ex.Message}", ex);
                }
                return modelLine;
            }
        }
        // ===================================================================================================================================
        public static void CreateACircle(Document doc, XYZ point, double radius = 5)
        {
            Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, point);

            // Start angle and end angle, for a full circle:
            double startAngle = 0;
            // Start 0 and end 2π give a full closed circle.
            double endAngle = 2 * System.Math.PI;

            // Create the circle
            Arc circle = Arc.Create(plane, radius, startAngle, endAngle);

            // Start a transaction to modify the model
            using (Transaction trans = new Transaction(doc, "Create Circle"))
            {
                // Draws in the document's active view, whatever view the caller is working in.
                trans.Start();

                // Create the detail curve 
                doc.Create.NewDetailCurve(doc.ActiveView, circle);

                trans.Commit();
            }
        }

        /// <summary>
        /// Needs an open transaction from the caller, because unlike the other methods it starts
        /// none.
        /// </summary>
        public static void CreateVectorVisualization(Document doc, XYZ startPoint, XYZ direction, double length)
        {
            // Calculate end point
            XYZ endPoint = startPoint + (direction.Normalize() * length);

            // Create line to represent the vector
            Line vectorLine = Line.CreateBound(startPoint, endPoint);

            // Create generic model element
            DirectShape vectorVisualization = DirectShape.CreateElement(
                doc,
                new ElementId(BuiltInCategory.OST_GenericModel));

            // Assign the line to the direct shape
            vectorVisualization.ApplicationId = "VectorVisualization";
            // A fresh GUID each time, so every visualization gets a distinct application data id.
            vectorVisualization.ApplicationDataId = System.Guid.NewGuid().ToString();
            vectorVisualization.SetShape(new GeometryObject[] { vectorLine });
        }
        public static void DeleteModelLines(Document doc, List<ElementId> modelLineIds)
        {
            using (Transaction trans = new Transaction(doc, "Delete Model Lines"))
            {
                trans.Start();

                // The whole list is deleted in one transaction.
                doc.Delete(modelLineIds);

                trans.Commit();
            }
        }
    }
}
