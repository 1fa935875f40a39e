using System.Windows;
using System.Windows.Media.Effects;

namespace KioskEffectLibrary {
    // A WPF effect whose pixel shader, compiled from Shaders/<name>.fx, is embedded in this assembly.
    public abstract class KioskShaderEffect : ShaderEffect {
        /// <summary>
        /// Sampler register 0 is the shader's s0, the image the effect is applied to.
        /// </summary>
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(KioskShaderEffect), 0);

        protected KioskShaderEffect(string shaderName) {
            PixelShader = new PixelShader();
            // An unknown name finds no resource, and GetManifestResourceStream returns null.
            PixelShader.SetStreamSource(typeof(KioskShaderEffect).Assembly.GetManifestResourceStream("KioskEffectLibrary.Shaders." + shaderName + ".ps"));
            UpdateShaderValue(InputProperty);
        }
    }
}
