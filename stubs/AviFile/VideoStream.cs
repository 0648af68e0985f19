// Stand-in for the AviFile library's video stream: it turns each frame into
// uncompressed 24-bit rows, bottom-up and padded to 4 bytes, and hands it to its AviManager.
namespace AviFile
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Reads each frame at the first frame's size, copies it row by row into a FrameSize buffer and
    /// passes it to AviManager.WriteFrame.
    /// </summary>
    public class VideoStream
    {
        private AviManager manager;

        internal VideoStream(AviManager manager, double frameRate, int width, int height)
        {
            this.manager = manager;
            this.FrameRate = frameRate;
            this.Width = width;
            this.Height = height;
        }

        internal double FrameRate { get; private set; }

        internal int Width { get; private set; }

        internal int Height { get; private set; }

        private int RowSize
        {
            get { return (this.Width * 3 + 3) / 4 * 4; }
        }

        internal int FrameSize
        {
            get { return this.RowSize * this.Height; }
        }

        public void AddFrame(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, this.Width, this.Height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var frame = new byte[this.FrameSize];
            for (int y = 0; y < this.Height; ++y)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, frame, (this.Height - 1 - y) * this.RowSize, this.RowSize);
            }
            bitmap.UnlockBits(data);

            this.manager.WriteFrame(frame);
        }
    }
}
