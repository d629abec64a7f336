// Stand-in of the host API (Revit), used to build and run the add-in here.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public partial interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; View = app.ActiveUIDocument?.ActiveView; }
        public UIApplication Application { get; set; }
        public View View { get; set; }
    }

    public partial class UIApplication
    {
        internal UIApplication(UIDocument uidoc) { ActiveUIDocument = uidoc; uidoc.App = this; }
        public UIDocument ActiveUIDocument { get; internal set; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => RevitStandIn.Host.ViewActivated += value;
            remove => RevitStandIn.Host.ViewActivated -= value;
        }

        /// <summary>
        /// Only panes registered through RegisterDockablePane are known here, so a built-in id such
        /// as PropertiesPalette throws, whereas Revit returns its built-in panes.
        /// </summary>
        public DockablePane GetDockablePane(DockablePaneId id) =>
            RevitStandIn.Host.Panes.TryGetValue(id.Guid, out var p) ? p
                : throw new Autodesk.Revit.Exceptions.ArgumentException("No dockable pane has been registered with this id.");
    }

    public partial class UIControlledApplication
    {
        internal UIControlledApplication() { }
        readonly Dictionary<string, List<RibbonPanel>> _tabs = new();

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication => RevitStandIn.Host.Controlled;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => RevitStandIn.Host.ViewActivated += value;
            remove => RevitStandIn.Host.ViewActivated -= value;
        }

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " does not exist.");
            if (panels.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Panel " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (RevitStandIn.Host.Panes.ContainsKey(id.Guid)) throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with this id has already been registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            RevitStandIn.Host.Panes[id.Guid] = new DockablePane(id) { Shown = data.VisibleByDefault };
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        internal UIApplication App;
        public Document Document { get; }
        public Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view does not belong to this document.");
                if (Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cannot change the active view while a transaction is open.");
                var old = Document.ActiveView;
                if (old == value) return;
                Document.ActiveView = value;
                RevitStandIn.Host.RaiseViewActivated(App, new ViewActivatedEventArgs(Document, old, value));
            }
        }

        /// <summary>
        /// Does nothing here, unlike Revit, where RefreshActiveView redraws the active view and
        /// ShowElements brings the given elements into view.
        /// </summary>
        public void RefreshActiveView() { }
        public void ShowElements(ElementId id) { }
        public void ShowElements(ICollection<ElementId> ids) { }
    }

    public partial interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    public partial class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler _handler;
        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        /// <summary>
        /// Always false here because Raise runs the handler before it returns; in Revit a raised
        /// event stays pending until Revit calls the handler later, when it is idle.
        /// </summary>
        public bool IsPending => false;

        /// <summary>The stand-in has no idle loop: the handler runs at once with the last opened UIApplication.</summary>
        public ExternalEventRequest Raise()
        {
            var app = RevitStandIn.Host.Current;
            if (app == null) return ExternalEventRequest.Denied;
            RevitStandIn.Events.Raised.Add(_handler.GetName());
            _handler.Execute(app);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document doc, View previous, View current)
        {
            Document = doc; PreviousActiveView = previous; CurrentActiveView = current;
        }
        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    /// <summary>Ribbon item events carry the last opened UIApplication.</summary>
    public partial class RibbonItemEventArgs : EventArgs
    {
        public UIApplication Application { get; } = RevitStandIn.Host.Current;
    }

    public partial class ComboBoxCurrentChangedEventArgs : RibbonItemEventArgs
    {
        internal ComboBoxCurrentChangedEventArgs(ComboBoxMember oldValue, ComboBoxMember newValue) { OldValue = oldValue; NewValue = newValue; }
        public ComboBoxMember OldValue { get; }
        public ComboBoxMember NewValue { get; }
    }
}
