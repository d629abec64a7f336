using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace AnnoPro
{
    public static class SelectionService
    {
        /// <summary>
        /// Returns a copy of the ids, so later changes to the selection do not alter the list the
        /// caller holds.
        /// </summary>
        public static IList<ElementId> GetCurrentSelection(UIDocument uidoc)
        {
            var selection = uidoc.Selection;
            return selection.GetElementIds().ToList();
        }

        public static IList<Element> GetElementsInBoundingBox(Document doc, BoundingBoxXYZ boundingBox, View floorPlanView)
        {
            // The outline is built from Min and Max as stored, without the box's Transform, so it
            // is only correct for a box already in model coordinates.
            Outline outline = new Outline(boundingBox.Min, boundingBox.Max);
            BoundingBoxIntersectsFilter bbFilter = new BoundingBoxIntersectsFilter(outline);
            // Scoping the collector to the view keeps only elements visible in that view, so
            // hidden or cropped-out elements are never returned.
            FilteredElementCollector collector = new FilteredElementCollector(doc, floorPlanView.Id)
                .WhereElementIsNotElementType()
                .WhereElementIsViewIndependent()
                .WherePasses(bbFilter);

            // Filter by level of the floor plan view, always keeping curtain wall mullions
            var levelId = floorPlanView is ViewPlan viewPlan ? viewPlan.GenLevel?.Id : null;
            // Non-plan views and plans with no level skip the level filter, so every intersecting
            // element in the view is returned.
            if (levelId != null && levelId != ElementId.InvalidElementId)
            {
                var levelFilter = new ElementLevelFilter(levelId);
                var includeMullions = new ElementCategoryFilter(BuiltInCategory.OST_CurtainWallMullions);
                // The OR keeps curtain wall mullions even when they do not pass the level filter
                // of the plan.
                collector = collector.WherePasses(
                    new LogicalOrFilter(levelFilter, includeMullions));
            }

            // Returns an empty list, not null, when nothing intersects.
            return collector.ToElements();
        }

        /// <summary>
        /// Selection filter that needs both the category filter and, when a level is given, a
        /// matching level.
        /// </summary>
        public class CustomSelectionFilter : ISelectionFilter
        {
            private readonly LogicalOrFilter _filter;
            private readonly ElementId? _levelId;

            public CustomSelectionFilter(LogicalOrFilter filter, ElementId? levelId = null)
            {
                _filter = filter;
                _levelId = levelId;
            }

            public bool AllowElement(Autodesk.Revit.DB.Element element)
            {
                // The category filter is checked first, so elements outside it are rejected
                // whatever their level.
                if (!_filter.PassesFilter(element.Document, element.Id))
                {
                    return false;
                }

                if (_levelId != null && _levelId != ElementId.InvalidElementId)
                {                    
                    var elementLevel = element.LevelId;
                    // Elements with no level, such as many annotation or hosted items, are let
                    // through rather than rejected.
                    if (elementLevel != ElementId.InvalidElementId)
                    {
                        return elementLevel == _levelId;
                    }
                }
                return true;
            }

            public bool AllowReference(Autodesk.Revit.DB.Reference reference, XYZ position)
            {
                // Every reference is accepted, so the element test alone decides what can be
                // picked.
                return true;
            }
        }

        /// <summary>
        /// Throws if the user cancels the pick, because PickPoint does.
        /// </summary>
        public static XYZ PickPoint(UIDocument uidoc, Document doc)
        {
            View activeView = uidoc.ActiveView;

            // Check if the active view has a SketchPlane
            if (activeView.SketchPlane == null)
            {
                // PickPoint needs a work plane on the view. The transaction here means the caller
                // must not already have one open on the document.
                using (Transaction t = new Transaction(doc, "Create Sketch Plane"))
                {
                    t.Start();

                    // Determine the normal of the 2D view and set the SketchPlane
                    if (activeView is ViewPlan viewPlan)
                    {
                        // A plan's sketch plane lies at the origin elevation, not at the level, so
                        // picked points take the plane's Z.
                        Plane plane = Plane.CreateByNormalAndOrigin(viewPlan.ViewDirection, XYZ.Zero);

                        // Create the SketchPlane and set it to the view
                        SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
                        activeView.SketchPlane = sketchPlane;
                    }
                    else
                    {
                        XYZ viewDirection = activeView.ViewDirection; // View direction for the sketch plane normal
                        XYZ upDirection = activeView.UpDirection; // Up direction for the sketch plane
                        // The basis vectors are the view's right and up directions, so the plane's
                        // normal is their cross product and lies along the view direction.
                        XYZ rightDirection = upDirection.CrossProduct(viewDirection).Normalize();

                        // Create a new plane based on the view's direction and up vector
                        Plane plane = Plane.CreateByOriginAndBasis(XYZ.Zero, rightDirection, upDirection);

                        // Create the SketchPlane and set it to the view
                        SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
                        activeView.SketchPlane = sketchPlane;
                    }
                     t.Commit();
                }
            }

            // Pick a point by the user using the Selection object
            XYZ selectedPoint = uidoc.Selection.PickPoint("Please select a point");

            return selectedPoint;
        }

        /// <summary>
        /// Returns the scope box stored in the configuration, or prompts
        /// the user to pick one from the active view.
        /// </summary>
        public static Element GetActiveScopeBox(UIDocument uidoc, Document doc)
        {
            // The stored UniqueId is used first because it stays stable across sessions, unlike an
            // ElementId.
            string uid = AppConfig.AppConfig.SelectedScopeBoxUniqueId;
            if (!string.IsNullOrEmpty(uid))
            {
                var sbs = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                    .WhereElementIsNotElementType()
                    .ToElements();
                var match = sbs.FirstOrDefault(e => e.UniqueId == uid);
                // A stale or deleted id falls through to an interactive pick instead of failing.
                if (match != null) return match;
            }
            return PickScopeBox(uidoc, doc);
        }

        /// <summary>
        /// Prompts the user to pick a scope box element from the active view.
        /// </summary>
        /// <param name="uidoc">The active UI document.</param>
        /// <param name="doc">The active document.</param>
        /// <returns>The selected scope box element.</returns>
        /// <exception cref="InvalidOperationException">Thrown if no element could be retrieved for the selection.</exception>
        public static Element PickScopeBox(UIDocument uidoc, Document doc)
        {
            // Define a custom selection filter to only allow scope boxes
            var scopeBoxFilter = new ScopeBoxSelectionFilter();

            // Prompt the user to pick a scope box
            Reference scopeBoxRef;
            // Throws if the user cancels with Escape, and that is not caught here.
            scopeBoxRef = uidoc.Selection.PickObject(
                ObjectType.Element,
                scopeBoxFilter,
                "Please select a scope box");

            // get selected element
            var selectedElement = doc.GetElement(scopeBoxRef);
            // A null GetElement result falls to the exception below.
            if (selectedElement is Element scopeBox)
            {
                return scopeBox;
            }

            throw new InvalidOperationException("Selected element is not a Scope Box.");
        }

        // Helper class to filter for scope boxes
        public class ScopeBoxSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // Compares the category id number with the built-in enum value, which avoids
                // reading the category by name.
                return elem.Category != null && elem.Category.Id.Value == (long)BuiltInCategory.OST_VolumeOfInterest;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Only whole elements can be picked, never faces or edges of a scope box.
                return false;
            }
        }

        /// <summary>
        /// Retrieves the minimum and maximum points of a scope box element.
        /// </summary>
        /// <param name="scopeBox">The scope box element.</param>
        /// <returns>A tuple containing the bottom-left and top-right points of the scope box's bounding box.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the scope box element is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the bounding box cannot be retrieved.</exception>
        public static (XYZ minPt, XYZ maxPt, Transform transform) GetScopeBoxMinMaxPts(Element scopeBox)
        {
            if (scopeBox == null)
            {
                throw new ArgumentNullException(nameof(scopeBox));
            }

            // Get the bounding box of the scope box
            BoundingBoxXYZ boundingBox = scopeBox.get_BoundingBox(null);
            if (boundingBox == null)
            {
                throw new InvalidOperationException("Could not retrieve the bounding box of the scope box.");
            }

            // Retrieve the bottom-left and top-right points
            var transform = boundingBox.Transform;
            XYZ min = boundingBox.Min;
            XYZ max = boundingBox.Max;
            // Both corners are mapped through the box transform into model coordinates. For a
            // rotated box the results are opposite corners, not per-axis minimum and maximum.
            XYZ bbMinPt = transform.OfPoint(min);
            XYZ bbMaxPt = transform.OfPoint(max);    
            
            return (bbMinPt, bbMaxPt, transform);
        }

        private static bool IsPointsAlmostEqual(XYZ point1, XYZ point2, double tolerance = 1e-6)
        {
            return point1.DistanceTo(point2) < tolerance;
        }
    }
}
