// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    public partial class CurveElement
    {
        /// <summary>Moving or turning a line moves its curve (ElementTransformUtils, groups).</summary>
        internal override void TransformBy(Transform t) => curve = curve.CreateTransformed(t);
    }
}
