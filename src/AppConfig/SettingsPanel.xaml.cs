/*
 * Loads the add-in's saved settings into the pane's controls, and writes them back to AppConfig on
 * Save only when every number box parses. Lengths are stored in feet and shown in cm or mm, and
 * the room area is stored in square feet and shown in square metres. The Load methods fill the
 * type lists from the active document and pre-select the saved or default types. Document changes
 * are never made here: the pane fills a handler's properties and raises its ExternalEvent, and
 * Revit later runs the handler in API context. SetUIApplication must come first, since Doc and the
 * pane lookup both go through _uiApp.
 */
using AnnoPro;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace AppConfig;

/// <summary>
/// The settings pane: shows and edits the add-in's settings (saved with Save), sets the document's
/// active dimension type and runs the batch annotation. Model work goes through ExternalEvents.
/// </summary>
public partial class SettingsPanel : UserControl, IDockablePaneProvider
{
    /// <summary>
    /// Null until SetUIApplication; while it is null every Load method returns early and
    /// NavigateToTab only switches the tab.
    /// </summary>
    private UIApplication? _uiApp;
    /// <summary>
    /// Each handler is paired with the ExternalEvent below it, and the same instance is refilled
    /// before every Raise so it carries the pane's current choices to the later run.
    /// </summary>
    private readonly SetDimTypeHandler _dimTypeHandler = new();
    private readonly ExternalEvent _dimTypeEvent;
    private readonly BatchAnnotateHandler _batchHandler = new();
    private readonly ExternalEvent _batchEvent;
    // Set while the pane fills a list itself, so selection handlers ignore it.
    private bool _loading;
    // The API key as the pane last showed or saved it; the chat's dialog may have set a newer one.
    private string _shownApiKey = "";

    public SettingsPanel()
    {
        InitializeComponent();
        _dimTypeEvent = ExternalEvent.Create(_dimTypeHandler);
        // The batch handler reports progress through this callback, and Dispatcher.Invoke routes
        // the status text through the pane's dispatcher.
        _batchHandler.StatusCallback = text => Dispatcher.Invoke(() => txtBatchStatus.Text = text);
        _batchEvent = ExternalEvent.Create(_batchHandler);
        // Runs before any document is known, so the number boxes show saved values while the type
        // lists stay empty until the Load methods run.
        ShowSettings();
    }

