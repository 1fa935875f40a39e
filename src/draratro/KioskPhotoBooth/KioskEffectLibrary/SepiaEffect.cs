/*
 * Wraps the embedded Sepia pixel shader, adding no shader constants.
 */
namespace KioskEffectLibrary {
    public class SepiaEffect : KioskShaderEffect {
        public SepiaEffect() : base("Sepia") {
        }
    }
}
