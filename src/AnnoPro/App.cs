/*
 * Builds the add-in's Revit ribbon tab at startup and keeps its ribbon controls and three dockable
 * panes in step with the active document. OnStartup groups the button configurations from
 * UIService by target panel and lays out large buttons singly and small ones in stacks of up to
 * three. It then adds the scope box and V/G filter toggles, a scope box combo, a floor panel with
 * a type combo and an offset box, and registers the panes. Controls and panes sit in static fields
 * so commands and event handlers reach the same objects. ViewActivated reloads pane data and
 * appends new floor types and scope boxes, DocumentChanged resyncs the settings pane, and
 * OnShutdown unhooks both.
 */
using Autodesk.Revit.UI;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;

namespace AnnoPro
{
    [Transaction(TransactionMode.Manual)]
    public class App : IExternalApplication
    {
        private static AppConfig.SettingsPanel _panel;
        private static AppConfig.GroupLibraryPanel _groupPanel;
        private static AppConfig.ChatPanel _chatPanel;

        /// <summary>
        /// Each pane is identified by a fixed GUID; the same id object is used when registering the
        /// pane below, and being public it lets other code refer to the pane by that id.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new System.Guid("{B72E87AC-6862-45DB-87DE-EE7093DBEFF7}"));
        public static readonly DockablePaneId GroupLibraryPaneId =
            new DockablePaneId(new System.Guid("{A3F2B891-7C44-4E2A-B19D-5F0823DCAB12}"));
        public static readonly DockablePaneId ChatPaneId =
            new DockablePaneId(new System.Guid("{D4E8F1A2-3B56-47C9-A0D1-9E2F8C7B6A53}"));

        /// <summary>
        /// The pane fields stay null until OnStartup creates them, so these helpers use the
        /// null-conditional call and do nothing before then.
        /// </summary>
        public static void NavigateSettingsTo(int tabIndex) =>
            _panel?.NavigateToTab(tabIndex);

        public static void RefreshGroupLibraryPanel(string docPath = null) =>
            _groupPanel?.Refresh(docPath);

        /// <summary>
        /// Ribbon handles are kept after creation so their text and images can be changed later;
        /// OnScopeBoxChanged rewrites the scope box toggle this way.
        /// </summary>
        public static PushButton ScopeBoxToggleButton;
        public static PushButton VGFilterToggleButton;

        public static System.Windows.Media.Imaging.BitmapImage ScopeBoxIconOff;
        public static System.Windows.Media.Imaging.BitmapImage ScopeBoxIconOn;

        /// <summary>
        /// Filled in OnStartup; LoadFloorTypes adds combo members whose Name is the floor type
        /// UniqueId and whose display text is the type name.
        /// </summary>
        public static ComboBox FloorTypeComboBox;
        public static TextBox  FloorHeightTextBox;
        public static ComboBox ScopeBoxComboBox;

        /// <summary>
        /// Records the UniqueIds already added to each combo, because combo members persist across
        /// view activations; HashSet.Add returning false marks a duplicate to skip. The sets are
        /// never cleared.
        /// </summary>
        private static readonly HashSet<string> _loadedFloorTypeIds = new HashSet<string>();
        private static readonly HashSet<string> _loadedScopeBoxIds = new HashSet<string>();

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // The Settings panel further down passes the same literal "AnnoPro", so the two
                // strings must match for it to land on this tab.
                const string tabName = "AnnoPro";
                application.CreateRibbonTab(tabName);

                RibbonPanel floorPanel   = application.CreateRibbonPanel(tabName, "Floor Plan Tools");
                RibbonPanel sectionPanel = application.CreateRibbonPanel(tabName, "Sections & Elevations Tools");
                RibbonPanel helperPanel  = application.CreateRibbonPanel(tabName, "Helpers");

                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                UIService uiService = new UIService();

                // Each configuration carries its target RibbonPanel, and grouping by that panel
                // reference splits them per panel. Indexing the dictionary later throws if a panel
                // received no configuration, and the catch then reports a ribbon failure.
                var allButtons = uiService.GetButtonConfigurations(floorPanel, sectionPanel, helperPanel);

                var panelButtons = new Dictionary<RibbonPanel, List<UIService.ButtonConfig>>();
                foreach (var btn in allButtons)
                {
                    if (!panelButtons.ContainsKey(btn.Panel))
                        panelButtons[btn.Panel] = new List<UIService.ButtonConfig>();
                    panelButtons[btn.Panel].Add(btn);
                }

                // Large icons are decoded at 64 px; LoadIcon returns null when the file is
                // missing, leaving the button without that image.
                ScopeBoxIconOff = LoadIcon(assemblyPath, "compass_199620732.png", 64);
                ScopeBoxIconOn  = LoadIcon(assemblyPath, "plan_334877416.png",    64);