    public void SetUIApplication(UIApplication uiApp) => _uiApp = uiApp;

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        // On first display the pane docks on the right, tabbed behind the Properties palette.
        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right,
            TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.PropertiesPalette
        };
    }

    /// <summary>Opens the pane on the tab given by a SettingsPage constant.</summary>
    public void NavigateToTab(int tabIndex)
    {
        tabs.SelectedIndex = tabIndex;
        // Without a UIApplication the tab index still changes but the pane is not shown.
        _uiApp?.GetDockablePane(App.PaneId).Show();
    }

    /// <summary>
    /// Null when there is no UIApplication or no active document; every Load method and
    /// SyncActiveDimType checks this first.
    /// </summary>
    private Document? Doc => _uiApp?.ActiveUIDocument?.Document;

    // ── Lengths: stored in feet, shown in cm or mm ────────────────────────

    private TextBox[] LengthBoxes => new[]
    {
        txtLength, txtWallTolerance, txtMinDoorWidth, txtMinLineClearance,
        txtDim1Offset, txtDim2Offset, txtDim3Offset, txtMinCore, txtTagOffset
    };

    /// <summary>
    /// Display units per foot, e.g. a stored 0.5 ft shows as 15.24 in cm or 152.4 in mm.
    /// </summary>
    private double UnitsPerFoot => chkCentimeters.IsChecked == true ? 30.48 : 304.8;

    /// <summary>
    /// Rounds to two decimals using the current culture, which is the same culture double.TryParse
    /// uses when the text is read back.
    /// </summary>
    private static string Format(double value) => Math.Round(value, 2).ToString();

    /// <summary>
    /// One square metre in square feet: MinRoomArea is stored in ft² and shown in m².
    /// </summary>
    private const double SquareFeetPerSquareMetre = 10.763910416709722;

    private void ShowSettings()
    {
        // The unit box is set first so that UnitsPerFoot below converts with the saved unit.
        chkCentimeters.IsChecked = AppConfig.UseCentimeters;
        // The order must match LengthBoxes, because here and in OnSave_Click index i ties a box to
        // its setting.
        double[] feet =
        {
            AppConfig.Length, AppConfig.WallTolerance, AppConfig.MinDoorWidth, AppConfig.MinLineClearance,
            AppConfig.Dim1Offset, AppConfig.Dim2Offset, AppConfig.Dim3Offset,
            AppConfig.MinStructuralCoreThickness, AppConfig.TagOffset
        };
        for (int i = 0; i < feet.Length; i++)
            LengthBoxes[i].Text = Format(feet[i] * UnitsPerFoot);
        chkDimDoors.IsChecked = AppConfig.DimDoors;
        chkDimWindows.IsChecked = AppConfig.DimWindows;
        chkDimMullions.IsChecked = AppConfig.DimMullions;
        chkDimColumns.IsChecked = AppConfig.DimColumns;
        chkTagWindows.IsChecked = AppConfig.TagWindows;
        // Shown in m², e.g. a stored 107.64 ft² shows as 10.
        txtMinRoomArea.Text = Format(AppConfig.MinRoomArea / SquareFeetPerSquareMetre);
        txtVGFilter.Text = AppConfig.VGFilterString;
        // Remembers the key as shown, so Save can tell whether the user edited it.
        txtApiKey.Text = _shownApiKey = AppConfig.ClaudeApiKey;
    }

    // Switching the unit converts the lengths as typed.
    private void OnUnits_Changed(object sender, RoutedEventArgs e)
    {
        // Switching to cm divides by 10 and switching back multiplies, e.g. 1500 mm becomes 150
        // cm; boxes that don't parse are left as typed.
        double factor = chkCentimeters.IsChecked == true ? 0.1 : 10;
        foreach (var box in LengthBoxes)
            if (double.TryParse(box.Text, out double value)) box.Text = Format(value * factor);
    }

    private void OnSave_Click(object sender, RoutedEventArgs e)
    {
        // Collects the nine lengths followed by the room area; a box that fails to parse becomes
        // NaN.
        var numbers = LengthBoxes.Append(txtMinRoomArea)
            .Select(box => double.TryParse(box.Text, out double v) ? v : double.NaN).ToArray();
        // One bad box stops the whole save, so AppConfig is never partly updated; a box that reads
        // "NaN" parses to NaN and is refused as well.
        if (numbers.Any(double.IsNaN))
        {
            TaskDialog.Show("AnnoPro Settings", "Every length and the room area must be a number. Nothing was saved.");
            return;
        }
        // Take drops the room area; e.g. 150 with cm chosen gives 150 / 30.48 ≈ 4.92 ft, and
        // indices 0 to 8 follow the LengthBoxes order.
        double[] feet = numbers.Take(LengthBoxes.Length).Select(v => v / UnitsPerFoot).ToArray();
        AppConfig.Length = feet[0];
        AppConfig.WallTolerance = feet[1];
        AppConfig.MinDoorWidth = feet[2];
        AppConfig.MinLineClearance = feet[3];
        AppConfig.Dim1Offset = feet[4];
        AppConfig.Dim2Offset = feet[5];
        AppConfig.Dim3Offset = feet[6];
        AppConfig.MinStructuralCoreThickness = feet[7];
        AppConfig.TagOffset = feet[8];
        // The last number is the room area, converted from m² to ft².
        AppConfig.MinRoomArea = numbers[^1] * SquareFeetPerSquareMetre;
        AppConfig.UseCentimeters = chkCentimeters.IsChecked == true;
        AppConfig.DimDoors = chkDimDoors.IsChecked == true;
        AppConfig.DimWindows = chkDimWindows.IsChecked == true;
        AppConfig.DimMullions = chkDimMullions.IsChecked == true;
        AppConfig.DimColumns = chkDimColumns.IsChecked == true;
        AppConfig.TagWindows = chkTagWindows.IsChecked == true;
        AppConfig.WindowTagTypeUniqueId = ChosenUid(cmbWindowTag, AppConfig.WindowTagTypeUniqueId);
        AppConfig.SpotProjectTypeUniqueId = ChosenUid(cmbSpotProject, AppConfig.SpotProjectTypeUniqueId);
        AppConfig.SpotAbsoluteTypeUniqueId = ChosenUid(cmbSpotAbsolute, AppConfig.SpotAbsoluteTypeUniqueId);
        AppConfig.RailingTagTypeUniqueId = ChosenUid(cmbRailingTag, AppConfig.RailingTagTypeUniqueId);
        AppConfig.RailingSpotTypeUniqueId = ChosenUid(cmbRailingSpot, AppConfig.RailingSpotTypeUniqueId);
        AppConfig.RoomFamily1UniqueId = ChosenUid(cmbRoomFamily1, AppConfig.RoomFamily1UniqueId);
        AppConfig.RoomFamily2UniqueId = ChosenUid(cmbRoomFamily2, AppConfig.RoomFamily2UniqueId);
        AppConfig.RoomFamily3UniqueId = ChosenUid(cmbRoomFamily3, AppConfig.RoomFamily3UniqueId);
        AppConfig.VGFilterString = txtVGFilter.Text;
        // The key is written only if the box differs from what the pane last showed or saved, so
        // an unedited box never overwrites a newer key; the saved key is trimmed, but _shownApiKey
        // keeps the text as typed.
        if (txtApiKey.Text != _shownApiKey)
            AppConfig.ClaudeApiKey = (_shownApiKey = txtApiKey.Text).Trim();
        // Every value is set on AppConfig before Save persists them.
        AppConfig.Save();
    }

    // A list with nothing chosen (e.g. no document yet) keeps the saved type; "(None)" clears it.
    private static string ChosenUid(ComboBox combo, string saved) =>
        combo.SelectedItem is Element type ? type.UniqueId : combo.SelectedItem is NoneItem ? "" : saved;

    // ── Type lists, filled from the active document on view activation ──

    private static void Fill(ComboBox combo, IEnumerable<object> items, string uniqueId)
    {
        // The list is materialised so that combo.Items can be searched at once.
        combo.ItemsSource = items.ToList();
        // Selects the saved type by UniqueId; if the saved id is empty it selects "(None)" where
        // the list has one, and otherwise nothing, in which case ChosenUid keeps the saved id on
        // Save even when this document lacks that type.
        combo.SelectedItem = (object)combo.Items.OfType<Element>().FirstOrDefault(t => t.UniqueId == uniqueId)
            ?? (string.IsNullOrEmpty(uniqueId) ? combo.Items.OfType<NoneItem>().FirstOrDefault() : null);
    }

    private static IEnumerable<Element> Types<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<Element>().OrderBy(t => t.Name);

    /// <summary>
    /// Family types of one category, ordered by family name and then by type name.
    /// </summary>
    private static IEnumerable<Element> Symbols(Document doc, BuiltInCategory category) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(category)
            .Cast<FamilySymbol>().OrderBy(s => s.FamilyName).ThenBy(s => s.Name);

    public void LoadDimensionTypes()
    {
        if (Doc == null) return;
        // Replacing ItemsSource can change the selection, so _loading stops that from raising the
        // dimension type event.
        _loading = true;
        cmbDimType.ItemsSource = Types<DimensionType>(Doc)
            .Where(t => ((DimensionType)t).StyleType == DimensionStyleType.Linear).ToList();
        _loading = false;
        // After the list is rebuilt, the document's current default is selected again.
        SyncActiveDimType();
    }

    /// <summary>Shows the document's current default linear dimension type.</summary>
    public void SyncActiveDimType()
    {
        if (Doc == null) return;
        // If the default type is not a linear type in the list, the selection becomes null.
        ElementId activeId = Doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
        _loading = true;
        cmbDimType.SelectedItem = cmbDimType.Items.OfType<DimensionType>().FirstOrDefault(t => t.Id == activeId);
        _loading = false;
    }

    private void OnDimType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections the pane makes itself and a cleared selection.
        if (_loading || cmbDimType.SelectedItem is not DimensionType type) return;
        _dimTypeHandler.SelectedType = type;
        // The type is stored first, because the handler only reads SelectedType when Revit runs
        // the event.
        _dimTypeEvent.Raise();
    }

    public void LoadWindowTagTypes()
    {
        if (Doc == null) return;
        // This list has no "(None)" item, so an empty saved id leaves it unselected.
        Fill(cmbWindowTag, Symbols(Doc, BuiltInCategory.OST_WindowTags), AppConfig.WindowTagTypeUniqueId);
    }

    // The spot lists start with "(None)" (NoneItem): no spot type of that kind is placed.
    public void LoadSpotElevationTypes()
    {
        if (Doc == null) return;
        // Collected once for both lists; each list gets its own NoneItem, which Fill finds by
        // type.
        var spots = Types<SpotDimensionType>(Doc).ToList();
        Fill(cmbSpotProject, spots.Prepend<object>(new NoneItem()), AppConfig.SpotProjectTypeUniqueId);
        Fill(cmbSpotAbsolute, spots.Prepend<object>(new NoneItem()), AppConfig.SpotAbsoluteTypeUniqueId);
    }

    public void LoadRailingTypes()
    {
        if (Doc == null) return;
        Fill(cmbRailingTag, Symbols(Doc, BuiltInCategory.OST_StairsRailingTags), AppConfig.RailingTagTypeUniqueId);
        // Unlike the two spot lists above, the railing spot list has no "(None)" item.
        Fill(cmbRailingSpot, Types<SpotDimensionType>(Doc), AppConfig.RailingSpotTypeUniqueId);
    }

    public void LoadRoomFamilyTypes()
    {
        if (Doc == null) return;
        // Only family types whose category is a model category; types with no category are left
        // out, and the same list feeds all three combos.
        var symbols = new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.Category?.CategoryType == CategoryType.Model)
            .OrderBy(s => s.FamilyName).ThenBy(s => s.Name).ToList();
        Fill(cmbRoomFamily1, symbols, AppConfig.RoomFamily1UniqueId);
        Fill(cmbRoomFamily2, symbols, AppConfig.RoomFamily2UniqueId);
        Fill(cmbRoomFamily3, symbols, AppConfig.RoomFamily3UniqueId);
    }

    // ── Batch annotate ────────────────────────────────────────────────────

    public void LoadBatchData()
    {
        if (Doc == null) return;
        // Non-template plan views, wrapped in ViewItem so each can be checked for the batch run.
        lstViews.ItemsSource = new FilteredElementCollector(Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate).OrderBy(v => v.Name).Select(v => new ViewItem(v)).ToList();
        // Scope box instances, ordered by name.
        cmbScopeBox.ItemsSource = new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_VolumeOfInterest)
            .WhereElementIsNotElementType().OrderBy(b => b.Name).Select(b => new ScopeBoxItem(b)).ToList();
    }

    private void OnRunBatch_Click(object sender, RoutedEventArgs e)
    {
        // Null when no scope box is chosen.
        _batchHandler.ScopeBoxId = (cmbScopeBox.SelectedItem as ScopeBoxItem)?.Id;
        // Only the views checked in the list are passed to the handler.
        _batchHandler.ViewIds = lstViews.Items.OfType<ViewItem>().Where(v => v.IsChecked).Select(v => v.Id).ToList();
        _batchHandler.RunDimBound = chkRunDimBound.IsChecked == true;
        _batchHandler.RunDimOuterWalls = chkRunDimOuterWalls.IsChecked == true;
        _batchHandler.RunSpotPlan = chkRunSpotPlan.IsChecked == true;
        _batchHandler.RunTagRailing = chkRunTagRailing.IsChecked == true;
        _batchHandler.DeleteExistingDims = chkDeleteExistingDims.IsChecked == true;
        // The old status is cleared before the run, and the handler then reports through
        // StatusCallback.
        txtBatchStatus.Text = "";
        _batchEvent.Raise();
    }
}
