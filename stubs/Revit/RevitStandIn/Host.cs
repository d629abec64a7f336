// Stand-in of the host API (Revit), used to build and run the add-in here.
// The host program's side: the open session, the user's answers (picks, dialog choices) and what was shown.
// State is per thread, so tests running in parallel don't share it.
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitStandIn
{
    public static class Host
    {
        [ThreadStatic] static UIApplication _current;
        [ThreadStatic] static ControlledApplication _controlled;
        [ThreadStatic] static Dictionary<Guid, DockablePane> _panes;
        [ThreadStatic] internal static EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>The last opened UIApplication (ExternalEvent.Raise runs handlers with it).</summary>
        public static UIApplication Current => _current;
        internal static ControlledApplication Controlled => _controlled ??= new ControlledApplication();
        internal static Dictionary<Guid, DockablePane> Panes => _panes ??= new Dictionary<Guid, DockablePane>();

        internal static void RaiseViewActivated(UIApplication app, ViewActivatedEventArgs e) => ViewActivated?.Invoke(app, e);

        /// <summary>Makes doc the active document of a new UIApplication.</summary>
        public static UIApplication Open(Document doc) => _current = new UIApplication(new UIDocument(doc));

        /// <summary>Starts a new session (no panes registered, no handlers) and returns what an
        /// IExternalApplication's OnStartup receives.</summary>
        public static UIControlledApplication Startup()
        {
            _panes = null; _controlled = null; ViewActivated = null;
            return new UIControlledApplication();
        }

        public static ExternalCommandData CommandData(UIApplication app) => new ExternalCommandData(app);

        /// <summary>What pressing a ribbon button does: creates the command class by its full name from the
        /// add-in assembly and runs Execute on app's active document; unless it succeeds, its changes are undone.</summary>
        public static Result Run(Assembly addin, string className, UIApplication app, ref string message, ElementSet elements)
        {
            var command = (IExternalCommand)Activator.CreateInstance(addin.GetType(className, true));
            using var group = new TransactionGroup(app.ActiveUIDocument.Document, className);
            group.Start();
            var result = command.Execute(new ExternalCommandData(app), ref message, elements);
            if (result == Result.Succeeded) group.Assimilate(); else group.RollBack();
            return result;
        }
    }

    /// <summary>Answers for the next picks, in order: PickObject takes the first id of an entry that
    /// its filter allows, PickObjects a whole entry, PickPoint a point. Empty queue = Esc.</summary>
    public static class Picks
    {
        [ThreadStatic] static Queue<IList<long>> _elements;
        [ThreadStatic] static Queue<XYZ> _points;
        public static Queue<IList<long>> Elements => _elements ??= new Queue<IList<long>>();
        public static Queue<XYZ> Points => _points ??= new Queue<XYZ>();
    }

    public static class Dialogs
    {
        [ThreadStatic] static List<string> _shown;
        [ThreadStatic] static Queue<TaskDialogResult> _answers;
        /// <summary>"TITLE: TEXT" of every TaskDialog shown.</summary>
        public static List<string> Shown => _shown ??= new List<string>();
        /// <summary>The user's choices for the next dialogs that offer more than one button.</summary>
        public static Queue<TaskDialogResult> Answers => _answers ??= new Queue<TaskDialogResult>();
    }

    public static class Events
    {
        [ThreadStatic] static List<string> _raised;
        /// <summary>GetName() of every external event handler run by ExternalEvent.Raise.</summary>
        public static List<string> Raised => _raised ??= new List<string>();
    }
}
