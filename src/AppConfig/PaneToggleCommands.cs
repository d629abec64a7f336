using System;
using AnnoPro;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AppConfig
{
    /// <summary>
    /// Shows the dockable pane registered under PaneId when it is hidden, hides it when it is shown.
    /// </summary>
    public abstract class PaneToggleCommandBase : IExternalCommand
    {
        protected abstract DockablePaneId PaneId { get; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DockablePane pane = commandData.Application.GetDockablePane(PaneId);
                if (pane.IsShown()) pane.Hide(); else pane.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class TogglePaneCommand : PaneToggleCommandBase
    {
        protected override DockablePaneId PaneId => App.PaneId;
    }

    [Transaction(TransactionMode.Manual)]
    public class ToggleGroupLibraryCommand : PaneToggleCommandBase
    {
        protected override DockablePaneId PaneId => App.GroupLibraryPaneId;
    }

    [Transaction(TransactionMode.Manual)]
    public class ToggleChatPanelCommand : PaneToggleCommandBase
    {
        protected override DockablePaneId PaneId => App.ChatPaneId;
    }
}
