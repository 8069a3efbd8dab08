/*
 * Enumerates three image format choices: Mono8, RGB and Tiff.
 */
namespace DordaRel.MixCamera
{
    public enum ImgFormat
    {
        Mono8,
        RGB,
        Tiff
    }
}
