using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace AnnoPro
{
    // this service class creates continuous dimensions from a set of references.
    internal class DimService
    {
        public static void CreateContinuousDimension(Document doc, View view, List<Reference> references, Line line)
        {

            // Duplicates are removed first so the same reference is not repeated in the array, and
            // only distinct references count towards the two that a dimension needs.
            List<Reference> RefToDim = ReferenceService.RemoveDuplicateReferences(doc, references);

            if (RefToDim == null || RefToDim.Count < 2)
            {
                TaskDialog.Show("Alert", "Not sufficient number of refrences");
                throw new ArgumentException("At least two references are required for a dimension");

            }

            ReferenceArray doRefArr = new ReferenceArray();

            foreach (Reference r in RefToDim)
            {
                doRefArr.Append(r);
            }

            Dimension doDimension = null;
            // Create dimension and get its segments
            using (Transaction transaction = new Transaction(doc, "Create Continuous Dimension"))
            {
                transaction.Start();

                // With two distinct references the dimension needs no segment filtering and is
                // committed at once.
                if (RefToDim.Count == 2)
                {
                    doc.Create.NewDimension(view, line, doRefArr);
                    transaction.Commit();
                    return;

                }
                else
                {
                    doDimension = doc.Create.NewDimension(view, line, doRefArr);
                }
                // A trial dimension is built to read its segments; any segment whose value shows
                // "0" has its end reference left out of the final string.
                DimensionSegmentArray segments = doDimension.Segments;
                ReferenceArray ra = new ReferenceArray();

                int i = 0;
                List<int> r_index = new List<int>();
                // The first reference is always kept; reference i+1 is kept when segment i is
                // non-zero.
                r_index.Add(i);
                // Handle cases with less segments
                Reference dr = null;

                foreach (DimensionSegment dim_seg in segments)
                {
                    i = i + 1;
                    // With no segments, the loop body runs for none, so only index 0 is kept.
                    if (doDimension.NumberOfSegments == 0)
                    {
                        r_index.Add(i);
                    }
                    else
                    {

                        if (dim_seg.ValueString != "0")
                        {
                            r_index.Add(i);
                        }

                    }
                }

                foreach (int index in r_index)
                {
                    dr = doDimension.References[index];
                    ra.Append(dr);
                }

                if (ra.Size < 2)
                {
                    // Fewer than two kept references returns with the transaction never committed.
                    return;
                }

                doc.Create.NewDimension(view, line, ra);

                // Remove the temporary linear dimension used to calculate segments
                doc.Delete(doDimension.Id);

                transaction.Commit();
            }

        }
    }
}
