using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Timers;
using AForge.Video;
using AForge.Video.DirectShow;
using Timer = System.Timers.Timer;
using Alsaren.DataManager.Memory;
using Alsaren.Infrastructure;

namespace Alsaren.Modules.IO.Remote.Examination
{
    /// <summary>
    /// 截图工具
    /// </summary>
    internal class CaptureCameraImagesUtility : ICaptureImagesUtility, IDisposable
    {
        #region Private Fields

        private readonly object _currentBitmapLocker = new object();
        private readonly object _cameraLocker = new object();
        private VideoCaptureDevice? _videoSource;
        private Bitmap? _currentBitmap;
        private Rectangle _rect;
        private bool _captureEnable;
        private Timer? _detectTimer;
        private List<string> _monikerStringList = new List<string>();
        private CameraQuality _quality;
        private bool _enableCamera;
        private bool _qualityHasChanged;
        private int _currentImageCount;
        private string? _currentMonikerString;
        private bool _hasReceiveFrame;

        #endregion Private Fields

        #region Public Constructors

        public CaptureCameraImagesUtility(bool enableCamera, CameraQuality quality)
        {
            _enableCamera = enableCamera;
            _quality = quality;
            IsCapturing = false;
            CaptureImages = new CaptureBitmaps();
            InitCamera();
            StartDetectTimer();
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

        private void CheckDevice()
        {
            if (_captureEnable == false && _qualityHasChanged)
            {
                StopCaptureCamera();
                _qualityHasChanged = false;
            }

            InitCamera();
        }

        private void InitCamera()
        {
            if (_videoSource == null && _enableCamera)
            {
                try
                {
                    var videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                    UpdateActiveCameras(videoDevices);
                    if (videoDevices.Count > 0)
                    {
                        _hasReceiveFrame = false;
                        _currentMonikerString = videoDevices[0].MonikerString;
                        _videoSource = new VideoCaptureDevice(_currentMonikerString);
                        var capability = GetVideoResolution(_quality, _videoSource.VideoCapabilities);
                        _videoSource.VideoResolution = capability;

                        StartCaptureCamera();
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Init Camera Error:{ex}");
                    SwitchCamera();
                }
            }
        }

        private void UpdateActiveCameras(FilterInfoCollection videoDevices)
        {
            _monikerStringList.Clear();
            foreach (FilterInfo device in videoDevices)
            {
                _monikerStringList.Add(device.MonikerString);
            }
        }

        public void Start()
        {
            GetFrameReceived();
            CaptureImages.Clear();
            _captureEnable = true;
        }

        public void Stop()
        {
           _captureEnable = false;
        }

        public int GetFrameReceived()
        {
            return Interlocked.Exchange(ref _currentImageCount, 0);
        }

        public void UpdateSetting(params object[] objs)
        {
            if (objs.Length == 2)
            {
                _enableCamera = (bool)objs[0];
                CameraQuality quality = (CameraQuality)objs[1];
                _qualityHasChanged = _quality != quality;
                _quality = quality;
                if (_enableCamera)
                {
                    CheckDevice();
                }
                else
                {
                    AccidentalStop();
                }
            }
        }

        private void AccidentalStop()
        {
            StopCaptureCamera();
            CaptureDataReceived?.Invoke(this, null);
            CaptureImages.Clear();
        }

        private void StartCaptureCamera()
        {
            // The detect timer and a settings change can start or stop the camera at the same
            // time; one lock keeps each check and its start or stop together.
            lock (_cameraLocker)
            {
                if (IsCapturing == false && _videoSource != null)
                {
                    _count = 0;
                    CaptureImages.Clear();
                    IsCapturing = true;
                    _videoSource.NewFrame += OnNewFrame;

                    _videoSource.Start();
                    Logger.ForceWriteLine("Start Camera Capture");
                }
            }
        }

        private void StopCaptureCamera()
        {
            lock (_cameraLocker)
            {
                if (IsCapturing && _videoSource != null)
                {
                    _videoSource.NewFrame -= OnNewFrame;
                    _videoSource.SignalToStop();
                    _videoSource.WaitForStop();
                    _videoSource = null;
                    IsCapturing = false;
                    Logger.ForceWriteLine("Stop Camera Capture");
                }
            }
        }

        private void StartDetectTimer()
        {
            if (_detectTimer == null && _enableCamera)
            {
                _detectTimer = new Timer();
                _detectTimer.Interval = 4000d;
                _detectTimer.Elapsed += OnDetectVideoDevice;
                _detectTimer.Start();
            }
        }

        private void StopDetectTimer()
        {
            if (_detectTimer != null)
            {
                _detectTimer.Stop();
                _detectTimer.Elapsed -= OnDetectVideoDevice;
                _detectTimer = null;
            }
        }

        private void OnDetectVideoDevice(object? sender, ElapsedEventArgs e)
        {
            if (_hasReceiveFrame == false)
            {
                Logger.ForceWriteLine("Start camera error,stop it");
                AccidentalStop();
            }

            var videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (videoDevices.Count <= 0 && _videoSource != null)
            {
                AccidentalStop();
                return;
            }
            if (videoDevices.Count > 0 && _videoSource != null)
            {
                bool hasCurrentCamera = false;
                foreach (var videoDevice in videoDevices)
                {
                    if (string.Equals(((FilterInfo)videoDevice).MonikerString, _currentMonikerString))
                    {
                        hasCurrentCamera = true;
                        break;
                    }
                }

                if (hasCurrentCamera == false && _captureEnable == false)
                {
                    Switch(videoDevices);
                }
                if (hasCurrentCamera == false && _captureEnable)
                {
                    AccidentalStop();
                    return;
                }
            }
            else if (_captureEnable == false)
            {
                InitCamera();
            }
        }

        public void SwitchCamera()
        {
            if (_captureEnable)
            {
                return;
            }
            var videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            Logger.ForceWriteLine($"Camera Count:{videoDevices.Count}");
            if (videoDevices.Count >= 2)
            {
                Switch(videoDevices);
            }
        }

        private void Switch(FilterInfoCollection videoDevices)
        {
            try
            {
                UpdateActiveCameras(videoDevices);
                StopCaptureCamera();
                if (_monikerStringList.Contains(_currentMonikerString) == false)
                {
                    _currentMonikerString = _monikerStringList[0];
                }
                else
                {
                    var indexOf = _monikerStringList.IndexOf(_currentMonikerString);
                    if (indexOf < _monikerStringList.Count - 1)
                    {
                        _currentMonikerString = _monikerStringList[indexOf + 1];
                    }
                    else
                    {
                        _currentMonikerString = _monikerStringList[0];
                    }
                }

                _hasReceiveFrame = false;
                _videoSource = new VideoCaptureDevice(_currentMonikerString);
                var capability = GetVideoResolution(_quality, _videoSource.VideoCapabilities);
                _videoSource.VideoResolution = capability;
                StartCaptureCamera();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Switch Camera error:{ex}");
            }
        }

        private VideoCapabilities GetVideoResolution(CameraQuality quality, VideoCapabilities[] capabilities)
        {
            var temp = capabilities.Where(c => c.FrameSize.Width < 700).OrderByDescending(c => c.FrameSize.Width).ThenByDescending(c => c.FrameSize.Height).ToList();
            if (temp.Count >= 3)
            {
                if (quality == CameraQuality.High)
                {
                    return temp[0];
                }
                else if (quality == CameraQuality.Medium)
                {
                    var index = (int)Math.Floor(temp.Count * 1.0f / 2.0f);
                    return temp[index];
                }
                else
                {
                    return temp.LastOrDefault();
                }
            }
            else if (temp.Count == 2)
            {
                if (quality == CameraQuality.High)
                {
                    return temp[0];
                }
                else
                {
                    return temp[1];
                }
            }
            else
            {
                return temp.FirstOrDefault();
            }
        }

        public void AddImage()
        {
            lock (_currentBitmapLocker)
            {
                if (_currentBitmap != null)
                {
                    CaptureImages.AddImage(new Bitmap(_currentBitmap));
                    Interlocked.Increment(ref _currentImageCount);
                }
            }
        }

        private int _count;

        private void OnNewFrame(object? sender, NewFrameEventArgs e)
        {
            if (_hasReceiveFrame == false)
            {
                _hasReceiveFrame = true;
            }
            if (_count > 0)
            {
                _count = 0;
                return;
            }
            else
            {
                _count++;
            }

            BitmapData? srcData = null;
            try
            {
                srcData = e.Frame.LockBits(new Rectangle(0, 0, e.Frame.Width, e.Frame.Height), ImageLockMode.ReadOnly,
                    e.Frame.PixelFormat);
                if (_captureEnable)
                {
                    CopyBitmap(srcData, e.Frame.Width, e.Frame.Height, e.Frame.PixelFormat);
                }

                CaptureDataReceived?.Invoke(this, new CaptureData(e.Frame.Width, e.Frame.Height, srcData.Scan0, e.Frame.PixelFormat));
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Receive Camera Data Error:{ex}");
            }
            finally
            {
                if (srcData != null)
                {
                    e.Frame.UnlockBits(srcData);
                }
            }
        }

        private void CopyBitmap(BitmapData sourceData, int width, int height, PixelFormat framePixelFormat)
        {
            lock (_currentBitmapLocker)
            {
                if (_currentBitmap != null)
                {
                    if (_currentBitmap.Width != width || _currentBitmap.Height != height)
                    {
                        _currentBitmap.Dispose();
                        _currentBitmap = null;
                    }
                }
                if (_currentBitmap == null)
                {
                    _currentBitmap = new Bitmap(width, height, framePixelFormat);
                    _rect = new Rectangle(0, 0, width, height);
                }
                BitmapData? desData = null;
                try
                {
                    desData = _currentBitmap.LockBits(_rect, ImageLockMode.WriteOnly, framePixelFormat);
                    NativeMemory.CopyMemory(desData.Scan0, sourceData.Scan0, (uint)(sourceData.Stride * sourceData.Height));
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Copy Camera Data Error:{ex}");
                }
                finally
                {
                    if (desData != null)
                    {
                        _currentBitmap.UnlockBits(desData);
                    }
                }
            }
        }

        #endregion Private Methods

        public void Dispose()
        {
            StopCaptureCamera();
            StopDetectTimer();
            CaptureImages.Clear();
            CaptureDataReceived?.Invoke(this, null);
            _currentImageCount = 0;
            _currentBitmap?.Dispose();
        }
    }
}
