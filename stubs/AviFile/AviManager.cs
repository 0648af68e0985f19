// Stand-in for the AviFile library, a wrapper over Windows' Video for Windows (avifil32).
// It writes one video stream into a RIFF 'AVI ' file, frame by frame as they come.
// It has no codecs: frames are stored uncompressed (24-bit BI_RGB) whatever isCompressed says,
// and the file is always created anew whatever open says.
namespace AviFile
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;

    public class AviManager
    {
        private const int HDRL_SIZE = 192;// 'hdrl', avih (8 + 56), LIST strl (12 + STRL_SIZE - 4)
        private const int STRL_SIZE = 116;// 'strl', strh (8 + 56), strf (8 + 40)
        private const int MOVI_FOURCC = 220;// where 'movi' stands: RIFF (12), LIST hdrl (8 + HDRL_SIZE), LIST movi (8)
        private const int AVIF_HASINDEX = 0x10;
        private const int AVIIF_KEYFRAME = 0x10;

        private BinaryWriter writer;
        private VideoStream stream;
        private List<int> frameOffsets = new List<int>();

        public AviManager(string fileName, bool open)
        {
            this.writer = new BinaryWriter(new FileStream(fileName, FileMode.Create));
        }

        public VideoStream AddVideoStream(bool isCompressed, double frameRate, Bitmap firstFrame)
        {
            // In this stub a second call replaces the stream and seeks back over frames already
            // written, so the file only ever holds one stream; the AviFile library keeps each
            // added stream.
            this.stream = new VideoStream(this, frameRate, firstFrame.Width, firstFrame.Height);
            // the headers are written by Close, once the sizes and counts are known
            this.writer.Seek(MOVI_FOURCC + 4, SeekOrigin.Begin);
            this.stream.AddFrame(firstFrame);
            return this.stream;
        }

        public void Close()
        {
            int frames = this.frameOffsets.Count;
            int frameSize = this.stream.FrameSize;
            int width = this.stream.Width;
            int height = this.stream.Height;
            double frameRate = this.stream.FrameRate;
            int moviEnd = (int)this.writer.BaseStream.Position;

            this.WriteChunkHeader("idx1", frames * 16);
            foreach (int offset in this.frameOffsets)
            {
                this.WriteFourCC("00db");
                this.writer.Write(AVIIF_KEYFRAME);
                this.writer.Write(offset - MOVI_FOURCC);
                this.writer.Write(frameSize);
            }
            int fileEnd = (int)this.writer.BaseStream.Position;

            this.writer.Seek(0, SeekOrigin.Begin);
            this.WriteList("RIFF", fileEnd - 8, "AVI ");
            this.WriteList("LIST", HDRL_SIZE, "hdrl");

            this.WriteChunkHeader("avih", 56);
            this.writer.Write((int)Math.Round(1000000 / frameRate));// microseconds per frame
            this.writer.Write((int)Math.Ceiling(frameSize * frameRate));// max bytes per second
            this.writer.Write(0);// padding granularity
            this.writer.Write(AVIF_HASINDEX);
            this.writer.Write(frames);
            this.writer.Write(0);// initial frames
            this.writer.Write(1);// streams
            this.writer.Write(frameSize);// suggested buffer size
            this.writer.Write(width);
            this.writer.Write(height);
            this.writer.Write(new byte[16]);// reserved

            this.WriteList("LIST", STRL_SIZE, "strl");
            this.WriteChunkHeader("strh", 56);
            this.WriteFourCC("vids");
            this.WriteFourCC("DIB ");
            this.writer.Write(0);// flags
            this.writer.Write(0);// priority and language
            this.writer.Write(0);// initial frames
            this.writer.Write(1000);// scale: the rate is counted in 1/1000 frames a second
            this.writer.Write((int)Math.Round(frameRate * 1000));
            this.writer.Write(0);// start
            this.writer.Write(frames);// length
            this.writer.Write(frameSize);// suggested buffer size
            this.writer.Write(-1);// quality: default
            this.writer.Write(0);// sample size
            this.writer.Write((short)0);// frame rectangle: left, top, right, bottom
            this.writer.Write((short)0);
            this.writer.Write((short)width);
            this.writer.Write((short)height);

            this.WriteChunkHeader("strf", 40);// BITMAPINFOHEADER
            this.writer.Write(40);
            this.writer.Write(width);
            this.writer.Write(height);// positive: rows go bottom-up
            this.writer.Write((short)1);// planes
            this.writer.Write((short)24);// bits per pixel
            this.writer.Write(0);// BI_RGB
            this.writer.Write(frameSize);
            this.writer.Write(new byte[16]);// pixels per metre, colours used and important

            this.WriteList("LIST", moviEnd - MOVI_FOURCC, "movi");
            this.writer.Close();
        }

        internal void WriteFrame(byte[] frame)
        {
            this.frameOffsets.Add((int)this.writer.BaseStream.Position);
            this.WriteChunkHeader("00db", frame.Length);
            this.writer.Write(frame);
        }

        private void WriteFourCC(string fourCC)
        {
            this.writer.Write(Encoding.ASCII.GetBytes(fourCC));
        }

        private void WriteChunkHeader(string fourCC, int size)
        {
            this.WriteFourCC(fourCC);
            this.writer.Write(size);
        }

        private void WriteList(string fourCC, int size, string type)
        {
            this.WriteChunkHeader(fourCC, size);
            this.WriteFourCC(type);
        }
    }
}
