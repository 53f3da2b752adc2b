/*
 * Option enums for output: blur weighting, render format and viewmodel style.
 */
namespace Streplay;

public enum BlurWeighting
{
    Equal = 0,
    Gaussian = 1,
}

public enum RenderFormat
{
    H264 = 0,
    H265 = 1,
    ProRes4444 = 2,
    PngSequence = 3,
}

public enum ViewmodelStyle
{
    Default = 0,
    Kestrel = 1,
}
