using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Linq;
namespace AnnoPro
{
    /// <summary>
    /// Collects dimension references from walls and mullions that a straight model line crosses at
    /// right angles, and lets the user pick the elements to check.
    /// </summary>
    internal class WallService
    {
        /// <summary>
        /// Returns the exterior and interior side faces of a straight wall, or an empty list when
        /// the line is curved, the element is not a wall, the wall is curved, the two are not
        /// perpendicular, or the line's box misses the wall's box.
        /// </summary>
        public static List<Reference> GetPerpendicularReferences(ModelLine modelLine, Element element)
        {
            //Get the references of the wall that are perpendicular to the line
            Wall wall = element as Wall;
            List<Reference> references = new List<Reference>();
            Curve lineCurve = modelLine.GeometryCurve;
            XYZ lineVector = null;

            if (lineCurve is Line line)
            {
                lineVector = line.Direction;
            }
            else
            {
                TaskDialog.Show("Error", "The line is not a straight line.");
                return references;
            }
            // Only the straight-location case is measured; an arc wall or an element that is not a
            // wall gives an empty list without a message, unlike a curved line.
            Curve wallCurve = (wall?.Location as LocationCurve)?.Curve;
            XYZ wallVector = null;
            if (wallCurve is Line wLine)
            {
                wallVector = wLine.Direction;
            }
            else
            {
                return references;
            }

            // Both directions are unit vectors, so |dot| is the cosine of the angle between them.
            // A limit of 0.01 accepts angles within about 0.57 degrees of 90, so near-right angles
            // from drawing imprecision still pass.
            double dot = System.Math.Abs(lineVector.DotProduct(wallVector));
           double threshold = 0.01;

             if (dot > threshold)
             {
              return references;
             }
            // Check if the line intersects the wall's bounding area
            BoundingBoxXYZ wallBBox = wall.get_BoundingBox(null);
            if (wallBBox == null)
            {
                return references;
            }

            // Calculate the line's bounding box (XY plane) with a small buffer (e.g., 0.5 units)
            double lineXMin = System.Math.Min(lineCurve.GetEndPoint(0).X, lineCurve.GetEndPoint(1).X) - 0.5;
            double lineXMax = System.Math.Max(lineCurve.GetEndPoint(0).X, lineCurve.GetEndPoint(1).X) + 0.5;
            double lineYMin = System.Math.Min(lineCurve.GetEndPoint(0).Y, lineCurve.GetEndPoint(1).Y) - 0.5;
            double lineYMax = System.Math.Max(lineCurve.GetEndPoint(0).Y, lineCurve.GetEndPoint(1).Y) + 0.5;
            // Only the start point's height is tested, so the line is treated as lying in a
            // horizontal plane.
            double lineZ = lineCurve.GetEndPoint(0).Z;

            // Check if the line's bounding box intersects the wall's bounding box in XY
            bool xyIntersects = lineXMax > wallBBox.Min.X && lineXMin < wallBBox.Max.X &&
                                lineYMax > wallBBox.Min.Y && lineYMin < wallBBox.Max.Y;

            // Check if the line's Z coordinate is within the wall's Z range
            bool zWithinWall = lineZ >= wallBBox.Min.Z && lineZ <= wallBBox.Max.Z;

            // If no intersection, skip adding references
            if (!xyIntersects || !zWithinWall)
            {
                return references;
            }

            //If the line is perpendicular to the wall, add the side faces to the references
            IList<Reference> outsideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            IList<Reference> insideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);
            references.AddRange(outsideFaces);
            references.AddRange(insideFaces);

            return references;
        }
        /// <summary>
        /// Returns references to the planar mullion faces that the line overlaps. The result is
        /// empty when the line is curved, the bounding boxes miss, the mullion location is curved,
        /// or the directions are not perpendicular.
        /// </summary>
        public static List<Reference> GetPerpendicularIntersections(ModelLine modelLine, Mullion mullion)
        {
            List<Reference> references = new();

            // Check that the ModelLine is a straight line
            Curve lineCurve = modelLine.GeometryCurve;
            XYZ lineVector = null;

            if (lineCurve is Line line)
            {
                lineVector = line.Direction;
            }
            else
            {
                TaskDialog.Show("Error", "The line is not a straight line.");
                return references;
            }
            // Check if the mullion intersects the line's bounding area
            BoundingBoxXYZ mullionBBox = mullion.get_BoundingBox(null);
            // This cheap box test runs before the geometry is built, so mullions far from the line
            // are rejected early.
            if (!new BoundingBoxIntersectsFilter(new Outline(mullionBBox.Min, mullionBBox.Max)).PassesFilter(modelLine))
            {
                return references;
            }
            // ComputeReferences must be on, otherwise Face.Reference is null and no face can serve
            // as a dimension reference.
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true // Include non-visible faces if needed
            };
            GeometryElement geoElement = mullion.get_Geometry(options);

            Curve mullionCurve = (mullion.Location as LocationCurve).Curve;