                // Buttons appear in the order added, so floor tools come before section tools and
                // the helper toggles.
                AddPanelButtons(floorPanel,   panelButtons[floorPanel],   uiService, assemblyPath);
                AddPanelButtons(sectionPanel, panelButtons[sectionPanel], uiService, assemblyPath);

                // --- Scope Box toggle with on/off icon + combobox slideout on right ---
                PushButtonData scopeBoxData = new PushButtonData(
                    "ToggleScopeBoxMode",
                    "Scope Box\n OFF",
                    assemblyPath,
                    typeof(ToggleScopeBoxModeCmd).FullName);
                scopeBoxData.ToolTip = "Toggle scope box mode. When ON, Dim Bound and Dim Outer Walls collect elements from a picked scope box automatically.";

                ScopeBoxToggleButton = helperPanel.AddItem(scopeBoxData) as PushButton;

                // The initial label and images follow the saved setting so the ribbon matches the
                // persisted mode at startup.
                bool isScopeBoxOn = AppConfig.AppConfig.UseScopeBoxMode;
                ScopeBoxToggleButton.ItemText            = isScopeBoxOn ? "Scope Box\n ON" : "Scope Box\n OFF";
                ScopeBoxToggleButton.LargeImage          = isScopeBoxOn ? ScopeBoxIconOn : ScopeBoxIconOff;
                ScopeBoxToggleButton.Image               = LoadIcon(assemblyPath,
                                                               isScopeBoxOn ? "plan_334877416.png" : "compass_199620732.png", 32);

                // V/G Filter toggle button
                PushButtonData vgFilterData = new PushButtonData(
                    "FilterVGByName",
                    "V/G Filter\n ON",
                    assemblyPath,
                    typeof(FilterVGByNameCmd).FullName);
                vgFilterData.ToolTip = "Toggle visibility of model categories whose name contains the configured filter string (set in Settings → V/G Filter tab).";
                VGFilterToggleButton = helperPanel.AddItem(vgFilterData) as PushButton;
                VGFilterToggleButton.LargeImage = ScopeBoxIconOff;
                VGFilterToggleButton.Image = LoadIcon(assemblyPath, "compass_199620732.png", 32);
                // When the saved filter is active the label switches to OFF; otherwise it keeps
                // the ON text from the button data.
                if (AppConfig.AppConfig.VGFilterIsActive)
                    VGFilterToggleButton.ItemText = "V/G Filter\n OFF";

                // With startIndex 0 every small helper configuration is stacked after the two
                // toggles; large helper configurations are skipped by AddSmallButtons.
                AddSmallButtons(helperPanel, panelButtons[helperPanel], 0, uiService, assemblyPath);

                // Items added after AddSlideOut go into the panel's slide-out area, so the scope
                // box combo appears there rather than on the panel face.
                helperPanel.AddSlideOut();
                var scopeBoxComboData = new ComboBoxData("ScopeBoxSelector");
                ScopeBoxComboBox = helperPanel.AddItem(scopeBoxComboData) as ComboBox;
                ScopeBoxComboBox.ToolTip = "Select scope box for scope box mode commands";
                // The combo starts empty; LoadScopeBoxes fills it on view activation, and
                // selection changes then reach OnScopeBoxChanged.
                ScopeBoxComboBox.CurrentChanged += OnScopeBoxChanged;

                RibbonPanel floorElementPanel = application.CreateRibbonPanel(tabName, "Floor");

                PushButtonData floorFromRoomData = new PushButtonData(
                    "FloorFromRoomCmd",
                    "Floor\nFrom Room",
                    assemblyPath,
                    typeof(FloorFromRoomCmd).FullName);
                floorFromRoomData.ToolTip =
                    "Creates a floor from picked room perimeters. Select floor type and offset in this panel, then pick rooms.";

                floorElementPanel.AddItem(floorFromRoomData);
                // The floor type combo and offset box sit in this panel's slide-out, below the
                // Floor From Room button.
                floorElementPanel.AddSlideOut();
                var floorTypeComboData = new ComboBoxData("FloorTypeSelector");
                FloorTypeComboBox = floorElementPanel.AddItem(floorTypeComboData) as ComboBox;

                var heightBoxData = new TextBoxData("FloorHeightOffset");
                FloorHeightTextBox = floorElementPanel.AddItem(heightBoxData) as TextBox;

                FloorTypeComboBox.ToolTip      = "Floor type";
                FloorHeightTextBox.PromptText  = "Offset (cm)";
                // Starts at an offset of 0 cm until the user types another value.
                FloorHeightTextBox.Value       = "0";
                FloorHeightTextBox.ToolTip     = "Height offset from level (cm)";

                // Each pane instance is stored in a static field so the view and document handlers
                // and the static helpers act on the same object Revit hosts.
                _panel = new AppConfig.SettingsPanel();
                application.RegisterDockablePane(PaneId, "AnnoPro Settings", _panel);

