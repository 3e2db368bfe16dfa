// Replacement for the vid codec's image encoder/decoder: frames are scaled and stored as JPEG.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Alsaren.vCloud.Common.Vid2.Codec
{
    public class AlsarenImageEncoder
    {
        private readonly float _scaleX;
        private readonly float _scaleY;

        public AlsarenImageEncoder(float scaleX, float scaleY)
        {
            _scaleX = scaleX;
            _scaleY = scaleY;
        }

        /// <summary>
        /// Reads the pixels as 32-bit ARGB (GDI+ cannot draw some formats directly), draws them at
        /// the scaled size (at least 1 px) and JPEG-encodes the result.
        /// </summary>
        public AlsarenImage Encode(Bitmap bitmap)
        {
            var width = Math.Max(1, (int)Math.Round(bitmap.Width * _scaleX));
            var height = Math.Max(1, (int)Math.Round(bitmap.Height * _scaleY));
            var pixels = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                using (var source = new Bitmap(bitmap.Width, bitmap.Height, pixels.Stride, PixelFormat.Format32bppArgb, pixels.Scan0))
                using (var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (var ms = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(scaled))
                    {
                        g.DrawImage(source, 0, 0, width, height);
                    }
                    scaled.Save(ms, ImageFormat.Jpeg);
                    return new AlsarenImage(ms.ToArray());
                }
            }
            finally
            {
                bitmap.UnlockBits(pixels);
            }
        }
    }

    public class AlsarenImageDecoder
    {
        /// <summary>Returns a new 32-bit ARGB bitmap that the caller disposes.</summary>
        public Bitmap Decode(AlsarenImage image)
        {
            using (var ms = new MemoryStream(image.Data))
            using (var jpeg = new Bitmap(ms))
            {
                return new Bitmap(jpeg);
            }
        }
    }
}
