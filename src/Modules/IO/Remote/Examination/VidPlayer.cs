/*
 * Plays back a recorded file frame by frame on a timer, decoding a screen stream and, when the
 * file carries one, a camera stream. The constructor opens the file, reads the optional camera
 * data from its extended bytes and sets the tick interval from the frame rate. Each tick decodes
 * the frame at the current index from both streams, raises the matching event and moves the index
 * on. Start and Pause only switch the timer, so playback resumes where it stopped. Dispose
 * releases the timer and both data sources.
 */
using System;
using System.Drawing.Imaging;
using System.Threading;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Codec;
using Alsaren.Infrastructure.Extensions;
using Bitmap = System.Drawing.Bitmap;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using ImageLockMode = System.Drawing.Imaging.ImageLockMode;
using Rectangle = System.Drawing.Rectangle;
using Timer = System.Timers.Timer;

namespace Alsaren.Modules.IO.Remote.Examination
{
    public class VidPlayer : IDisposable
    {
        #region vid 内容
        private AlsarenImageData _alsarenImageData;
        /// <summary>
        /// Null when the file has no camera data, which makes HasCameraData false and camera
        /// decoding a no-op.
        /// </summary>
        private AlsarenCameraExtendedData _cameraExtendedData;
        #endregion

        /// <summary>
        /// 播放计时器
        /// </summary>
        private Timer _playerTimer;
        private readonly AlsarenImageDecoder _screenDecoder;
        /// <summary>
        /// Each stream has its own decoder, so screen and camera frames are never decoded by the
        /// same instance.
        /// </summary>
        private readonly AlsarenImageDecoder _cameraDecoder;
        /// <summary>
        /// Index of the next frame to play, shared by both streams, so camera frames are read at
        /// the same positions as screen frames.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Holds 1 while a tick runs and 0 otherwise, set only through Interlocked.
        /// </summary>
        private int _ticking;
        private readonly int _screenImageCount;
        private bool _disposed;
        public bool HasCameraData => _cameraExtendedData != null;

        public event EventHandler<CaptureData> CameraDatasReceived;

        public event EventHandler<CaptureData> ScreenDatasReceived;

        public VidPlayer(string filePath)
        {
            _currentIndex = 0;
            _screenDecoder = new AlsarenImageDecoder();
            _cameraDecoder = new AlsarenImageDecoder();
            _alsarenImageData = new AlsarenImageData(filePath);
            _cameraExtendedData = AlsarenCameraExtendedData.FromBytes(_alsarenImageData.ExtendedData, filePath);
            var frameRate = _alsarenImageData.Probe.FrameRate;
            _screenImageCount = _alsarenImageData.ImageCount;
            _playerTimer = new Timer();
            // For example, a frame rate of 25 gives a 40 ms interval.
            _playerTimer.Interval = 1000d / frameRate;
            _playerTimer.Elapsed += OnElapsed;
        }


        private void OnElapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that comes while the previous one still runs is skipped, so frames play once
            // each and in order.
            if (Interlocked.Exchange(ref _ticking, 1) == 1)
            {
                return;
            }
            // With 100 images, index 100 exceeds 99, so playback wraps to 0 and pauses; this same
            // tick still plays frame 0 and leaves the index at 1.
            if (_currentIndex > _screenImageCount - 1)
            {
                _currentIndex = 0;
                this.Pause();
            }
            DecodeScreenImages(_currentIndex);
            DecodeCameraImages(_currentIndex);
            _currentIndex++;
            // Both decode methods catch their own exceptions, so this release is reached on every
            // tick that got past the guard.
            Interlocked.Exchange(ref _ticking, 0);
        }

        /// <summary>
        /// 解码屏幕图片
        /// </summary>
        /// <param name="index"></param>
        private void DecodeScreenImages(int index)
        {
            BitmapData data = null;
            Bitmap bitmap = null;
            try
            {
                var alsarenImage = _alsarenImageData.GetImage(index);
                bitmap = _screenDecoder.Decode(alsarenImage);
                // Scan0 is only valid until UnlockBits runs in the finally block, so subscribers
                // must copy the pixels during the event call.
                data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var captureData = new CaptureData(bitmap.Width, bitmap.Height, data.Scan0, bitmap.PixelFormat);
                this.ScreenDatasReceived?.Invoke(this, captureData);
            }
            catch (Exception ex)
            {
                // A failed frame is reported as null event data instead of being skipped silently.
                this.ScreenDatasReceived?.Invoke(this, null);
            }
            finally
            {
                // UnlockBits runs only if LockBits succeeded; a failure in GetImage or Decode
                // leaves data null.
                if (bitmap != null && data != null)
                {
                    bitmap.UnlockBits(data);
                }
                bitmap?.Dispose();
            }
            
        }

        /// <summary>
        /// 解码相机图片
        /// </summary>
        /// <param name="index"></param>
        private void DecodeCameraImages(int index)
        {
            BitmapData data = null;
            Bitmap bitmap = null;
            try
            {
                // Returning here still runs the finally block, which finds nothing to release.
                if (_cameraExtendedData == null)
                {
                    return;
                }
                var alsarenImage = _cameraExtendedData.GetImage(index);
                bitmap = _cameraDecoder.Decode(alsarenImage);
                data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var captureData = new CaptureData(bitmap.Width, bitmap.Height, data.Scan0, bitmap.PixelFormat);
                this.CameraDatasReceived?.Invoke(this, captureData);
            }
            catch (Exception ex)
            {
                this.CameraDatasReceived?.Invoke(this, null);
            }
            finally
            {
                if (bitmap != null && data != null)
                {
                    bitmap.UnlockBits(data);
                }
                bitmap?.Dispose();
            }
        }

        public void Start()
        {
            // The first frame is raised one interval after this call, not at once.
            _playerTimer.Start();
        }

        public void Pause()
        {
            // The index is kept, so a later Start continues from the next frame.
            _playerTimer.Stop();
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _playerTimer.Elapsed -= OnElapsed;
                _playerTimer.Stop();
                _playerTimer.Dispose();
                // Start and Pause must not be called after disposal, since the timer field is now
                // null.
                _playerTimer = null;
                if (_cameraExtendedData != null)
                {
                    _cameraExtendedData.Dispose();
                    _cameraExtendedData = null;
                }
                _alsarenImageData.Dispose();
                _alsarenImageData = null;
                _currentIndex = 0;
                _disposed = true;
            }
        }
    }
}