                _groupPanel = new AppConfig.GroupLibraryPanel();
                application.RegisterDockablePane(GroupLibraryPaneId, "Group Library", _groupPanel);

                _chatPanel = new AppConfig.ChatPanel();
                application.RegisterDockablePane(ChatPaneId, "AI Chat", _chatPanel);

                // Handlers are hooked only after the panes exist, because both dereference the
                // pane fields without a null check.
                application.ViewActivated += OnViewActivated;
                application.ControlledApplication.DocumentChanged += OnDocumentChanged;

                RibbonPanel newPanel = application.CreateRibbonPanel("AnnoPro", "Settings");
                PushButtonData toggleButtonData = new PushButtonData(
                    "ToggleSettings",
                    "Settings\nPanel",
                    typeof(App).Assembly.Location,
                    typeof(AppConfig.TogglePaneCommand).FullName);
                newPanel.AddItem(toggleButtonData);

                PushButtonData toggleLibraryData = new PushButtonData(
                    "ToggleGroupLibrary",
                    "Group\nLibrary",
                    typeof(App).Assembly.Location,
                    typeof(AppConfig.ToggleGroupLibraryCommand).FullName);
                toggleLibraryData.ToolTip = "Show / hide the Group Library panel.";
                newPanel.AddItem(toggleLibraryData);

                PushButtonData toggleChatData = new PushButtonData(
                    "ToggleChatPanel",
                    "AI\nChat",
                    typeof(App).Assembly.Location,
                    typeof(AppConfig.ToggleChatPanelCommand).FullName);
                toggleChatData.ToolTip = "Show / hide the AI Chat panel. Chat with Claude about your Revit model.";
                newPanel.AddItem(toggleChatData);

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Any exception while building the ribbon is shown to the user and reported to
                // Revit as a failed startup.
                TaskDialog.Show("Error", "Failed to create ribbon: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Keeps the configured order: small buttons queue until three are pending or a large
        /// button arrives, which first flushes the queue. Example: small, small, large, small gives
        /// a stacked pair, the large button, then one single small button from the final flush.
        /// </summary>
        private static void AddPanelButtons(
            RibbonPanel panel,
            List<UIService.ButtonConfig> buttons,
            UIService uiService,
            string assemblyPath)
        {
            var queue = new List<UIService.ButtonConfig>();

            foreach (var btn in buttons)
            {
                if (btn.Size == ButtonSize.Large)
                {
                    FlushSmallQueue(panel, queue, uiService, assemblyPath);
                    panel.AddItem(uiService.CreateButtonData(assemblyPath, btn));
                }
                else
                {
                    queue.Add(btn);
                    if (queue.Count == 3)
                        FlushSmallQueue(panel, queue, uiService, assemblyPath);
                }
            }

            FlushSmallQueue(panel, queue, uiService, assemblyPath);
        }

        /// <summary>
        /// Unlike AddPanelButtons, large configurations neither flush the queue nor get added, so
        /// only small buttons from startIndex onward are placed, in groups of three with a final
        /// group of one or two.
        /// </summary>
        private static void AddSmallButtons(
            RibbonPanel panel,
            List<UIService.ButtonConfig> buttons,
            int startIndex,
            UIService uiService,
            string assemblyPath)
        {
            var queue = new List<UIService.ButtonConfig>();

            for (int i = startIndex; i < buttons.Count; i++)
            {
                if (buttons[i].Size == ButtonSize.Small)
                {
                    queue.Add(buttons[i]);
                    if (queue.Count == 3)
                        FlushSmallQueue(panel, queue, uiService, assemblyPath);
                }
            }

            FlushSmallQueue(panel, queue, uiService, assemblyPath);
        }

        /// <summary>
        /// Three queued items become a stacked triple, two a stacked pair, and one a plain item,
        /// since AddStackedItems takes only two or three. Clearing lets the caller keep using the
        /// same list.
        /// </summary>
        private static void FlushSmallQueue(
            RibbonPanel panel,
            List<UIService.ButtonConfig> queue,
            UIService uiService,
            string assemblyPath)
        {
            if (queue.Count == 0) return;

            if (queue.Count == 3)
                panel.AddStackedItems(
                    uiService.CreateButtonData(assemblyPath, queue[0]),
                    uiService.CreateButtonData(assemblyPath, queue[1]),
                    uiService.CreateButtonData(assemblyPath, queue[2]));
            else if (queue.Count == 2)
                panel.AddStackedItems(
                    uiService.CreateButtonData(assemblyPath, queue[0]),
                    uiService.CreateButtonData(assemblyPath, queue[1]));
            else
                panel.AddItem(uiService.CreateButtonData(assemblyPath, queue[0]));

            queue.Clear();
        }

        /// <summary>
        /// Looks for the file in a Resources folder beside the assembly. Setting only
        /// DecodePixelHeight decodes the image at that height with its width scaled in proportion.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapImage LoadIcon(
            string assemblyPath, string fileName, int size)
        {
            string iconPath = Path.Combine(Path.GetDirectoryName(assemblyPath), "Resources", fileName);
            if (!File.Exists(iconPath)) return null;

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource         = new System.Uri(iconPath, System.UriKind.Absolute);
            bitmap.DecodePixelHeight = size;
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>
        /// Runs on every change to any open document and only asks the settings pane to resync its
        /// active dimension type.
        /// </summary>
        private void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            _panel.SyncActiveDimType();
        }

