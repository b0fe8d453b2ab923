/*
 * Computes sRGB relative luminance from byte channels and chooses dark ink when the background's
 * luminance is above 0.179.
 */
namespace CymeTo.Core;

public static class MapContrast
{
    public static double Luminance(byte r, byte g, byte b)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
    }

    public static bool DarkInk(byte r, byte g, byte b) => Luminance(r, g, b) > 0.179;
}
