/*
 * Wraps the embedded BlackAndWhite pixel shader, adding no shader constants.
 */
namespace KioskEffectLibrary {
    public class BlackAndWhiteEffect : KioskShaderEffect {
        public BlackAndWhiteEffect() : base("BlackAndWhite") {
        }
    }
}
