/*
 * Colour helpers for brushes: mixing a brush's colour with another colour, and copying a brush
 * with a new opacity.
 */
using System.Windows.Media;

namespace UI.Utils
{
    public class ColorUtils
    {
        /// <summary>
        /// Linear mix that scales every channel, alpha included: a fraction of 0.25 keeps 75% of
        /// the brush colour and adds 25% of ofColor.
        /// </summary>
        public static Color BlendedWithFraction(SolidColorBrush baseBrush, float fraction, Color ofColor)
        {
            return Color.Add(Color.Multiply(baseBrush.Color, (1 - fraction)), Color.Multiply(ofColor, fraction));
        }

        /// <summary>
        /// Returns a new brush, leaving the original brush's opacity unchanged.
        /// </summary>
        public static SolidColorBrush WithOpacity(SolidColorBrush baseBrush, double opacity)
        {
            return new SolidColorBrush(baseBrush.Color) { Opacity = opacity };
        }
    }
}
