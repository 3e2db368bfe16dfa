// Stands in for the cloud SDK's live-video feature and its pushers: camera preview through the
// camera stand-in, pushing started by the in-process CloudServer.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using AForge.Video;
using AForge.Video.DirectShow;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Push.Configuration
{
    public enum ResolutionMode { HD1080P, HD720P, SD480P, SD360P }

    public enum PushDataSourceType { Screen, Camera }

    public enum LiveStates { Idle, Pushing, Stopped }

    public class VideoFrameData
    {
        public VideoFrameData(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Data { get; }
    }

    public class RtcPusher
    {
        private readonly int _screenWidth, _screenHeight;
        private readonly Action<LiveStates> _updateState;
        private readonly Action<int, int> _onLiveStart;
        private readonly Action _onLiveStop;

        public RtcPusher(uint roomId, string terminalId, string userSign, int screenWidth, int screenHeight, ResolutionMode mode,
            PushDataSourceType sourceType, Action<LiveStates> updateState, IntPtr windowHandle, Action<int, int> onLiveStart, Action onLiveStop)
        {
            _screenWidth = screenWidth;
            _screenHeight = screenHeight;
            _updateState = updateState;
            _onLiveStart = onLiveStart;
            _onLiveStop = onLiveStop;
        }

        public void Start()
        {
            _updateState?.Invoke(LiveStates.Pushing);
            _onLiveStart?.Invoke(_screenWidth, _screenHeight);
        }

        public void Stop()
        {
            _updateState?.Invoke(LiveStates.Stopped);
            _onLiveStop?.Invoke();
        }
    }

    public class RtmpPusher
    {
        private readonly Action<LiveStates> _updateState;

        public RtmpPusher(Action<LiveStates> updateState)
        {
            _updateState = updateState;
        }

        public void Start() => _updateState?.Invoke(LiveStates.Pushing);

        public void Stop() => _updateState?.Invoke(LiveStates.Stopped);
    }
}

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public class LiveVideoInfo
    {
        public LiveVideoInfo(Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, RtcPusher> createRtcPusher,
            Func<Action<LiveStates>, RtmpPusher> createRtmpPusher)
        {
            CreateRtcPusher = createRtcPusher;
            CreateRtmpPusher = createRtmpPusher;
        }

        internal Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, RtcPusher> CreateRtcPusher { get; }
        internal Func<Action<LiveStates>, RtmpPusher> CreateRtmpPusher { get; }
    }

    public interface ILiveVideo : IDisposable
    {
        event EventHandler<VideoFrameData> PreviewCameraCapured;
        event EventHandler<bool> LiveProtocolChanged;
        bool IsPushOnce { get; }
        void StartSpeedTest();
        void ChangeCameraSettings(bool enableCamera, string deviceId, string deviceSerialNumber, bool showPreviewImage, ResolutionMode mode,
            bool enableLiveVideo, bool isMute, string dongleId, string terminalType, string processorId, string osVersion);
        bool GetIsLiveRtcProtocol();
    }

    internal class LiveVideoFeature : ILiveVideo
    {
        private static readonly int[] ModeHeights = { 1080, 720, 480, 360 };
        private readonly object _locker = new object();
        private readonly CloudTerminal _terminal;
        private readonly LiveVideoInfo _info;
        private VideoCaptureDevice _camera;
        private ResolutionMode _mode = ResolutionMode.HD720P;
        private bool _cameraEnabled, _rtc;
        private Action _stopPusher;

        public LiveVideoFeature(CloudTerminal terminal, LiveVideoInfo info)
        {
            _terminal = terminal;
            _info = info;
        }

        public event EventHandler<VideoFrameData> PreviewCameraCapured;
        public event EventHandler<bool> LiveProtocolChanged;

        public bool IsPushOnce { get; private set; }

        public bool GetIsLiveRtcProtocol() => _rtc;

        public void StartSpeedTest()
        {
            lock (CloudServer.Lock)
            {
                CloudServer.SpeedTests++;
            }
        }

        public void ChangeCameraSettings(bool enableCamera, string deviceId, string deviceSerialNumber, bool showPreviewImage, ResolutionMode mode,
            bool enableLiveVideo, bool isMute, string dongleId, string terminalType, string processorId, string osVersion)
        {
            lock (_locker)
            {
                _mode = mode;
                _cameraEnabled = enableCamera;
                StopCamera();
                if (enableCamera && showPreviewImage)
                {
                    var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                    if (devices.Count > 0)
                    {
                        _camera = new VideoCaptureDevice(devices[0].MonikerString);
                        _camera.VideoResolution = _camera.VideoCapabilities.Where(c => c.FrameSize.Height <= ModeHeights[(int)mode])
                            .OrderByDescending(c => c.FrameSize.Height).FirstOrDefault();
                        _camera.NewFrame += OnNewFrame;
                        _camera.Start();
                    }
                }
            }
        }

        internal void StartPush(bool rtc)
        {
            bool changed;
            lock (_locker)
            {
                if (_info == null)
                {
                    return;
                }

                _stopPusher?.Invoke();
                changed = rtc != _rtc;
                _rtc = rtc;
                if (rtc)
                {
                    var roomId = Convert.ToUInt32(CloudServer.Hash("room:" + _terminal.UniqueId).Substring(0, 8), 16);
                    var source = _cameraEnabled ? PushDataSourceType.Camera : PushDataSourceType.Screen;
                    var pusher = _info.CreateRtcPusher(roomId, _terminal.UniqueId, CloudServer.Hash("sign:" + roomId), _mode, source, OnLiveState);
                    pusher.Start();
                    _stopPusher = pusher.Stop;
                }
                else
                {
                    var pusher = _info.CreateRtmpPusher(OnLiveState);
                    pusher.Start();
                    _stopPusher = pusher.Stop;
                }

                IsPushOnce = true;
            }

            if (changed)
            {
                LiveProtocolChanged?.Invoke(this, rtc);
            }
        }

        internal void StopPush()
        {
            lock (_locker)
            {
                _stopPusher?.Invoke();
                _stopPusher = null;
            }
        }

        public void Dispose()
        {
            lock (_locker)
            {
                StopCamera();
            }

            StopPush();
        }

        private void StopCamera()
        {
            if (_camera != null)
            {
                _camera.NewFrame -= OnNewFrame;
                _camera.SignalToStop();
                _camera.WaitForStop();
                _camera = null;
            }
        }

        private void OnLiveState(LiveStates state)
        {
            CloudServer.LiveState = state;
        }

        private void OnNewFrame(object sender, NewFrameEventArgs e)
        {
            var frame = e.Frame;
            var bits = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var data = new byte[bits.Stride * frame.Height];
            Marshal.Copy(bits.Scan0, data, 0, data.Length);
            frame.UnlockBits(bits);
            PreviewCameraCapured?.Invoke(this, new VideoFrameData(frame.Width, frame.Height, data));
        }
    }
}
