/*
 * Declares a two-value enum; Large gets the underlying value 0 and Small gets 1.
 */
namespace AnnoPro
{
    public enum ButtonSize
    {
        Large,
        Small,
    }
}
