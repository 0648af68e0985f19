/*
 * Renders a Canvas at its current on-screen size into a 96-DPI Pbgra32 bitmap and writes it to a
 * file, encoded as PNG unless the caller passes another encoder.
 */
namespace Example06_3DAnimation02
{
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public static class CanvasExtension
    {
        public static void SaveImage(this Canvas canvas, string path, BitmapEncoder encoder = null)
        {
            var s = new Size(canvas.ActualWidth, canvas.ActualHeight);
            // Measuring and arranging at the actual size lays the canvas out at the origin, so the
            // render matches what is shown.
            canvas.Measure(s);
            canvas.Arrange(new Rect(s));

            var bitmap = new RenderTargetBitmap((int)(s.Width), (int)(s.Height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(canvas);

            using (var fs = new FileStream(path, FileMode.Create))
            {
                encoder = encoder ?? new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(fs);
            }
        }
    }
}
