/*
 * Converts colors between hex strings, WPF brushes and colors, and System.Drawing colors.
 */
using System.Windows.Media;
using DColor = System.Drawing.Color;
using MColor = System.Windows.Media.Color;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models
{
    public static class ColorExtensions
    {
        public static SolidColorBrush ConvertColor(this string colorStr)
        {
            // Adds a missing leading #, so "FF0000" and "#FF0000" give the same red brush; the
            // string needs at least one character.
            return new BrushConverter().ConvertFromString(colorStr[0] == '#' ? colorStr : "#" + colorStr) as SolidColorBrush;
        }
        public static string ConvertColor(this SolidColorBrush brush)
        {
            // WPF prints alpha too, so opaque red gives "#FFFF0000", while the Drawing and Media
            // overloads give "#FF0000".
            return brush.Color.ToString();
        }

        public static MColor DColorToMColor(this DColor color)
        {
            return MColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static string ConvertColor(this DColor color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        public static string ConvertColor(this MColor color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
