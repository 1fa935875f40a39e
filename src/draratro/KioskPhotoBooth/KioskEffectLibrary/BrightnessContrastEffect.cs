/*
 * Wraps the BrightnessContrast pixel shader with two values: Brightness goes to shader constant
 * register 0 and Contrast to register 1, and WPF resends each value to the shader whenever it
 * changes.
 */
using System.Windows;

namespace KioskEffectLibrary {
    public class BrightnessContrastEffect : KioskShaderEffect {
        public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register("Brightness", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty ContrastProperty = DependencyProperty.Register("Contrast", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));

        /// <summary>
        /// Sends the defaults, 0 and 1, to the shader now, because the change callbacks do not fire
        /// for a value that was never set.
        /// </summary>
        public BrightnessContrastEffect() : base("BrightnessContrast") {
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
        }

        // Added to each colour channel, from -1 to 1.
        public double Brightness {
            get { return (double)GetValue(BrightnessProperty); }
            set { SetValue(BrightnessProperty, value); }
        }

        // Scales each colour channel around mid-grey, from 0 to 2.
        public double Contrast {
            get { return (double)GetValue(ContrastProperty); }
            set { SetValue(ContrastProperty, value); }
        }
    }
}
