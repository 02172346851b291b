// Stand-ins for the host's string helpers. StringResolver belongs to the hiding of the product's
// own strings: it decodes nothing and gives a placeholder that names the id.
namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringResolver
    {
        public static string GetString(int id) => $"string-{id}";
    }

    public static class ColorStringExtensions
    {
        /// <summary>"#rrggbb" as one RGB number, 0xRRGGBB.</summary>
        public static int ToRgb(this string color) => Convert.ToInt32(color.TrimStart('#'), 16) & 0xFFFFFF;

        /// <summary>"#rrggbb" (opaque) or "#aarrggbb" as one ARGB number.</summary>
        public static int ToArgb(this string color)
        {
            string hex = color.TrimStart('#');
            return hex.Length == 8 ? Convert.ToInt32(hex, 16) : unchecked((int)0xFF000000) | ToRgb(color);
        }
    }
}
