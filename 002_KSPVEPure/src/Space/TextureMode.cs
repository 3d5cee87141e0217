/*
 * Starts at 1, so default(TextureMode), which is 0, matches no member.
 */
namespace KSPVE.Pure.Space
{
    public enum TextureMode { TopDown = 1, Ramp = 2 }
}
