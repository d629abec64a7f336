using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace AppConfig;

/// <summary>
/// Lists the Group Library's entries for the active document, each with its thumbnail and buttons
/// to place, rename or remove it. Placing runs in PlaceGroupHandler through an ExternalEvent.
/// </summary>
public partial class GroupLibraryPanel : UserControl, IDockablePaneProvider
{
    private UIApplication? _uiApp;
    private string? _docPath;
    private readonly PlaceGroupHandler _placeHandler = new();
    private readonly ExternalEvent _placeEvent;

    public GroupLibraryPanel()
    {
        InitializeComponent();
        _placeEvent = ExternalEvent.Create(_placeHandler);
    }

    public void SetUIApplication(UIApplication uiApp) => _uiApp = uiApp;

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right,
            TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.PropertiesPalette
        };
    }

    /// <summary>Lists the entries saved from docPath; without a path, those of the last one listed.</summary>
    public void Refresh(string? docPath)
    {
        _docPath = docPath ?? _docPath;
        pnlEntries.Children.Clear();
        var entries = GroupLibrary.ForDocument(_docPath);
        txtEmpty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var entry in entries)
            pnlEntries.Children.Add(CreateRow(entry));
    }

    private UIElement CreateRow(GroupLibraryEntry entry)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var image = new Image { Width = 64, Height = 64, Margin = new Thickness(0, 0, 6, 0) };
        if (File.Exists(entry.ThumbnailPath))
        {
            // Loaded into memory and past the image cache, so the file stays free to replace or delete.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(entry.ThumbnailPath, UriKind.Absolute);
            bitmap.DecodePixelHeight = 64;
            bitmap.EndInit();
            image.Source = bitmap;
        }
        DockPanel.SetDock(image, Dock.Left);
        row.Children.Add(image);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        buttons.Children.Add(CreateButton("Place", () =>
        {
            _placeHandler.GroupTypeUniqueId = entry.GroupTypeUniqueId;
            _placeEvent.Raise();
        }));
        buttons.Children.Add(CreateButton("Rename", () =>
        {
            string? name = GroupLibraryUI.ShowNameDialog(entry.Name);
            if (string.IsNullOrEmpty(name)) return;
            GroupLibrary.Rename(entry.GroupTypeUniqueId!, name);
            Refresh(_docPath);
        }));
        buttons.Children.Add(CreateButton("Remove", () =>
        {
            GroupLibrary.Remove(entry.GroupTypeUniqueId!);
            Refresh(_docPath);
        }));
        DockPanel.SetDock(buttons, Dock.Bottom);
        row.Children.Add(buttons);
        row.Children.Add(new TextBlock { Text = entry.Name, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
        return row;
    }

    private static Button CreateButton(string text, Action onClick)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 0, 6, 0) };
        button.Click += (_, __) => onClick();
        return button;
    }
}
