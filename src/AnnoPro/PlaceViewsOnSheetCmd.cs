using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AppConfig;
using C = System.Windows.Controls;
using W = System.Windows;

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
                if (!(ShowDialog(doc) is (ElementId sheetId, List<ElementId> viewIds, bool rightToLeft))) return Result.Cancelled;

                int placed = Place(doc, sheetId, viewIds, rightToLeft).Count;
                TaskDialog.Show("Place Views", $"{placed} of {viewIds.Count} view(s) placed on {doc.GetElement(sheetId).Name}.");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>Viewports for the views that may go on the sheet (not those already on one), laid out in order.</summary>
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
            var win = new W.Window
            {
                Title = "Place Views on Sheet",
                Width = 360, Height = 440,
                WindowStartupLocation = W.WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false
            };
            var panel = new C.DockPanel { Margin = new W.Thickness(12) };
            var sheets = new C.ComboBox { Margin = new W.Thickness(0, 0, 0, 8) };
            foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                         .Where(s => !s.IsTemplate).OrderBy(s => s.SheetNumber))
                sheets.Items.Add(new C.ComboBoxItem { Content = $"{s.SheetNumber} - {s.Name}", Tag = s.Id });
            sheets.SelectedIndex = 0;

            var items = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan).OrderBy(v => v.Name)
                .Select(v => new ViewItem(v)).ToList();
            var list = new C.StackPanel();
            foreach (ViewItem item in items)
            {
                var cb = new C.CheckBox { Content = item.Name };
                cb.Click += (_, __) => item.IsChecked = cb.IsChecked == true;
                list.Children.Add(cb);
            }

            var rtl = new C.RadioButton { Content = "Right to left" };
            var direction = new C.StackPanel { Orientation = C.Orientation.Horizontal, Margin = new W.Thickness(0, 8, 0, 8) };
            direction.Children.Add(new C.RadioButton { Content = "Left to right", IsChecked = true, Margin = new W.Thickness(0, 0, 12, 0) });
            direction.Children.Add(rtl);

            var btns = new C.StackPanel { Orientation = C.Orientation.Horizontal, HorizontalAlignment = W.HorizontalAlignment.Right };
            var ok = new C.Button { Content = "Place", Width = 70, Margin = new W.Thickness(0, 0, 6, 0), IsDefault = true };
            ok.Click += (_, __) => win.DialogResult = true;
            btns.Children.Add(ok);
            btns.Children.Add(new C.Button { Content = "Cancel", Width = 70, IsCancel = true });

            C.DockPanel.SetDock(sheets, C.Dock.Top);
            C.DockPanel.SetDock(btns, C.Dock.Bottom);
            C.DockPanel.SetDock(direction, C.Dock.Bottom);
            foreach (W.UIElement e in new W.UIElement[] { sheets, btns, direction, new C.ScrollViewer { Content = list } })
                panel.Children.Add(e);
            win.Content = panel;

            if (win.ShowDialog() != true || !(sheets.SelectedItem is C.ComboBoxItem sheet)) return null;
            return ((ElementId)sheet.Tag, items.Where(i => i.IsChecked).Select(i => i.Id).ToList(), rtl.IsChecked == true);
        }
    }
}
