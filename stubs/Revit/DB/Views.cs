// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, EngineeringPlan = 115, AreaPlan = 116,
        Section = 117, Detail = 118, Walkthrough = 124, Rendering = 125, Internal = 214,
    }

    public partial class View : Element
    {
        internal ViewType viewType;
        internal int scale = 100;
        internal ElementId genLevelId = ElementId.InvalidElementId;
        internal ElementId designOption = ElementId.InvalidElementId;
        internal XYZ right = XYZ.BasisX, up = XYZ.BasisY, dir = XYZ.BasisZ, origin = XYZ.Zero;
        internal BoundingBoxXYZ crop;
        internal bool cropActive = true, isTemplate;
        internal SketchPlane sketchPlane;
        internal HashSet<ElementId> hiddenIds = new();
        internal HashSet<long> hiddenCats = new();
        internal Dictionary<long, OverrideGraphicSettings> overrides = new();

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Views;

        public ViewType ViewType => viewType;
        public bool IsTemplate => isTemplate;
        public Level GenLevel => Document?.GetElement(genLevelId) as Level;
        public XYZ ViewDirection => dir;
        public XYZ UpDirection => up;
        public XYZ RightDirection => right;
        public XYZ Origin => origin;

        public int Scale
        {
            get => scale;
            set { Document?.Touch(this, "scale=" + value); scale = value; }
        }

        public BoundingBoxXYZ CropBox
        {
            get => crop == null ? null : new BoundingBoxXYZ { Transform = crop.Transform, Min = crop.Min, Max = crop.Max, Enabled = cropActive };
            set
            {
                Document?.Touch(this, $"cropBox={value.Min}..{value.Max}");
                crop = new BoundingBoxXYZ { Transform = value.Transform, Min = value.Min, Max = value.Max };
            }
        }

        public bool CropBoxActive
        {
            get => cropActive;
            set { Document?.Touch(this, "cropBoxActive=" + value); cropActive = value; }
        }

        public SketchPlane SketchPlane
        {
            get => sketchPlane;
            set { Document?.Touch(this, "sketchPlane=" + value?.Id); sketchPlane = value; }
        }

        public BoundingBoxUV Outline => crop == null ? new BoundingBoxUV(0, 0, 0, 0)
            : new BoundingBoxUV(crop.Min.X / scale, crop.Min.Y / scale, crop.Max.X / scale, crop.Max.Y / scale);

        public void HideElements(ICollection<ElementId> elementIdSet)
        {
            foreach (var id in elementIdSet)
            {
                var e = Document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} is not in the document.");
                Document.Touch(e, "hidden in " + Name);
                hiddenIds.Add(id);
            }
        }

        public void UnhideElements(ICollection<ElementId> elementIdSet)
        {
            foreach (var id in elementIdSet)
                if (hiddenIds.Contains(id))
                {
                    Document.Touch(Document.GetElement(id) ?? this, "unhidden in " + Name);
                    hiddenIds.Remove(id);
                }
        }

        public bool CanCategoryBeHidden(ElementId elementId) => Category.GetCategory(Document, elementId) != null && !isTemplate;
        public bool GetCategoryHidden(ElementId categoryId) => categoryId != null && hiddenCats.Contains(categoryId.Value);
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            var c = Category.GetCategory(Document, categoryId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Not a category id.");
            Document.Touch(this, $"category {c.Name} hidden={hide.ToString().ToLower()}");
            if (hide) hiddenCats.Add(categoryId.Value); else hiddenCats.Remove(categoryId.Value);
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            var e = Document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {elementId} is not in the document.");
            Document.Touch(e, $"{overrideGraphicSettings} (in {Name})");
            overrides[elementId.Value] = overrideGraphicSettings;
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId.Value, out var o) ? o : new OverrideGraphicSettings();

        internal override void AddParameters(List<Parameter> list)
        {
            base.AddParameters(list);
            list.Add(new Parameter(this, "Visible In Option", BuiltInParameter.VIEW_DESIGN_OPTION, StorageType.ElementId, () => designOption, null));
        }

        internal override string Describe() => $"{viewType} scale={scale}";

        /// <summary>What the view shows: its own annotation, plus the model elements its kind shows, less what is hidden.</summary>
        internal bool Shows(Element e)
        {
            if (e is ElementType || e is View || e is SketchPlane || e is ProjectInfo || e == this) return false;
            if (hiddenIds.Contains(e.Id)) return false;
            for (var c = e.Category; c != null; c = c.Parent)
                if (hiddenCats.Contains(c.Id.Value)) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            return ShowsModel(e);
        }

        internal virtual bool ShowsModel(Element e) => false;

        /// <summary>Corner points of the element's box in world coordinates.</summary>
        internal static IEnumerable<XYZ> Corners(Element e)
        {
            if (e.Box is not var (f, a, b)) yield break;
            for (int i = 0; i < 8; i++)
                yield return f.OfPoint(new XYZ((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z));
        }
    }

    public partial class ViewPlan : View
    {
        /// <summary>The plan's cut height above its level.</summary>
        internal const double CutHeight = 4;

        /// <summary>
        /// Plan visibility here uses a fixed cut plane four feet above the level, and elements on
        /// the view's own level always show; Revit plans use a view range that users can change.
        /// </summary>
        internal override bool ShowsModel(Element e)
        {
            if (e is Level) return false;
            if (e.LevelId == genLevelId) return true;
            var zs = Corners(e).Select(p => p.Z).ToList();
            if (zs.Count == 0 || GenLevel == null) return false;
            double cut = GenLevel.Elevation + CutHeight;
            return zs.Min() <= cut + 1e-9 && zs.Max() >= cut - 1e-9;
        }
    }

    public partial class ViewSection : View
    {
        internal override bool ShowsModel(Element e)
        {
            if (e is Level) return true;
            if (crop == null) return false;
            var pts = Corners(e).Select(p => crop.Transform.Inverse.OfPoint(p)).ToList();
            if (pts.Count == 0) return false;
            const double eps = 1e-9;
            return pts.Min(p => p.X) <= crop.Max.X + eps && pts.Max(p => p.X) >= crop.Min.X - eps
                && pts.Min(p => p.Y) <= crop.Max.Y + eps && pts.Max(p => p.Y) >= crop.Min.Y - eps
                && pts.Min(p => p.Z) <= crop.Max.Z + eps && pts.Max(p => p.Z) >= crop.Min.Z - eps;
        }
    }

    public partial class View3D : View
    {
        internal bool sectionBoxActive;
        public bool IsSectionBoxActive
        {
            get => sectionBoxActive;
            set { Document?.Touch(this, "sectionBoxActive=" + value); sectionBoxActive = value; }
        }

        /// <summary>
        /// The section box is not applied in this stub, so every model element except levels shows
        /// whatever IsSectionBoxActive says; in Revit, an active section box clips a 3D view.
        /// </summary>
        internal override bool ShowsModel(Element e) => e.Category?.CategoryType == CategoryType.Model && e is not Level;
    }

    public partial class ViewSheet : View
    {
        internal string sheetNumber = "";
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Sheets;
        public string SheetNumber
        {
            get => sheetNumber;
            set { Document?.Touch(this, "sheetNumber=" + value); sheetNumber = value; }
        }
        internal override string Describe() => $"sheet {sheetNumber}";
    }

    public partial class SketchPlane : Element
    {
        internal Plane plane;
        public Plane GetPlane() => plane;

        public static SketchPlane Create(Document document, Plane plane) =>
            document.AddElement(new SketchPlane { plane = plane, name = "Sketch Plane" });

        public static SketchPlane Create(Document document, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            return document.AddElement(new SketchPlane { plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation)), name = level.Name });
        }

        internal override string Describe() => $"origin={plane.Origin} normal={plane.Normal}";
    }
}
