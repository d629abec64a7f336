using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AppConfig;

namespace AnnoPro
{
    /// <summary>
    /// Places the floor plans chosen in a dialog on a sheet, packed in rows from the sheet's top
    /// left (or top right) corner and wrapping onto a new row when the sheet's width is used up.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PlaceViewsOnSheetCmd : IExternalCommand
    {
        // Space between viewports on the sheet (feet of paper, 10 mm).
        private const double Gap = 10 / 304.8;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;
                var choice = ShowDialog(doc);
                if (choice == null) return Result.Cancelled;
                var (sheetId, viewIds, rightToLeft) = choice.Value;

                List<Viewport> placed = Place(doc, sheetId, viewIds, rightToLeft);
                TaskDialog.Show("Place Views", $"{placed.Count} of {viewIds.Count} view{(viewIds.Count == 1 ? "" : "s")} placed on {doc.GetElement(sheetId).Name}.");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>
        /// Creates a viewport for each view that may go on the sheet (views already on a sheet are
        /// skipped) and lays them out in rows below the sheet's top edge, in the given order.
        /// </summary>
        public static List<Viewport> Place(Document doc, ElementId sheetId, IList<ElementId> viewIds, bool rightToLeft)
        {
            BoundingBoxUV sheet = ((ViewSheet)doc.GetElement(sheetId)).Outline;
            var placed = new List<Viewport>();
            using (var t = new Transaction(doc, "Place Views"))
            {
                t.Start();
                foreach (ElementId id in viewIds)
                    if (Viewport.CanAddViewToSheet(doc, sheetId, id))
                        placed.Add(Viewport.Create(doc, sheetId, id, XYZ.Zero));
                // Viewport sizes are known once the document has regenerated.
                doc.Regenerate();

                double start = rightToLeft ? sheet.Max.U : sheet.Min.U;
                double x = start, top = sheet.Max.V, rowHeight = 0;
                int sign = rightToLeft ? -1 : 1;
                foreach (Viewport vp in placed)
                {
                    Outline box = vp.GetBoxOutline();
                    double w = box.MaximumPoint.X - box.MinimumPoint.X, h = box.MaximumPoint.Y - box.MinimumPoint.Y;
                    // Wrap when this viewport would cross the far edge, unless it starts the row.
                    if (rowHeight > 0 && (rightToLeft ? x - w < sheet.Min.U : x + w > sheet.Max.U))
                    {
                        top -= rowHeight + Gap;
                        x = start;
                        rowHeight = 0;
                    }
                    vp.SetBoxCenter(new XYZ(x + sign * w / 2, top - h / 2, 0));
                    x += sign * (w + Gap);
                    rowHeight = Math.Max(rowHeight, h);
                }
                t.Commit();
            }
            return placed;
        }

        /// <summary>The sheet, the checked floor plans and the direction; null on Cancel or without a sheet.</summary>
        private static (ElementId, List<ElementId>, bool)? ShowDialog(Document doc)
        {
            var win = new System.Windows.Window
            {
                Title = "Place Views on Sheet",
                Width = 360, Height = 440,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false
            };
            var panel = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12) };
            var sheets = new System.Windows.Controls.ComboBox { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                         .Where(s => !s.IsTemplate).OrderBy(s => s.SheetNumber))
                sheets.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = $"{s.SheetNumber} - {s.Name}", Tag = s.Id });
            sheets.SelectedIndex = 0;

            var items = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan).OrderBy(v => v.Name)
                .Select(v => new ViewItem(v)).ToList();
            var list = new System.Windows.Controls.StackPanel();
            foreach (ViewItem item in items)
            {
                var cb = new System.Windows.Controls.CheckBox { Content = item.Name, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
                cb.Click += (_, __) => item.IsChecked = cb.IsChecked == true;
                list.Children.Add(cb);
            }

            var ltr = new System.Windows.Controls.RadioButton { Content = "Left to right", IsChecked = true, Margin = new System.Windows.Thickness(0, 8, 12, 8) };
            var rtl = new System.Windows.Controls.RadioButton { Content = "Right to left", Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            var direction = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            direction.Children.Add(ltr);
            direction.Children.Add(rtl);

            var btns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var ok = new System.Windows.Controls.Button { Content = "Place", Width = 70, Margin = new System.Windows.Thickness(0, 0, 6, 0), IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "Cancel", Width = 70, IsCancel = true };
            bool confirmed = false;
            ok.Click += (_, __) => { confirmed = true; win.Close(); };
            btns.Children.Add(ok);
            btns.Children.Add(cancel);

            System.Windows.Controls.DockPanel.SetDock(sheets, System.Windows.Controls.Dock.Top);
            System.Windows.Controls.DockPanel.SetDock(btns, System.Windows.Controls.Dock.Bottom);
            System.Windows.Controls.DockPanel.SetDock(direction, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(sheets);
            panel.Children.Add(btns);
            panel.Children.Add(direction);
            panel.Children.Add(new System.Windows.Controls.ScrollViewer { Content = list });
            win.Content = panel;
            win.ShowDialog();

            if (!confirmed || !(sheets.SelectedItem is System.Windows.Controls.ComboBoxItem sheet)) return null;
            return ((ElementId)sheet.Tag, items.Where(i => i.IsChecked).Select(i => i.Id).ToList(), rtl.IsChecked == true);
        }
    }
}