            XYZ mullionVector = null;
            if (mullionCurve is Line wLine)
            {
                mullionVector = wLine.Direction;
            }
            else
            {
                return references;
            }

            double dot = System.Math.Abs(lineVector.DotProduct(mullionVector));
            double threshold = 0.01;
            if (dot > threshold)
            {
                return references;
            }
            // Non-solid objects and empty solids are skipped, and so is any face without a
            // reference.
            foreach (GeometryObject geoObj in geoElement)
            {
                Solid solid = geoObj as Solid;

                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (face is PlanarFace planarFace)
                        {
                            // Check if the planar face overlaps the line
                            if (face.Intersect(lineCurve) == SetComparisonResult.Overlap)
                            {
                                if (face.Reference != null)
                                {
                                    references.Add(face.Reference);
                                }
                            }
                        }
                    }
                }
            }
            return references;
        }
        /// <summary>
        /// Returns true when the line and the wall run within about 0.57 degrees of a right angle.
        /// If either argument is null, both elements are picked again, and a cancelled pick returns
        /// false.
        /// </summary>
        public static bool IsWallPerendicular(ModelLine modelLine, Wall wall, Document doc, UIDocument uiDoc)
        {
            if (modelLine == null || wall == null)
            {
                // Select a wall 
                wall = PickObject(uiDoc, "Select a wall") as Wall;

                // Select a modelLine
                modelLine = PickObject(uiDoc, "Select a model line") as ModelLine;

                if (modelLine == null || wall == null)
                {
                    return false;
                }
            }

            Line lineCurve = modelLine.GeometryCurve as Line;
            XYZ lineVector = lineCurve.Direction;

            Curve wallCurve = (wall.Location as LocationCurve).Curve;
            XYZ wallVector = null;
            // The line is recoloured before the angle is checked, so it changes colour even when
            // the result is false.
            ModifyService.ChangeModelLineColorCommand(doc, modelLine.Id);
            if (wallCurve is Line wLine)
            {
                wallVector = wLine.Direction;
            }
            else
            {
                return false;
            }

            double dot = System.Math.Abs(lineVector.DotProduct(wallVector));
            double threshold = 0.01;
            if (dot > threshold)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the face closest to the point among the faces the point projects onto. Faces
        /// where Project gives null are ignored, so the result is null when no face qualifies.
        /// </summary>
        private Face FindNearestFace(Solid solid, XYZ point)
        {
            Face nearestFace = null;
            double minDistance = double.MaxValue;

            foreach (Face face in solid.Faces)
            {
                IntersectionResult result = face.Project(point);
                if (result != null)
                {
                    double distance = result.Distance;
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        nearestFace = face;
                    }
                }
            }

            return nearestFace;
        }
        /// <summary>
        /// Returns the picked element, or null when the user cancels.
        /// </summary>
        public static Element PickObject(UIDocument uiDoc, string prompt = "Select an element")
        {
            try
            {
                // Prompt user to select an element (Wall, ModelLine, etc.)
                Reference selectedRef = uiDoc.Selection.PickObject(ObjectType.Element, prompt);
                if (selectedRef != null)
                {
                    return uiDoc.Document.GetElement(selectedRef.ElementId);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User pressed ESC
                return null;
            }

            return null;
        }

        /// <summary>
        /// Returns the wall's exterior and interior side faces whenever one of its solids has a
        /// face whose normal lies within about 37 degrees of Wall.Orientation (|dot| &gt; 0.8).
        /// </summary>
        public static List<Reference> GetWallReferences(Document doc, Wall wall)
        {
            // Get the references of the wall 
            List<Reference> references = new();
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true // Include non-visible faces if needed
            };
            GeometryElement geoElement = wall.get_Geometry(options);

            IList<Reference> outsideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            IList<Reference> insideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);
            foreach (GeometryObject geoObj in geoElement)
            {
                Solid solid = geoObj as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        Reference faceRef = face.Reference;
                        // The normal is sampled at parameter (0.5, 0.5). This is the true normal
                        // everywhere only on planar faces.
                        XYZ normal = face.ComputeNormal(new UV(0.5, 0.5));

                        // Get exterior and interior faces (sides of the wall)
                        // Exterior side is where the face normal aligns with the wall's outward orientation.
                        // Interior side is where the face normal aligns with the wall's inward orientation.

                        XYZ wallOrientation = wall.Orientation;
                        bool isPerpendicular = System.Math.Abs(normal.DotProduct(wallOrientation)) > 0.8; // Approximately 37 degrees threshold

                        // Check if face is a side face (parallel to the wall's surface)
                        if (isPerpendicular)
                        {
                            // The whole side-face set is added for each qualifying solid. The
                            // break stops at the first matching face in that solid, but further
                            // solids can add the same set again.
                            references.AddRange(outsideFaces);
                            references.AddRange(insideFaces);
                            break;
                        }
                    }
                }
            }
            return references;
        }
    }
}
