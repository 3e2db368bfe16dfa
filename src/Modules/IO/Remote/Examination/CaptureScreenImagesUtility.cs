using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.vCloud.Terminal;

namespace Alsaren.Modules.IO.Remote.Examination
{
    /// <summary>
    /// 截屏工具
    /// </summary>
    internal class CaptureScreenImagesUtility : ICaptureImagesUtility, IDisposable
    {
        #region Private Fields

        private readonly object _currentBitmapLocker = new object();
        private int _currentWidth;
        private int _currentHeight;
        private int _currentImageCount;
        private nint _handle;
        private byte[] _currentImageArray = new byte[0];

        #endregion Private Fields

        #region Public Constructors

        public CaptureScreenImagesUtility(nint handle)
        {
            _handle = handle;
            CaptureImages = new CaptureBitmaps();
        }

        #endregion Public Constructors

        #region Public Events

        public event EventHandler<CaptureData>? CaptureDataReceived;

        #endregion Public Events

        #region Public Properties

        public bool IsCapturing { get; private set; }

        public CaptureBitmaps CaptureImages { get; }

        #endregion Public Properties

        #region Private Methods

        private void OnCaptured(object sender, CaptureDataEventArgs e)
        {
            if (e.WindowHandle != _handle)
            {
                return;
            }

            lock (_currentBitmapLocker)
            {
                int length = e.Width * e.Height * 4;
                if (_currentWidth != e.Width || _currentHeight != e.Height)
                {
                    _currentWidth = e.Width;
                    _currentHeight = e.Height;
                    Array.Resize(ref _currentImageArray, length);
                }
                Marshal.Copy(e.Data, _currentImageArray, 0, length);
            }
        }

        public void AddImage()
        {
            if (_currentWidth == 0 || _currentHeight == 0)
            {
                return;
            }

            BitmapData? data = null;
            Bitmap? bitmap = null;
            try
            {
                // The bitmap is made under the same lock as the copy, so a resized capture cannot
                // change the size in between.
                lock (_currentBitmapLocker)
                {
                    bitmap = new Bitmap(_currentWidth, _currentHeight, PixelFormat.Format32bppRgb);
                    data = bitmap.LockBits(new Rectangle(0, 0, _currentWidth, _currentHeight),
                       ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    Marshal.Copy(_currentImageArray, 0, data.Scan0, _currentImageArray.Length);
                }

                // The bits are unlocked before the bitmap is queued, as the encoder thread may take
                // it at once; the finally block unlocks them only when the copy failed.
                bitmap.UnlockBits(data);
                data = null;
                CaptureImages.AddImage(bitmap);
                Interlocked.Increment(ref _currentImageCount);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Copy Screen Data Error:{ex}");
            }
            finally
            {
                if (data != null && bitmap != null)
                {
                    bitmap.UnlockBits(data);
                }
            }
        }

        public void Start()
        {
            if (IsCapturing == false)
            {
                _currentWidth = 0;
                _currentHeight = 0;
                CaptureImages.Clear();
                IsCapturing = true;
                D3D9WindowCapturer.RegisterWindow(_handle);
                D3D9WindowCapturer.Captured += OnCaptured;
                D3D9WindowCapturer.Start();
            }
        }

        public void Stop()
        {
            if (IsCapturing)
            {
                IsCapturing = false;
                D3D9WindowCapturer.Captured -= OnCaptured;
                D3D9WindowCapturer.UnRegisterWindow(_handle);
                D3D9WindowCapturer.Stop();
            }
        }

        public int GetFrameReceived()
        {
            return Interlocked.Exchange(ref _currentImageCount, 0);
        }

        public void UpdateSetting(params object[] param)
        {
        }

        #endregion Private Methods

        public void Dispose()
        {
            Stop();
            CaptureImages.Clear();
            IsCapturing = false;
            _currentImageCount = 0;
        }
    }
}
