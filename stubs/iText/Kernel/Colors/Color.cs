// Part of our stand-in for iText 7.2 (iText.Kernel.Colors), which is not available here: our own code, written from its callers.
namespace iText.Kernel.Colors
{
    /// <summary>A colour as its components in DeviceRGB (0..1 each).</summary>
    public class Color
    {
        private readonly float[] colorValue;

        protected Color(float[] colorValue)
        {
            this.colorValue = colorValue;
        }

        public float[] GetColorValue()
        {
            return colorValue;
        }
    }

    public class DeviceRgb : Color
    {
        public DeviceRgb(float r, float g, float b) : base(new float[] { r, g, b })
        {
        }
    }

    public class ColorConstants
    {
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);
    }
}
