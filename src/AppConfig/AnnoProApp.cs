/*
 * Provides simple list items for plan views and scope boxes, and two Revit external event handlers
 * whose public properties are filled in before the event is raised. BatchAnnotateHandler reads
 * ViewIds, ScopeBoxId and its Run flags. For each plan view it wraps an optional cleanup and the
 * selected annotation commands in one transaction group, then reports a count through
 * StatusCallback. SetDimTypeHandler makes SelectedType the document's default linear dimension
 * type, which is the type the batch handler matches when deleting dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnnoPro;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AppConfig
{
    // ── ViewPlan selection item ───────────────────────────────────────────

    public class ViewItem
    {
        public bool IsChecked { get; set; } = false;
        public string Name { get; }
        public ElementId Id { get; }

        public ViewItem(ViewPlan v)
        {
            Name = v.Name;
            Id   = v.Id;
        }
    }

    // ── ScopeBox selection item ───────────────────────────────────────────

    public class ScopeBoxItem
    {
        public string Name { get; }
        public ElementId Id { get; }

        public ScopeBoxItem(Element e)
        {
            Name = e.Name;
            Id   = e.Id;
        }
    }

    // ── (None) item used in Spot Level dropdown ───────────────────────────

    internal class NoneItem
    {
        public string Name => "(None)";
    }

    // ── External event handler – runs a command in an external context ────

    public class BatchAnnotateHandler : IExternalEventHandler
    {
        public ElementId ScopeBoxId { get; set; }

        // Which commands to run
        public bool RunDimBound      { get; set; }
        public bool RunDimOuterWalls { get; set; }
        public bool RunSpotPlan      { get; set; }
        public bool RunTagRailing    { get; set; }

        // Delete existing dims of the active dimension type before adding new ones
        public bool DeleteExistingDims { get; set; }

        public Action<string> StatusCallback { get; set; }

        public void Execute(UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            // Both early exits return without calling StatusCallback, so a caller waiting for the
            // status message gets nothing in these cases.
            if (doc == null || ScopeBoxId == null) return;

            var sb = doc.GetElement(ScopeBoxId);
            if (sb == null) return;

            // Get the active dim type once before the loop
            ElementId activeDimTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);

            // Counts only views whose group reached Assimilate; ids that are not plan views, and
            // views that threw, are left out.
            int processed = 0;
            foreach (ElementId vid in ViewIds)
            {
                if (!(doc.GetElement(vid) is ViewPlan view)) continue;
                try
                {
                    // The group merges the delete transaction and each command's own transactions
                    // into a single undo entry per view.
                    using (var tg = new TransactionGroup(doc, $"Batch Annotate – {view.Name}"))
                    {
                        tg.Start();

                        // Delete existing dims of this type on this view
                        if (DeleteExistingDims && activeDimTypeId != null)
                        {
                            var existing = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(Dimension))
                                .Cast<Dimension>()
                                .Where(d => d.DimensionType?.Id == activeDimTypeId)
                                .Select(d => d.Id)
                                .ToList();

                            // A transaction is opened only when there is something to delete, so
                            // views with no matching dimensions get no extra transaction.
                            if (existing.Count > 0)
                            {
                                using (var t = new Transaction(doc, "Delete existing dims"))
                                {
                                    t.Start();
                                    doc.Delete(existing);
                                    t.Commit();
                                }
                            }
                        }

                        // The commands run in this fixed order, each on the same view and scope
                        // box element.
                        if (RunDimBound)      DimBoundCmd.RunScopeBoxOnView(doc, view, sb);
                        if (RunDimOuterWalls) DimOuterWalls.RunScopeBoxOnView(doc, view, sb);
                        if (RunSpotPlan)      SpotPlanCmd.RunScopeBoxOnView(doc, view, sb);
                        if (RunTagRailing)    TagRailingCmd.RunScopeBoxOnView(doc, view, sb);

                        // If any earlier step throws, this line is skipped, the empty catch
                        // swallows the exception, and the loop moves on to the next id.
                        tg.Assimilate();
                        processed++;
                    }
                }
                catch { }
            }

            // The total is ViewIds.Count, not the number of plan views; for example, 5 ids with
            // one non-plan and one failure give "Done – 3 of 5 view(s) processed."
            StatusCallback?.Invoke($"Done – {processed} of {ViewIds.Count} view(s) processed.");
        }

        public string GetName() => "BatchAnnotateHandler";

        /// <summary>
        /// Defaults to an empty list, so running without ids reports 0 of 0 when a scope box is
        /// set.
        /// </summary>
        public List<ElementId> ViewIds { get; set; } = new List<ElementId>();
    }

    // ── External event handler – sets the active dimension type ──────────

    public class SetDimTypeHandler : IExternalEventHandler
    {
        public DimensionType SelectedType { get; set; }

        public void Execute(UIApplication app)
        {
            // With no type chosen, nothing changes and no transaction is opened.
            if (SelectedType == null) return;
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null) return;
            using (var t = new Transaction(doc, "Set Active Dim Type"))
            {
                t.Start();
                doc.SetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType, SelectedType.Id);
                t.Commit();
            }
        }

        public string GetName() => "SetDimTypeHandler";
    }
}
