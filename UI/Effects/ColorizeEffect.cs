/*
 * A shader effect that runs a compiled pixel shader, loaded from this assembly's resources, over
 * the element it is applied to. The rendered element goes in as sampler register 0, and NewColor
 * as shader constant register 0. All instances share one static PixelShader, loaded once.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace UI.Effects
{
    public class ColorizeEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader = new() { UriSource = MakePackUri("Resources/Colorizer.cso") };

        public static Uri MakePackUri(string relativeFile)
        {
            // Assembly.ToString gives the full name with version and culture after commas; keeping
            // the part before the first comma leaves the simple name that a component pack URI
            // needs.
            string uriString = "pack://application:,,,/" + typeof(ColorizeEffect).Assembly.ToString().Split(',')[0] + ";component/" + relativeFile;
            return new System.Uri(uriString);
        }

        public ColorizeEffect()
        {
            PixelShader = pixelShader;
            // Pushing both values now sends their current values, such as Transparent for
            // NewColor, before any property change occurs.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(NewColorProperty);
        }

        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty(
                "Input",
                typeof(ColorizeEffect), 0);

        public static readonly DependencyProperty NewColorProperty = DependencyProperty.Register(
                "NewColor",
                typeof(Color),
                typeof(ColorizeEffect),
                new UIPropertyMetadata(Colors.Transparent, PixelShaderConstantCallback(0)));

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public Color NewColor
        {
            get { return (Color)GetValue(NewColorProperty); }
            set { SetValue(NewColorProperty, value); }
        }
    }
}
