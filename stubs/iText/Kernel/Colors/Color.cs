// Part of our stand-in for iText 7.2 (iText.Kernel.Colors), which is not available here: our own code, written from its callers.
namespace iText.Kernel.Colors
{
    public class Color
    {
        private readonly float[] colorValue;

        public Color(float r, float g, float b)
        {
            colorValue = new float[] { r, g, b };
        }

        public float[] GetColorValue()
        {
            return colorValue;
        }
    }

    public class ColorConstants
    {
        public static readonly Color BLACK = new Color(0, 0, 0);
    }
}
