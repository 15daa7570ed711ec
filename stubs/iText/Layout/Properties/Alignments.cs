// Part of our stand-in for iText 7.2 (iText.Layout.Properties), which is not available here: our own code, written from its callers.
namespace iText.Layout.Properties
{
    public enum HorizontalAlignment
    {
        LEFT,
        CENTER,
        RIGHT,
    }

    public enum VerticalAlignment
    {
        TOP,
        MIDDLE,
        BOTTOM,
    }

    public enum TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT,
    }
}
