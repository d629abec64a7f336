// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    /// <summary>A tag of one element (or subelement) shown in one view.</summary>
    public partial class IndependentTag : Element
    {
        internal Reference tagged;
        internal XYZ head;
        internal bool leader;
        internal TagOrientation orientation;

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_MultiCategoryTags;

        public XYZ TagHeadPosition
        {
            get => head;
            set { Document?.Touch(this, "head=" + AnnotationUtil.Pt(value)); head = value; }
        }
        public bool HasLeader => leader;
        public TagOrientation TagOrientation => orientation;
        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId> { tagged.ElementId };
        public IList<Reference> GetTaggedReferences() => new List<Reference> { tagged };

        internal override string Describe() =>
            $"tags={tagged.ElementId} head={AnnotationUtil.Pt(head)}" + (Document.GetElement(OwnerViewId) is View v ? " view=" + v.Name : "");

        public static IndependentTag Create(Document document, ElementId symId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            var target = Target(document, ownerDBViewId, referenceToTag, pnt);
            var symbol = document.GetElement(symId) as FamilySymbol
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The ElementId symId does not correspond to a FamilySymbol.");
            var cat = symbol.Category?.BuiltInCategory;
            if (cat != BuiltInCategory.OST_MultiCategoryTags && cat != TagCategory(target))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference can not be tagged.");
            return Add(document, symbol, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var target = Target(document, ownerDBViewId, referenceToTag, pnt);
            // TM_ADDBY_MATERIAL leaves cat null, so no symbol matches and this stub always throws
            // InvalidOperationException. Revit instead tags the material with a loaded material
            // tag type.
            var cat = tagMode == TagMode.TM_ADDBY_CATEGORY ? TagCategory(target)
                : tagMode == TagMode.TM_ADDBY_MULTICATEGORY ? BuiltInCategory.OST_MultiCategoryTags : (BuiltInCategory?)null;
            var symbol = document.All.OfType<FamilySymbol>().FirstOrDefault(s => cat != null && s.Category?.BuiltInCategory == cat)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No tag type is loaded for the element's category.");
            return Add(document, symbol, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        static Element Target(Document doc, ElementId viewId, Reference r, XYZ pnt)
        {
            if (doc == null || viewId == null || r == null || pnt == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("A non-optional argument was null.");
            if (doc.GetElement(viewId) is not View view || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The ElementId ownerDBViewId does not correspond to a view that can hold tags.");
            // Revit accepts a 3D view once that view is locked. This stub keeps no lock state and
            // refuses every View3D.
            if (view is View3D)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The 3D view ownerDBViewId is not locked.");
            return doc.GetElement(r) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference can not be tagged.");
        }

        /// <summary>The tag category for an element's category (Walls → Wall Tags, Railings → Railing Tags), or null.</summary>
        internal static BuiltInCategory? TagCategory(Element e)
        {
            var c = e.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
            if (c == BuiltInCategory.OST_StairsRailing || c == BuiltInCategory.OST_Railings) return BuiltInCategory.OST_StairsRailingTags;
            return Enum.TryParse<BuiltInCategory>(c.ToString().TrimEnd('s') + "Tags", out var t) ? t : null;
        }

        static IndependentTag Add(Document doc, FamilySymbol symbol, ElementId viewId, Reference r, bool leader, TagOrientation o, XYZ pnt) =>
            doc.AddElement(new IndependentTag
            {
                typeId = symbol.Id, Category = symbol.Category, OwnerViewId = viewId, tagged = r, leader = leader, orientation = o, head = pnt,
            });

        internal override bool DependsOn(ElementId id) => tagged.ElementId == id;
    }

    /// <summary>A view placed on a sheet: its box is the view's crop box at the view's scale, centred on the box centre.</summary>
    public partial class Viewport : Element
    {
        internal ElementId sheetId, viewId;
        internal XYZ center;

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Viewports;
        public ElementId SheetId => sheetId;
        public ElementId ViewId => viewId;
        public XYZ GetBoxCenter() => center;
        public void SetBoxCenter(XYZ newCenterPoint)
        {
            Document.Touch(this, "center=" + AnnotationUtil.Pt(newCenterPoint));
            center = newCenterPoint;
        }

        public Outline GetBoxOutline()
        {
            var v = Document.GetElement(viewId) as View;
            var crop = v?.CropBox;
            XYZ half = crop == null ? XYZ.Zero : new XYZ(crop.Max.X - crop.Min.X, crop.Max.Y - crop.Min.Y, 0) / (2.0 * v.Scale);
            return new Outline(center - half, center + half);
        }

        internal override bool DependsOn(ElementId id) => id == viewId;
        internal override string Describe() =>
            $"view={Document.GetElement(viewId)?.Name} sheet={(Document.GetElement(sheetId) as ViewSheet)?.SheetNumber} center={AnnotationUtil.Pt(center)}";

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View v && v is not ViewSheet && !v.IsTemplate
            && (v.ViewType == ViewType.Legend || !document.All.OfType<Viewport>().Any(p => p.viewId == viewId));

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (point == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("point");
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return document.AddElement(new Viewport { sheetId = viewSheetId, viewId = viewId, center = point, OwnerViewId = viewSheetId });
        }
    }

    public partial class ReferenceWithContext
    {
        readonly Reference reference;
        internal ReferenceWithContext(Reference r, double proximity) { reference = r; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => reference;
        /// <summary>
        /// This stub always returns the identity transform. Revit returns the transform of the
        /// instance that holds the reference, such as a link instance.
        /// </summary>
        public Transform GetInstanceTransform() => Transform.Identity;
    }

    /// <summary>Casts rays against the box faces of the target elements that a 3D view shows.</summary>
    public partial class ReferenceIntersector
    {
        readonly ElementFilter filter;
        readonly View3D view;

        public ReferenceIntersector(ElementId targetElementId, FindReferenceTarget targetType, View3D view3d)
            : this(new ElementIdSetFilter(new List<ElementId> { targetElementId }), targetType, view3d) { }
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            this.filter = filter;
            view = view3d ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("view3d");
            TargetType = targetType;
        }

        public FindReferenceTarget TargetType { get; set; }
        /// <summary>
        /// This stub stores the flag but Find never reads it, so linked models are never searched,
        /// whatever its value.
        /// </summary>
        public bool FindReferencesInRevitLinks { get; set; }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => Find(origin, direction).FirstOrDefault();

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            XYZ dir = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            var doc = view.Document;
            foreach (var e in new FilteredElementCollector(doc, view.Id).Where(filter.PassesFilter))
                foreach (var face in Faces(e.get_Geometry(new Options { ComputeReferences = true })))
                    if (face.RayHit(origin, dir) is double t)
                    {
                        // Any target type other than Element gives a reference to the hit planar
                        // face, and this includes Edge, Curve and Mesh. Revit returns edges,
                        // curves or meshes for those target types.
                        var r = TargetType == FindReferenceTarget.Element || face.Reference == null
                            ? new Reference(e) : new Reference(face.Reference.Element, face.Reference.FaceIndex);
                        r.GlobalPoint = origin + dir * t;
                        hits.Add(new ReferenceWithContext(r, t));
                    }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        static IEnumerable<PlanarFace> Faces(IEnumerable<GeometryObject> geometry) => geometry == null ? Enumerable.Empty<PlanarFace>()
            : geometry.SelectMany(g => g is Solid s ? s.Faces.Cast<Face>().OfType<PlanarFace>()
                : g is GeometryInstance gi ? Faces(gi.GetInstanceGeometry())
                : g is GeometryElement ge ? Faces(ge) : Enumerable.Empty<PlanarFace>());
    }
}
