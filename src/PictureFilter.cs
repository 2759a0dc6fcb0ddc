/*
 * Declares the picture treatments that PictureFilters.Apply can choose between.
 */
namespace CustomPaintings {

internal enum PictureFilter { None, Oil, Pixel }
}
