// Stand-in of the host API (Revit), used to build and run the add-in here.
// Images are kept as given, in object fields: WPF types appear only in signatures, so that only code
// that reads or sets an image loads WPF (which does not run here).
using System.Windows.Media;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class RibbonPanel
    {
        readonly List<RibbonItem> _items = new();
        bool _slideOut;
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + itemData.Name + " is already in panel " + Name + ".");
            RibbonItem item = itemData switch
            {
                PushButtonData d => new PushButton { AssemblyName = d.AssemblyName, ClassName = d.ClassName, image = d.image, largeImage = d.largeImage },
                ComboBoxData d => new ComboBox { image = d.image },
                TextBoxData d => new TextBox { image = d.image },
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("This kind of item cannot be added here.")
            };
            item.Name = itemData.Name;
            item.ItemText = itemData.Text;
            item.ToolTip = itemData.ToolTip;
            item.LongDescription = itemData.LongDescription;
            item.InSlideOut = _slideOut;
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// Each item is added on its own through AddItem, so the names must still be unique in the
        /// panel; Revit instead shows stacked items in one column.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) =>
            new List<RibbonItem> { AddItem(item1), AddItem(item2) };

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) =>
            new List<RibbonItem> { AddItem(item1), AddItem(item2), AddItem(item3) };

        public void AddSlideOut()
        {
            if (_slideOut) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The panel already has a slide-out.");
            _slideOut = true;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        internal object image;
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
        internal object largeImage;
        public ImageSource LargeImage { get => (ImageSource)largeImage; set => largeImage = value; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public partial class ComboBoxData : RibbonItemData
    {
        public ComboBoxData(string name) : base(name) { }
        internal object image;
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
    }

    public partial class TextBoxData : RibbonItemData
    {
        public TextBoxData(string name) : base(name) { }
        internal object image;
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
    }

    public partial class ComboBoxMemberData : RibbonItemData
    {
        public ComboBoxMemberData(string name, string text) : base(name) { Text = text; }
    }

    public abstract partial class RibbonItem
    {
        internal bool InSlideOut;
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public abstract partial class RibbonButton : RibbonItem
    {
        internal object image;
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
        internal object largeImage;
        public ImageSource LargeImage { get => (ImageSource)largeImage; set => largeImage = value; }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton() { }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public partial class ComboBoxMember : RibbonItem
    {
        internal ComboBoxMember() { }
    }

    public partial class ComboBox : RibbonItem
    {
        readonly List<ComboBoxMember> _members = new();
        ComboBoxMember _current;
        internal ComboBox() { }
        internal object image;
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
        public event EventHandler<ComboBoxCurrentChangedEventArgs> CurrentChanged;

        /// <summary>The first member added becomes current; setting another raises CurrentChanged.</summary>
        public ComboBoxMember Current
        {
            get => _current;
            set
            {
                if (value == _current) return;
                if (!_members.Contains(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The member is not in this combo box.");
                var old = _current;
                _current = value;
                CurrentChanged?.Invoke(this, new ComboBoxCurrentChangedEventArgs(old, value));
            }
        }

        public ComboBoxMember AddItem(ComboBoxMemberData memberData)
        {
            if (_members.Any(m => m.Name == memberData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A member named " + memberData.Name + " already exists.");
            var m = new ComboBoxMember { Name = memberData.Name, ItemText = memberData.Text, ToolTip = memberData.ToolTip };
            _members.Add(m);
            _current ??= m;
            return m;
        }

        public IList<ComboBoxMember> GetItems() => _members.ToList();
    }

    public partial class TextBox : RibbonItem
    {
        internal TextBox() { }
        public object Value { get; set; }
        public string PromptText { get; set; }
        internal object image;
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
    }
}
