// Stand-in of the host API (Revit), used to build and run the add-in here.
// FrameworkElement appears only in a signature; nothing here builds a WPF object.
namespace Autodesk.Revit.UI
{
    public partial class DockablePaneId
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId a, DockablePaneId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DockablePaneId a, DockablePaneId b) => !(a == b);
    }

    public partial class DockablePane
    {
        internal bool Shown;
        internal DockablePane(DockablePaneId id) { Id = id; }
        public DockablePaneId Id { get; }
        /// <summary>
        /// Show and Hide only set the flag that IsShown reads back; in Revit they open or close the
        /// pane's window.
        /// </summary>
        public void Show() => Shown = true;
        public void Hide() => Shown = false;
        public bool IsShown() => Shown;
        public static bool PaneIsRegistered(DockablePaneId id) => RevitStandIn.Host.Panes.ContainsKey(id.Guid);
    }

    public partial interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public partial class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
        public bool VisibleByDefault { get; set; } = true;
    }

    public enum DockPosition { Top = 59419, Left = 59420, Right = 59421, Bottom = 59422, Floating = 59423, Tabbed = 59424 }

    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public DockablePaneId TabBehind { get; set; }
    }

    public partial class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId PropertiesPalette { get; } = new DockablePaneId(new Guid("{B10F3F81-7E2E-4C5A-9F0D-0AB7E5E2E2A1}"));
        }
    }
}
