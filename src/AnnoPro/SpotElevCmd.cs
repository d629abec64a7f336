using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace AnnoPro
{
    [Transaction(TransactionMode.Manual)]
    public class SpotElevCmd : IExternalCommand
    {
        // Categories that can receive spot elevations
        internal static readonly BuiltInCategory[] SpotCategories =
        {
            BuiltInCategory.OST_Doors,   BuiltInCategory.OST_DoorFrame,    BuiltInCategory.OST_DoorTrim,
            BuiltInCategory.OST_Windows, BuiltInCategory.OST_WindowsTrim,  BuiltInCategory.OST_WindowFrame,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFramingOther,
            BuiltInCategory.OST_StructuralBeam, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;
                View view = doc.ActiveView;

                // Spot elevations are only placed in elevations and sections
                if (view.ViewType != ViewType.Elevation && view.ViewType != ViewType.Section)
                {
                    TaskDialog.Show("Spot Elevation", "Active view must be an elevation or section.");
                    return Result.Cancelled;
                }

                // Use configured spot dimension type, or prompt the user to set one
                var spotType = ResolveType(doc, AppConfig.AppConfig.SpotProjectTypeUniqueId);
                if (spotType == null)
                {
                    App.NavigateSettingsTo(SettingsPage.Spot);
                    TaskDialog.Show("Spot Elevation", "Please select a Project spot elevation type in the settings.");
                    return Result.Cancelled;
                }

                List<Element> selectedElems;
                bool useScopeBox = AppConfig.AppConfig.UseScopeBoxMode;

                if (useScopeBox)
                {
                    Element activeScopeBox = SelectionService.GetActiveScopeBox(uidoc, doc);
                    selectedElems = CollectInScopeBox(doc, view, activeScopeBox);
                }
                else
                {
                    IList<Reference> refs;
                    try
                    {
                        refs = uidoc.Selection.PickObjects(
                            ObjectType.Element,
                            new SpotSelectionFilter(),
                            "Select doors, windows, walls, beams or floors, then press Finish");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    if (refs == null || refs.Count == 0) return Result.Cancelled;
                    selectedElems = refs.Select(r => doc.GetElement(r)).Where(e => e != null).ToList();
                }

                // Nothing was picked or found, so there is nothing to report and the command ends
                // without a dialog.
                if (selectedElems.Count == 0) return Result.Succeeded;

                // ── Pre-filter hidden elements ──────────────────────────────────────────────────
                // Compute view orientation: Transform.Inverse converts world → view coords.
                // Works correctly for any elevation or section direction, oblique views, etc.
                Transform viewInv = view.CropBox.Transform.Inverse;
                selectedElems = FilterOccluded(selectedElems, viewInv);

                if (selectedElems.Count == 0) return Result.Succeeded;

                // Pre-compute Z ranges for filtering
                var elemInfo = new List<(Element elem, double zMin, double zMax)>();
                foreach (Element e in selectedElems)
                {
                    BoundingBoxXYZ b = e.get_BoundingBox(null);
                    // Elements with no bounding box are left out here, so they neither receive
                    // markers nor count as neighbours in the stacking test.
                    if (b != null) elemInfo.Add((e, b.Min.Z, b.Max.Z));
                }

                int spotsPlaced = 0;

                using (Transaction tx = new Transaction(doc, "Spot Elevations"))
                {
                    tx.Start();

                    // ── Place spots ─────────────────────────────────────────────────────────────
                    foreach (var item in elemInfo)
                    {
                        Element elem = item.elem;
                        double  zMin = item.zMin;
                        double  zMax = item.zMax;

                        // The bounding box is read again because the tuple keeps only Z values and
                        // X/Y are needed for the marker position.
                        BoundingBoxXYZ bbox = elem.get_BoundingBox(null);
                        if (bbox == null) continue;

                        // The marker point is the plan centre of the world bounding box, with Z
                        // set to the face height for that reference.
                        double cx = (bbox.Min.X + bbox.Max.X) / 2;
                        double cy = (bbox.Min.Y + bbox.Max.Y) / 2;

                        bool isDoorWindow = elem.Category != null &&
                            (elem.Category.BuiltInCategory == BuiltInCategory.OST_Doors ||
                             elem.Category.BuiltInCategory == BuiltInCategory.OST_Windows);
                        bool isFloor = elem.Category != null &&
                            elem.Category.BuiltInCategory == BuiltInCategory.OST_Floors;
                        bool isWallOrFraming = elem.Category != null &&
                            (elem.Category.BuiltInCategory == BuiltInCategory.OST_Walls ||
                             elem.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming);

                        var topRefs = new List<Reference>();
                        var botRefs = new List<Reference>();
                        GetTopBottomRefs(elem, topRefs, botRefs);

                        // Each category branch ends with continue, so an element is handled by at
                        // most one branch; categories outside these three get no markers even
                        // though they can be selected.
                        if (isFloor)
                        {
                            // Floors: top face only
                            foreach (var r in topRefs)
                                spotsPlaced += TryPlaceSpot(doc, view, spotType, r, cx, cy, zMax);
                            continue;
                        }

                        if (isDoorWindow)
                        {
                            // Doors and windows: top and bottom
                            foreach (var r in topRefs)
                                spotsPlaced += TryPlaceSpot(doc, view, spotType, r, cx, cy, zMax);
                            foreach (var r in botRefs)
                                spotsPlaced += TryPlaceSpot(doc, view, spotType, r, cx, cy, zMin);
                            continue;
                        }

                        if (isWallOrFraming)
                        {
                            // Top: only if no other element starts or ends near zMax
                            // Bottom: only if no other element starts or ends near zMin
                            bool isTopmost = !elemInfo.Any(other =>
                                other.elem.Id != elem.Id &&
                                (Math.Abs(other.zMin - zMax) < 0.05 ||
                                 Math.Abs(other.zMax - zMax) < 0.05));
                            bool isLowest = !elemInfo.Any(other =>
                                other.elem.Id != elem.Id &&
                                (Math.Abs(other.zMin - zMin) < 0.05 ||
                                 Math.Abs(other.zMax - zMin) < 0.05));

                            if (isTopmost)
                                foreach (var r in topRefs)
                                    spotsPlaced += TryPlaceSpot(doc, view, spotType, r, cx, cy, zMax);

                            if (isLowest)
                                foreach (var r in botRefs)
                                    spotsPlaced += TryPlaceSpot(doc, view, spotType, r, cx, cy, zMin);
                        }
                    }

                    tx.Commit();
                }

                // The element count is the number remaining after occlusion filtering, not the
                // number originally selected.
                TaskDialog.Show("Spot Elevation", $"{spotsPlaced} spot elevation{(spotsPlaced == 1 ? "" : "s")} placed on {selectedElems.Count} element{(selectedElems.Count == 1 ? "" : "s")}.");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        // Places one spot elevation at the given point; returns 1 on success, 0 on failure.
        // refPt and leaderEnd are both at the target Z so the spot label reads zero offset.
        internal static int TryPlaceSpot(Document doc, View view, SpotDimensionType spotType,
            Reference faceRef, double cx, double cy, double z)
        {
            try
            {
                var pt = new XYZ(cx, cy, z);
                // Using the same point for origin, bend, end and reference keeps the leader at
                // zero length; hasLeader is false.
                var spot = doc.Create.NewSpotElevation(view, faceRef, pt, pt, pt, pt, false);
                // The type is switched after creation because NewSpotElevation does not take a
                // type argument.
                spot.ChangeTypeId(spotType.Id);
                return 1;
            }
            catch { return 0; }
        }

        // Finds the configured spot dimension type by UniqueId, across all SpotDimensionType
        // families (Elevation, Slope, Spot Coordinates). Returns null if not set or not found —
        // the caller should then direct the user to the settings dialog.
        internal static SpotDimensionType? ResolveType(Document doc, string uniqueId)
        {
            // An empty or missing id means nothing configured; the caller treats null as the cue
            // to open settings.
            if (string.IsNullOrEmpty(uniqueId)) return null;
            return new FilteredElementCollector(doc)
                .OfClass(typeof(SpotDimensionType))
                .Cast<SpotDimensionType>()
                .FirstOrDefault(t => t.UniqueId == uniqueId);
        }

        private static List<Element> CollectInScopeBox(Document doc, View view, Element scopeBox)
        {
            // Only the min and max points of the scope box are used, so the search region is an
            // axis-aligned box in world coordinates.
            var (min, max, _) = SelectionService.GetScopeBoxMinMaxPts(scopeBox);
            var bbOutline = new BoundingBoxIntersectsFilter(new Outline(min, max));
            var catFilter = new LogicalOrFilter(SpotCategories
                .Select(c => (ElementFilter)new ElementCategoryFilter(c)).ToList());

            // Restricting the collector to the view's id limits results to elements visible in
            // that view before the IsHidden check.
            return new FilteredElementCollector(doc, view.Id)
                .WherePasses(catFilter)
                .WherePasses(bbOutline)
                .WhereElementIsNotElementType()
                .Where(e => !e.IsHidden(view))
                .ToList();
        }

        /// <summary>
        /// Sources are tried in order and a later one is used only if earlier ones produced no
        /// references at all: family references, then host-object faces, then raw geometry.
        /// </summary>
        internal static void GetTopBottomRefs(Element elem, List<Reference> top, List<Reference> bot)
        {
            if (elem is FamilyInstance fi)
            {
                // Each call is wrapped separately so a failure on the top lookup still lets the
                // bottom lookup run.
                try { top.AddRange(fi.GetReferences(FamilyInstanceReferenceType.Top)); } catch { }
                try { bot.AddRange(fi.GetReferences(FamilyInstanceReferenceType.Bottom)); } catch { }
            }

            if (top.Count == 0 && bot.Count == 0 && elem is HostObject host)
            {
                try { top.AddRange(HostObjectUtils.GetTopFaces(host)); } catch { }
                try { bot.AddRange(HostObjectUtils.GetBottomFaces(host)); } catch { }
            }

            if (top.Count == 0 && bot.Count == 0)
            {
                // ComputeReferences must be true or geometry faces carry no Reference and every
                // face would be skipped.
                var opts = new Options { ComputeReferences = true };
                CollectHorizontalFaces(elem.get_Geometry(opts), top, bot);
            }
        }

        // Walk geometry tree and collect faces whose normal is near vertical
        private static void CollectHorizontalFaces(GeometryElement geom, List<Reference> top, List<Reference> bot)
        {
            if (geom == null) return;

            foreach (GeometryObject obj in geom)
            {
                if (obj is GeometryInstance gi)
                {
                    // Instance geometry is already in model coordinates, so face normals are
                    // compared against world Z.
                    CollectHorizontalFaces(gi.GetInstanceGeometry(), top, bot);
                    continue;
                }

                if (!(obj is Solid solid) || solid.Faces.Size == 0) continue;

                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace pf) || face.Reference == null) continue;
                    // A threshold of 0.9 on the unit normal's Z accepts faces tilted up to roughly
                    // 25 degrees from horizontal.
                    if (pf.FaceNormal.Z > 0.9) top.Add(face.Reference);
                    else if (pf.FaceNormal.Z < -0.9) bot.Add(face.Reference);
                }
            }
        }

        // ── Pre-filter hidden elements ────────────────────────────────────────────────────────
        // Projects bounding boxes into view coordinates, keeps only walls in the nearest layer,
        // and removes other elements whose footprint is completely covered by a front wall.
        // Uses Transform.Inverse (world→view) so it works for any elevation/section orientation.
        internal static List<Element> FilterOccluded(List<Element> elems, Transform viewInv)
        {
            // Project each element's 8 BBX corners into view coordinates:
            //   Viewed.X = local Right (screen horizontal)
            //   Viewed.Y = local Up    (screen vertical)
            //   Viewed.Z = towards the viewer, so the depth along the view direction is -Z
            var info = new List<(Element elem, double xMin, double xMax,
                                             double yMin, double yMax, double zMin)>();
            foreach (Element e in elems)
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                // All eight corners are transformed because a world-aligned box rotated into an
                // oblique view has extents not given by Min and Max alone.
                XYZ[] cr = AllCorners(bb, viewInv);
                info.Add((e,
                    cr.Min(p => p.X), cr.Max(p => p.X),
                    cr.Min(p => p.Y), cr.Max(p => p.Y),
                    -cr.Max(p => p.Z)));
            }

            // Only walls can occlude other elements.
            // Determine which walls are on the nearest layer.
            // "Nearest layer" = within (largest wall thickness + 0.5 ft) of the overall minimum depth.
            var walls    = info.Where(b => b.elem is Wall).ToList();
            // With no walls, minDepth is MaxValue so no wall is ever "front"; walls list is empty
            // anyway, so non-wall elements are never occluded, and doors and windows whose host
            // wall was not given are kept.
            double minDepth = walls.Count > 0 ? walls.Min(b => b.zMin) : double.MaxValue;
            // Wall.Width is in internal feet; 0.5 is used only when no walls were selected, giving
            // a layer tolerance of 1.0 ft. Example: thickest wall 1.0 ft gives layerTol 1.5 ft, so
            // walls whose near face lies within 1.5 ft of the closest wall are kept.
            double maxWallT = elems.OfType<Wall>().Select(w => w.Width).DefaultIfEmpty(0.5).Max();
            double layerTol = maxWallT + 0.5;
            var frontWallIds = new HashSet<ElementId>(
                walls.Where(b => b.zMin <= minDepth + layerTol).Select(b => b.elem.Id));

            var filtered = new List<Element>();

            foreach (var (elem, xMin, xMax, yMin, yMax, zMin) in info)
            {
                if (elem is Wall)
                {
                    // Only walls in the nearest layer are kept
                    if (frontWallIds.Contains(elem.Id)) filtered.Add(elem);
                    continue;
                }

                // Wall-hosted elements (doors, windows) are kept only if their host wall is in front.
                if (elem is FamilyInstance fi)
                {
                    // A door or window whose host wall lies behind the front layer is dropped even
                    // if nothing covers it on screen, because its host wall was dropped too. One
                    // whose host wall was not given is judged below, like the other elements.
                    if (fi.Host is Wall host && walls.Any(wb => wb.elem.Id == host.Id))
                    {
                        if (frontWallIds.Contains(host.Id)) filtered.Add(elem);
                        continue;
                    }
                    // Family instances without a wall host — always keep
                    if (!(fi.Host is Wall))
                    {
                        filtered.Add(elem);
                        continue;
                    }
                }

                // Other elements — check if a front wall covers its footprint
                bool occluded = walls.Any(wb =>
                    frontWallIds.Contains(wb.elem.Id) &&
                    wb.zMin < zMin - 0.1 &&
                    wb.xMin <= xMin + 0.1 && wb.xMax >= xMax - 0.1 &&
                    wb.yMin <= yMin + 0.1 && wb.yMax >= yMax - 0.1);

                if (!occluded) filtered.Add(elem);
            }

            return filtered;
        }

        internal static XYZ[] AllCorners(BoundingBoxXYZ bb, Transform t) => new[]
        {
            t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z)),
            t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)),
            t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)),
            t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)),
            t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)),
            t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z)),
            t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)),
            t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z))
        };

        private class SpotSelectionFilter : ISelectionFilter
        {
            private static readonly HashSet<long> _cats = new HashSet<long>(
                SpotCategories.Select(c => (long)c));

            /// <summary>
            /// Category ids of built-in categories equal the enum values, which lets the set be
            /// compared by long.
            /// </summary>
            public bool AllowElement(Element elem) =>
                elem?.Category != null && _cats.Contains(elem.Category.Id.Value);

            /// <summary>
            /// Returning false means only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference r, XYZ pt) => false;
        }
    }
}
