/*
 * Render target shapes (2D, 3D or cube) and eight pixel formats.
 */
namespace KSPVE.Pure.Pipeline
{
    public enum RtDimension { Tex2D, Tex3D, Cube }
    public enum RtFormat { RGBA16F, R11G11B10F, RG16F, R16F, R32F, RGBA8, R8, RGBA32F }
}