        /// <summary>
        /// The sender is the UIApplication. Every view activation reloads the settings pane's lists
        /// and the two ribbon combos, and refreshes the group library for the active view's
        /// document path, which is null when no view or document is available.
        /// </summary>
        private void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            UIApplication uiApp = sender as UIApplication;
            _panel.SetUIApplication(uiApp);
            _panel.LoadDimensionTypes();
            _panel.LoadWindowTagTypes();
            _panel.LoadBatchData();
            _panel.LoadSpotElevationTypes();
            _panel.LoadRailingTypes();
            _panel.LoadRoomFamilyTypes();
            LoadFloorTypes(uiApp.ActiveUIDocument?.Document);
            LoadScopeBoxes(uiApp.ActiveUIDocument?.Document);
            _groupPanel.SetUIApplication(uiApp);
            string docPath = e.CurrentActiveView?.Document?.PathName;
            _groupPanel.Refresh(docPath);
            _chatPanel.SetUIApplication(uiApp);
        }

        /// <summary>
        /// Picking a scope box stores its UniqueId and, if scope box mode is off, switches it on
        /// and updates the toggle's text and large image, then saves the settings.
        /// </summary>
        private static void OnScopeBoxChanged(object sender, Autodesk.Revit.UI.Events.ComboBoxCurrentChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo?.Current == null) return;
            // The member Name holds the element UniqueId, set in LoadScopeBoxes, not the display
            // text. A listed box that is not in the active document changes nothing.
            if (e.Application?.ActiveUIDocument?.Document?.GetElement(combo.Current.Name) == null) return;
            AppConfig.AppConfig.SelectedScopeBoxUniqueId = combo.Current.Name;
            if (!AppConfig.AppConfig.UseScopeBoxMode)
            {
                AppConfig.AppConfig.UseScopeBoxMode = true;
                ScopeBoxToggleButton.ItemText    = "Scope Box\n ON";
                ScopeBoxToggleButton.LargeImage  = ScopeBoxIconOn;
            }
            AppConfig.AppConfig.Save();
        }

        /// <summary>
        /// Only scope boxes not already in the combo are appended. Boxes from earlier documents, or
        /// deleted boxes, stay listed, so the UniqueId read on selection may not exist in the
        /// active document; OnScopeBoxChanged then ignores the pick.
        /// </summary>
        private static void LoadScopeBoxes(Autodesk.Revit.DB.Document doc)
        {
            // Does nothing before OnStartup has created the combo or when no document is active.
            if (ScopeBoxComboBox == null || doc == null) return;

            // OST_VolumeOfInterest is the built-in category of scope boxes. Sorting by name
            // applies only within one load; boxes found on later activations are appended after
            // earlier ones, so the full list need not be in name order.
            var scopeBoxes = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_VolumeOfInterest)
                .WhereElementIsNotElementType()
                .OrderBy(e => e.Name);

            foreach (var sb in scopeBoxes)
            {
                if (!_loadedScopeBoxIds.Add(sb.UniqueId)) continue;
                var member = new ComboBoxMemberData(sb.UniqueId, sb.Name);
                ScopeBoxComboBox.AddItem(member);
            }
        }

        /// <summary>
        /// Same append-only pattern as LoadScopeBoxes: types already listed from any document are
        /// skipped, and new ones are added sorted within this load only.
        /// </summary>
        private static void LoadFloorTypes(Autodesk.Revit.DB.Document doc)
        {
            if (FloorTypeComboBox == null || doc == null) return;

            var floorTypes = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.FloorType))
                .Cast<Autodesk.Revit.DB.FloorType>()
                .OrderBy(ft => ft.Name);

            foreach (var ft in floorTypes)
            {
                if (!_loadedFloorTypeIds.Add(ft.UniqueId)) continue;
                var member = new ComboBoxMemberData(ft.UniqueId, ft.Name);
                FloorTypeComboBox.AddItem(member);
            }
        }

        /// <summary>
        /// Unhooks the two handlers subscribed in OnStartup.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            application.ViewActivated -= OnViewActivated;
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            return Result.Succeeded;
        }
    }
}
