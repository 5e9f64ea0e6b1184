/*
 * Generates marble pixels on the thread pool and wraps them in a bitmap.
 */
using System.Windows;
using Drarimex.Core.Visual;

namespace Drarimex.App.Theme;

// Renders the marbled backdrop off the UI thread into a frozen bitmap.
public static class Marble
{
    public static Task<System.Windows.Media.Imaging.BitmapSource> CreateAsync(int width = 1600, int height = 1075) =>
        Task.Run(() =>
        {
            var pixels = MarbleGenerator.Generate(width, height, null);
            // The stride is four bytes per Bgra32 pixel, and freezing lets the UI thread use a
            // bitmap created on another thread.
            var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
            bitmap.Freeze();
            return bitmap;
        });
}
