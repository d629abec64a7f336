/*
 * Lets an interactive pick accept only mullion elements, and always refuses reference-level picks
 * such as faces or edges.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;

namespace AnnoPro;

[Transaction(TransactionMode.Manual)]
public class MullionSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        return elem is Mullion; 
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        return false;
    }
}
