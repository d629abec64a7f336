// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Nothing is derived lazily here: every result is computed when read, so there is nothing to update.</summary>
        public void Regenerate() => CheckModifiable();
    }
}
