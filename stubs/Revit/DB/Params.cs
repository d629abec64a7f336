// Stand-in of the host API (Revit), used to build and run the add-in here.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1, OST_Walls = -2000200, OST_Doors, OST_Windows, OST_Floors, OST_StairsRailing, OST_Railings, OST_Rooms,
        OST_Areas, OST_GenericModel, OST_Columns, OST_StructuralColumns, OST_StructuralFraming, OST_StructuralFramingOther,
        OST_StructuralBeam, OST_CurtainWallMullions, OST_CurtainWallPanels, OST_DoorFrame, OST_DoorTrim, OST_WindowFrame,
        OST_WindowsTrim, OST_Casework, OST_Furniture, OST_ElectricalEquipment, OST_ElectricalFixtures, OST_MechanicalEquipment,
        OST_PlumbingFixtures, OST_SpecialityEquipment, OST_SiteProperty, OST_Lines, OST_RoomSeparationLines, OST_AreaSchemeLines,
        OST_IOSModelGroups, OST_ImportObjectStyles, OST_Levels, OST_Views, OST_Sheets, OST_Viewports, OST_Dimensions,
        OST_SpotElevations, OST_DoorTags, OST_WindowTags, OST_StairsRailingTags, OST_MultiCategoryTags, OST_GenericAnnotation,
        OST_VolumeOfInterest, OST_ProjectInformation,
    }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 4, AnalyticalModel = 5 }

    public partial class Category
    {
        /// <summary>
        /// Only the built-in categories listed in this table exist in this stub, and For gives null
        /// for any other value; Revit's documents hold far more built-in categories.
        /// </summary>
        static readonly string[] Table =
        {
            "OST_Walls|Walls|M|", "OST_Doors|Doors|M|", "OST_Windows|Windows|M|", "OST_Floors|Floors|M|", "OST_StairsRailing|Railings|M|", "OST_Railings|Railing Systems|M|",
            "OST_Rooms|Rooms|M|", "OST_Areas|Areas|M|", "OST_GenericModel|Generic Models|M|", "OST_Columns|Columns|M|",
            "OST_StructuralColumns|Structural Columns|M|", "OST_StructuralFraming|Structural Framing|M|",
            "OST_StructuralFramingOther|Other|M|OST_StructuralFraming", "OST_StructuralBeam|Beams|M|OST_StructuralFraming",
            "OST_CurtainWallMullions|Curtain Wall Mullions|M|", "OST_CurtainWallPanels|Curtain Panels|M|",
            "OST_DoorFrame|Frame/Mullion|M|OST_Doors", "OST_DoorTrim|Trim|M|OST_Doors",
            "OST_WindowFrame|Frame/Mullion|M|OST_Windows", "OST_WindowsTrim|Trim|M|OST_Windows", "OST_Casework|Casework|M|",
            "OST_Furniture|Furniture|M|", "OST_ElectricalEquipment|Electrical Equipment|M|",
            "OST_ElectricalFixtures|Electrical Fixtures|M|", "OST_MechanicalEquipment|Mechanical Equipment|M|",
            "OST_PlumbingFixtures|Plumbing Fixtures|M|", "OST_SpecialityEquipment|Specialty Equipment|M|",
            "OST_SiteProperty|Property Lines|M|",
            "OST_Lines|Lines|M|", "OST_RoomSeparationLines|<Room Separation>|M|OST_Lines",
            "OST_AreaSchemeLines|<Area Boundary>|M|OST_Lines", "OST_IOSModelGroups|Model Groups|M|", "OST_ImportObjectStyles|Imports in Families|I|", "OST_Levels|Levels|A|",
            "OST_Views|Views|A|", "OST_Sheets|Sheets|A|", "OST_Viewports|Viewports|A|", "OST_Dimensions|Dimensions|A|",
            "OST_SpotElevations|Spot Elevations|A|",
            "OST_DoorTags|Door Tags|A|", "OST_WindowTags|Window Tags|A|",
            "OST_StairsRailingTags|Railing Tags|A|", "OST_MultiCategoryTags|Multi-Category Tags|A|", "OST_GenericAnnotation|Generic Annotations|A|", "OST_VolumeOfInterest|Scope Boxes|A|", "OST_ProjectInformation|Project Information|I|",
        };

        internal Category(ElementId id, string name, CategoryType type, Category parent, BuiltInCategory bic)
        {
            Id = id; Name = name; CategoryType = type; Parent = parent; BuiltInCategory = bic;
            parent?.SubCategories.map.Add(name, this);
        }

        public ElementId Id { get; }
        public string Name { get; internal set; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => For(document, categoryId);
        public static Category GetCategory(Document document, ElementId categoryId) =>
            categoryId == null ? null : document.categories.TryGetValue(categoryId.Value, out var c) ? c
            : Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) ? For(document, (BuiltInCategory)(int)categoryId.Value) : null;

        /// <summary>The document's category for a built-in category (created on first use); null for INVALID.</summary>
        internal static Category For(Document doc, BuiltInCategory bic)
        {
            if (doc.categories.TryGetValue((long)bic, out var c)) return c;
            string row = Table.FirstOrDefault(r => Enum.Parse<BuiltInCategory>(r.Split('|')[0]) == bic);
            if (row == null) return null;
            var f = row.Split('|');
            var type = f[2] == "M" ? CategoryType.Model : f[2] == "A" ? CategoryType.Annotation : CategoryType.Internal;
            var parent = f[3] == "" ? null : For(doc, Enum.Parse<BuiltInCategory>(f[3]));
            return doc.categories[(long)bic] = new Category(new ElementId(bic), f[1], type, parent, bic);
        }

        /// <summary>A category that is not built in (subcategories, import categories); reuses one of that name.</summary>
        internal static Category Custom(Document doc, Category parent, string name, CategoryType type)
        {
            var have = parent == null ? doc.Settings.Categories.Items.FirstOrDefault(x => x.Name == name) : parent.SubCategories.get_Item(name);
            if (have != null) return have;
            var id = new ElementId(doc.nextId++);
            return doc.categories[id.Value] = new Category(id, name, type, parent, BuiltInCategory.INVALID);
        }

        internal static void EnsureAll(Document doc)
        {
            foreach (var r in Table) For(doc, Enum.Parse<BuiltInCategory>(r.Split('|')[0]));
        }
    }

    public partial class CategoryNameMap : IEnumerable
    {
        internal SortedDictionary<string, Category> map = new(StringComparer.Ordinal);
        internal virtual IEnumerable<Category> Items => map.Values;
        public virtual bool Contains(string key) => get_Item(key) != null;
        public virtual Category get_Item(string key) => Items.FirstOrDefault(c => c.Name == key);
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public partial class Categories : CategoryNameMap
    {
        readonly Document doc;
        internal Categories(Document doc) { this.doc = doc; }
        internal override IEnumerable<Category> Items
        {
            get { Category.EnsureAll(doc); return doc.categories.Values.Where(c => c.Parent == null).OrderBy(c => c.Name, StringComparer.Ordinal); }
        }
        public Category get_Item(BuiltInCategory categoryId) => Category.For(doc, categoryId);
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203, ALL_MODEL_INSTANCE_COMMENTS, ELEM_CATEGORY_PARAM, LEVEL_ELEV, LEVEL_PARAM, CURVE_ELEM_LENGTH,
        DOOR_WIDTH, DOOR_HEIGHT, WINDOW_WIDTH, WINDOW_HEIGHT, FAMILY_WIDTH_PARAM, FAMILY_HEIGHT_PARAM, INSTANCE_SILL_HEIGHT_PARAM,
        ROOM_NAME, ROOM_NUMBER, ROOM_AREA, ROOM_LEVEL_ID, WALL_USER_HEIGHT_PARAM, WALL_BASE_OFFSET, WALL_BASE_CONSTRAINT,
        WALL_ATTR_WIDTH_PARAM, FLOOR_HEIGHTABOVELEVEL_PARAM, FLOOR_ATTR_THICKNESS_PARAM,
        VIEW_DESIGN_OPTION,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public partial class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter bip) : base(name) { BuiltInParameter = bip; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>A parameter backed by get/set delegates on its element (a null setter makes it read-only).</summary>
    public partial class Parameter
    {
        readonly Element owner;
        readonly Func<object> get;
        readonly Action<object> set;
        internal readonly BuiltInParameter Bip;

        internal Parameter(Element owner, string name, BuiltInParameter bip, StorageType type, Func<object> get, Action<object> set)
        {
            this.owner = owner; this.get = get; this.set = set; Bip = bip; StorageType = type;
            Definition = new InternalDefinition(name, bip);
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public Element Element => owner;
        public ElementId Id => Bip != BuiltInParameter.INVALID ? new ElementId(Bip) : ElementId.InvalidElementId;
        public bool IsReadOnly => set == null;
        public bool HasValue => get() != null;

        public string AsString() => StorageType == StorageType.String ? (string)get() : null;
        public int AsInteger() => StorageType == StorageType.Integer && get() is int i ? i : 0;
        public double AsDouble() => StorageType == StorageType.Double && get() is double d ? d : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? get() as ElementId ?? ElementId.InvalidElementId : ElementId.InvalidElementId;
        /// <summary>
        /// Every Double parameter is formatted here as a length, in the document's length unit and
        /// rounded to a whole number; Revit instead formats each value by its parameter's spec and
        /// the project's format options.
        /// </summary>
        public string AsValueString() => StorageType switch
        {
            StorageType.ElementId => owner.Document?.GetElement(AsElementId())?.Name ?? Category.GetCategory(owner.Document, AsElementId())?.Name,
            StorageType.Double => UnitUtils.Format(owner.Document, AsDouble()),
            _ => get()?.ToString()
        };

        public bool Set(string value) => Put(StorageType.String, value);
        public bool Set(int value) => Put(StorageType.Integer, value);
        public bool Set(double value) => Put(StorageType.Double, value);
        public bool Set(ElementId value) => Put(StorageType.ElementId, value);

        bool Put(StorageType type, object value)
        {
            if (set == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) return false;
            owner.Document?.Touch(owner, $"{Definition.Name}={value}");
            set(value);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        readonly List<Parameter> items;
        internal ParameterSet(List<Parameter> items) { this.items = items; }
        public int Size => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
