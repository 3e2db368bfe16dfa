using System.Collections.Concurrent;
using System.Drawing;

namespace Alsaren.Modules.IO.Remote.Examination
{
    internal class CaptureBitmaps
    {
        private readonly ConcurrentQueue<Bitmap> _captureImages;

        public int Count => _captureImages.Count;

        public CaptureBitmaps()
        {
            _captureImages = new ConcurrentQueue<Bitmap>();
        }

        public void AddImage(Bitmap bitmap)
        {
            _captureImages.Enqueue(bitmap);
        }

        public Bitmap? GetImage()
        {
            if (_captureImages.TryDequeue(out var bitmap))
            {
                return bitmap;
            }

            return null;
        }

        public void Clear()
        {
            var count = _captureImages.Count;
            for (int index = 0; index < count; index++)
            {
                _captureImages.TryDequeue(out var bitmap);
                bitmap?.Dispose();
            }
        }
    }
}
