using System.Drawing.Imaging;
using System.IO;
using Alsaren.Infrastructure.Media;
using Alsaren.Models.IO.Storage.Vid;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Codec;

namespace Alsaren.Models.IO
{
    /// <summary>
    /// Encodes the display's captures into stored images.
    /// </summary>
    public class DicomEncoder : IVidEncoder
    {
        public AlsarenImage Encode(AlsarenImageEncoder encoder, IBitmap bitmap)
        {
            return encoder.Encode(bitmap.Bitmap);
        }

        public AlsarenImage Encode(AlsarenImageEncoder encoder, IBitmap bitmap, bool newBitmapWhenDefaultScale)
        {
            return Encode(encoder, bitmap);
        }

        /// <summary>
        /// Writes the DICOM image's first frame to the stream as a PNG preview.
        /// </summary>
        public void SaveBitmapSource(Dicom.Imaging.DicomImage image, Stream stream)
        {
            using (var bitmap = image.RenderImage(0))
            {
                bitmap.Save(stream, ImageFormat.Png);
            }
        }
    }
}
