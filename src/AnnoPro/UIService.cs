/*
 * Builds the add-in's ribbon button definitions and turns each into Revit push button data.
 * GetButtonConfigurations takes three ribbon panels supplied by the caller and returns one
 * ButtonConfig record per command, each tagged with the panel it belongs to. CreateButtonData then
 * converts a single record into a PushButtonData, loading its icon from a Resources folder next to
 * the assembly file. CreateButtonData never reads the record's Panel, so adding the finished
 * button data to that panel is left to the caller. A separate private helper loads a bitmap from a
 * manifest resource embedded in the assembly, mapping pack URIs to a resource name.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace AnnoPro
{
    /// <summary>
    /// Holds no fields, so any instance behaves the same and calls can be made in any order.
    /// </summary>
    internal class UIService
    {
        /// <summary>
        /// Builds a new list on every call, in the order written: seven buttons on the floor plan
        /// panel, six on the sections and elevations panel, and ten on the helpers panel,
        /// twenty-three in all. The panels are stored exactly as passed, with no null check, so a
        /// null panel only surfaces wherever the caller later uses Panel.
        /// </summary>
        public List<ButtonConfig> GetButtonConfigurations(
    RibbonPanel floorPlanPanel,
    RibbonPanel sectionsElevPanel,
    RibbonPanel helpersPanel)
        {
            // Entry order matters if the caller adds the buttons in list order, since that decides
            // their order within each panel.
            return new List<ButtonConfig>
        {
            new ButtonConfig
            {
                // CommandName becomes the internal name of the push button and ClassName is the
                // full type name Revit loads from the assembly when the button is clicked. Only
                // ClassName is used to find the command type, so the two need not share a name. A
                // "\n" in ButtonText splits the label over two lines, and IconPath is a bare file
                // name that CreateButtonData looks up under the Resources folder.
                Panel = floorPlanPanel,
                CommandName = "DimBoundCmd",
                ButtonText = "Dim\nRegion",
                ClassName = "AnnoPro.DimBoundCmd",
                ToolTip = "Dimensions walls and mullions within a region. Toggle scope box mode to switch between manual element selection and automatic scope-box collection.",
                LongDescription = "Manual mode: select elements to define the bounding region. Scope-box mode: pick a scope box — the grid aligns to its orientation and dimensions all walls and mullions within it.",
                IconPath = "compass_199620732.png" ,
                Size = ButtonSize.Large
            },
            new ButtonConfig
            {
                Panel = floorPlanPanel,
                CommandName = "DimAcrossPlanCmd",
                ButtonText = "Dim Across Plan",
                ClassName = "AnnoPro.DimAcrossPlanCmd",
                ToolTip = "Creates a single dimension string across all walls and mullions along a picked line.",
                LongDescription = "Pick two points to define a line. The line snaps to horizontal or vertical based on the dominant direction. A single continuous dimension string is placed measuring every wall and mullion face the line crosses perpendicularly.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = floorPlanPanel,
                CommandName = "DimAroundCmd",
                ButtonText = "Dim Perimeter",
                ClassName = "AnnoPro.DimAroundCmd",
                ToolTip = "Dimensions walls around a selected element.",
                LongDescription = "Dimensions walls around a selected element.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = floorPlanPanel,
                CommandName = "DimOuterWallsCmd",
                ButtonText = "Dim Outer Walls",
                ClassName = "AnnoPro.DimOuterWalls",
                ToolTip = "Dimensions the outer face of a selected wall including all door and window openings.",
                LongDescription = "Select a wall. Two dimension strings are placed: an inner string at the wall face showing individual opening widths, and an outer string showing the total wall length.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = floorPlanPanel,
                CommandName = "SpotPlanCmd",
                ButtonText = "Spot Plan",
                ClassName = "AnnoPro.SpotPlanCmd",
                ToolTip = "Creates spot elevations in a plan view.",
                LongDescription = "Creates spot elevations in a plan view.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = floorPlanPanel,
                CommandName = "TagRailingCmd",
                ButtonText = "Tag Railing",
                ClassName = "AnnoPro.TagRailingCmd",
                ToolTip = "Places a railing tag and spot elevation on every railing in the active floor plan.",
                LongDescription = "Collects all railings in the view (or within a scope box when scope-box mode is ON) and places a railing tag plus a spot elevation at the midpoint of each railing path.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = floorPlanPanel,
                CommandName = "AreaBoundaryFromOuterWallsCmd",
                ButtonText = "Area Boundary",
                ClassName = "AnnoPro.AreaBoundaryFromOuterWallsCmd",
                ToolTip = "Creates room separation lines 25 cm offset from the interior surface of the outer walls.",
                LongDescription = "Collects outer walls (manual selection or scope-box mode), then places a room separation line 25 cm from each wall's interior face going outward, forming a closed area boundary around the building perimeter.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = sectionsElevPanel,
                CommandName = "DimElevCmd",
                ButtonText = "Dim\nElevation",
                ClassName = "AnnoPro.DimElevCmd",
                ToolTip = "Dimensions the heights of walls, floors, doors and windows in the active elevation or section view.",
                LongDescription = "Creates vertical dimension strings for each horizontal column of elements visible in the view. Each string captures the top and bottom face references of the walls, floors, doors and windows in that column.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Large
            },
            new ButtonConfig
            {
                Panel = sectionsElevPanel,
                CommandName = "DimCrossElevationCmd",
                ButtonText = "Dim Across Elev",
                ClassName = "AnnoPro.DimCrossElevationCmd",
                ToolTip = "Creates dimensions for walls and curtain wall mullions within a defined box.",
                LongDescription = "Creates dimensions for walls and curtain wall mullions within a defined box.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = sectionsElevPanel,
                CommandName = "DimLevelsCmd",
                ButtonText = "Dim Levels",
                ClassName = "AnnoPro.DimLevelsCmd",
                ToolTip = "Creates dimensions for walls and curtain wall mullions within a defined box.",
                LongDescription = "Creates dimensions for walls and curtain wall mullions within a defined box.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = sectionsElevPanel,
                CommandName = "SpotElevCmd",
                ButtonText = "Spot Elev",
                ClassName = "AnnoPro.SpotElevCmd",
                ToolTip = "Creates spot elevations.",
                LongDescription = "Creates spot elevations.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = sectionsElevPanel,
                CommandName = "SpotAcrossElevCmd",
                ButtonText = "Spot Across Elev",
                ClassName = "AnnoPro.SpotAcrossElevCmd",
                ToolTip = "Creates spot elevations across an elevation view.",
                LongDescription = "Creates spot elevations across an elevation view.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = sectionsElevPanel,
                CommandName = "PropertyLineElevCmd",
                ButtonText = "Property Lines",
                ClassName = "AnnoPro.PropertyLineElevCmd",
                ToolTip = "Places a vertical detail line at each point where the view's cut plane crosses a property line in the model.",
                LongDescription = "Works in Section and Elevation views. Finds every property line segment " +
                              "that the view's cut plane intersects and draws a vertical detail line " +
                              "from Z=0 to the topmost level, marking the property boundary on the " +
                              "section/elevation sheet.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "DimJoinCmd",
                ButtonText = "Merge Dims",
                ClassName = "AnnoPro.DimJoinCmd",
                ToolTip = "Merges multiple parallel dimension strings into a single continuous dimension.",
                LongDescription = "Pick two or more parallel dimension strings. They are deleted and replaced by a single continuous dimension string at the position of the first picked dimension, spanning all references.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "DeleteDimsCmd",
                ButtonText = "Delete Dims",
                ClassName = "AnnoPro.DeleteDimsCmd",
                ToolTip = "Deletes all dimensions in the current view.",
                LongDescription = "Removes every dimension element from the active view. Useful for clearing auto-generated dimensions before re-running annotation commands.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "HalftoneNonLevelCmd",
                ButtonText = "Halftone Below",
                ClassName = "AnnoPro.HalftoneNonLevelCmd",
                ToolTip = "Applies halftone override to all elements in the view that do not belong to the active view level.",
                LongDescription = "Overrides the graphics of every visible element whose level differs from the active floor/ceiling plan level. Elements on other levels are set to halftone. Floors that are two or more levels below the active level also have all fill patterns hidden.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "DeepCleanImportsCmd",
                ButtonText = "Clean Imports",
                ClassName = "AnnoPro.DeepCleanImports",
                ToolTip = "Clean the file of orphaned import data.",
                LongDescription = "Removes orphaned import data from the project file.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "OverkillBoundariesCmd",
                ButtonText = "Purge Bounds",
                ClassName = "AnnoPro.OverkillBoundariesCmd",
                ToolTip = "Removes duplicate room and area boundary lines from the active view.",
                LongDescription = "Deletes room separation lines and area boundary lines that share identical geometry, keeping one copy each.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "CleanDuplicateGroupsCmd",
                ButtonText = "Purge Groups",
                ClassName = "AnnoPro.CleanDuplicateGroupsCmd",
                ToolTip = "Removes duplicate group instances placed at the exact same location.",
                LongDescription = "Scans the entire model for groups of the same type at identical coordinates and removes all but one.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "JoinWallsCmd",
                ButtonText = "Join Geometry",
                ClassName = "AnnoPro.JoinWallsCmd",
                ToolTip = "Joins all walls in the active view to one another.",
                LongDescription = "Collects every wall visible in the active view and attempts to join each pair using JoinGeometryUtils. Works in any view type.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "SaveGroupCmd",
                ButtonText = "Save Group",
                ClassName = "AnnoPro.SaveGroupCmd",
                ToolTip = "Pick a group instance in the model and save it to the Group Library.",
                LongDescription = "Prompts you to select a group, assigns a custom name, generates a plan-view thumbnail, and adds the group to the persistent Group Library panel for quick placement later.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "PlaceViewsOnSheetCmd",
                ButtonText = "Place Views",
                ClassName = "AnnoPro.PlaceViewsOnSheetCmd",
                ToolTip = "Place selected floor plan views onto a sheet automatically.",
                LongDescription = "Opens a dialog to pick a sheet, select floor plan views, and choose placement direction (left-to-right or right-to-left). Views are packed compactly in rows, wrapping when the sheet width is exceeded.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            },
            new ButtonConfig
            {
                Panel = helpersPanel,
                CommandName = "PlaceRoomFamiliesCmd",
                ButtonText = "Room Families",
                ClassName = "AnnoPro.PlaceRoomFamiliesCmd",
                ToolTip = "Place 3 family instances at room corners away from the door.",
                LongDescription = "Select a rectangular room and a door. Three configured family types are placed at the 3 corners furthest from the door, aligned to the room edges.",
                IconPath = "compass_199620732.png",
                Size = ButtonSize.Small
            }
        };
        }

        /// <summary>
        /// Creates the button data from the record's name, label, assembly path and class name,
        /// then attaches an icon when one is found. A missing icon file leaves the button without
        /// an image and shows nothing. Any exception while loading the icon is reported in a
        /// dialog, but the button data is still returned, so one bad icon does not stop the button
        /// from being created.
        /// </summary>
        public PushButtonData CreateButtonData(string assemblyPath, ButtonConfig config)
        {
            // The PushButtonData arguments go in the order internal name, visible text, assembly
            // path, command class name; swapping the first two would show the internal name on the
            // ribbon.
            var buttonData = new PushButtonData(
                config.CommandName,
                config.ButtonText,
                assemblyPath,
                config.ClassName)
            {
                ToolTip = config.ToolTip,
                LongDescription = config.LongDescription,
            };
            // Set icon
            try
            {
                // Path.GetDirectoryName returns null for a null or root path, and Path.Combine
                // then throws ArgumentNullException, which lands in the catch below instead of
                // escaping to the caller.
                string assemblyDir = Path.GetDirectoryName(assemblyPath);
                // For an assembly at <folder>\AnnoPro.dll the icon is read from <folder>\Resources
                // followed by IconPath, so the image files must be deployed beside the assembly
                // rather than embedded in it.
                string iconPath = Path.Combine(assemblyDir, "Resources", config.IconPath);
                // Checking existence first keeps a missing icon silent; without it BitmapImage
                // would raise an error and the catch would show a dialog for every button lacking
                // its file.
                if (File.Exists(iconPath))
                {
                    // An absolute URI is built because the icon is located by a full file system
                    // path, not relative to any application base.
                    var imageUri = new Uri(iconPath, UriKind.Absolute);
                    // Only large buttons receive a LargeImage; small buttons get just the standard
                    // Image set below.
                    if (config.Size == ButtonSize.Large)
                    {
                        var largeImage = new BitmapImage();
                        largeImage.BeginInit();
                        largeImage.UriSource = imageUri;
                        // Setting only DecodePixelHeight makes WPF decode to 64 pixels tall and
                        // scale the width to keep the aspect ratio, so a 256 by 128 source becomes
                        // 128 by 64.
                        largeImage.DecodePixelHeight = 64;
                        // Property changes on a BitmapImage must sit between BeginInit and
                        // EndInit; EndInit is what applies them.
                        largeImage.EndInit();
                        buttonData.LargeImage = largeImage;
                    }
                    // Every button, large or small, gets this 32-pixel Image, so a large button
                    // ends up carrying both sizes.
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = imageUri;
                    image.DecodePixelHeight = 32;
                    image.EndInit();
                    buttonData.Image = image;
                }
            }
            catch (Exception ex)
            {
                // The message is shown once per failing button, so a broken Resources folder can
                // raise one dialog for each of the twenty-three buttons.
                TaskDialog.Show("Icon Error", ex.Message);
            }
            return buttonData;
        }
        /// <summary>
        /// Plain data record with public setters and no validation; any field left unset stays null
        /// or at its default, and a default Size is passed on as is.
        /// </summary>
        public class ButtonConfig
        {
            /// <summary>
            /// Carried for the caller's use only; nothing in CreateButtonData reads it.
            /// </summary>
            public RibbonPanel Panel { get; set; }
            public string CommandName { get; set; }
            public string ButtonText { get; set; }
            public string ClassName { get; set; }
            public string ToolTip { get; set; }
            public string LongDescription { get; set; }
            /// <summary>
            /// A file name relative to the Resources folder next to the assembly, not a full path
            /// and not a manifest resource name.
            /// </summary>
            public string IconPath { get; set; }
            /// <summary>
            /// Only ButtonSize.Large changes behaviour here, by adding the 64-pixel LargeImage.
            /// </summary>
            public ButtonSize Size { get; set; }
        }

        /// <summary>
        /// Loads an image from a resource embedded in this assembly and returns null when the
        /// resource is missing or loading throws, after showing a dialog in either case.
        /// </summary>
        private BitmapImage GetEmbeddedImage(string resourceName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                string actualResourceName = resourceName;

                // Handle pack URIs
                if (resourceName.StartsWith("pack://"))
                {
                    var parts = resourceName.Split('/');
                    var fileName = parts[parts.Length - 1];
                    actualResourceName = $"AnnoPro.Resources.{fileName}";
                }

                // GetManifestResourceStream returns null when no resource has exactly that name,
                // and the match is case sensitive.
                using (var stream = assembly.GetManifestResourceStream(actualResourceName))
                {
                    if (stream != null)
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = stream;
                        // OnLoad makes EndInit read the whole stream into memory right away; this
                        // is required because the using block disposes the stream as soon as the
                        // method returns, and a lazily loaded image would then be left reading a
                        // closed stream.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();
                        return image;
                    }
                    else
                    {
                        // Show available resources for debugging
                        var resources = assembly.GetManifestResourceNames();
                        // Lists every embedded resource name so the requested name can be compared
                        // against what the assembly actually contains.
                        TaskDialog.Show("Debug", $"Resource not found: {actualResourceName}\n\nAvailable resources:\n{string.Join("\n", resources)}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures in both the lookup and the decoding, such as a stream that is
                // not a valid image.
                TaskDialog.Show("Error", $"Failed to load image: {ex.Message}");
            }
            // Reached after either dialog, so callers must handle a null result.
            return null;
        }
    }
}
