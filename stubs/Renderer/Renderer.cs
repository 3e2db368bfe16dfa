// Stand-in for the renderer: the main and replay windows as capture sources, the replay
// controller, the results window and the display manager. A window draws the scan image it shows,
// with the cine frame on screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Alsaren.Infrastructure.Media;
using Alsaren.Models.Base;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.IO;
using Alsaren.Stubs.Scanner;

namespace Alsaren.Stubs.Renderer
{
    public class NativeBitmap : INativeBitmap
    {
        public NativeBitmap(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }
    }

    public class BitmapImage : IBitmap
    {
        public BitmapImage(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    /// <summary>
    /// A window showing a probe manager's live visual. A window that is not shown captures nothing.
    /// </summary>
    public class ScanImageContainer : IScanImageContainer
    {
        private readonly string _title;
        private readonly IProbeManager _probeManager;

        public ScanImageContainer(string title, IProbeManager probeManager)
        {
            _title = title;
            _probeManager = probeManager;
        }

        public bool Shown { get; set; } = true;

        public bool Active { get; set; }

        private int _openSessions;

        /// <summary>
        /// The capture sessions started and not yet disposed.
        /// </summary>
        public int OpenSessions => _openSessions;

        public IDisposable StartCaptureSession()
        {
            Interlocked.Increment(ref _openSessions);
            return new Scope(() => Interlocked.Decrement(ref _openSessions));
        }

        public IDisposable CoerciveCaptureRegion(D3D9CaptureRegion region)
        {
            return new Scope();
        }

        public INativeBitmap Capture(D3D9CaptureRegion region)
        {
            return Shown ? new NativeBitmap(Draw()) : null;
        }

        public Bitmap Draw()
        {
            var visual = _probeManager.ScanImage.LiveVisual;
            var timestamp = (visual?.CinePlayer as CinePlayer)?.CurrentTimestamp ?? 0;
            var bitmap = new Bitmap(320, 240);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // The timestamp shows as the length of the top bar (20 px a second) and the place of
                // the disc; shapes only, as text drawing is not thread-safe in GDI+ under Mono.
                graphics.Clear(Color.Black);
                graphics.FillRectangle(Brushes.White, 0, 0, (int)(timestamp * 20) % 320, 6);
                graphics.FillEllipse(_title == "Replay" ? Brushes.SeaGreen : Brushes.Gray, 60 + (int)(timestamp * 10) % 200, 80, 60, 60);
            }

            return bitmap;
        }

        private class Scope : IDisposable
        {
            private Action _onDispose;

            public Scope(Action onDispose = null)
            {
                _onDispose = onDispose;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _onDispose, null)?.Invoke();
            }
        }
    }

    /// <summary>
    /// Replays a stored scan in its own window; the window is registered so that it can be
    /// captured by handle.
    /// </summary>
    public class ReplayController : IAsyncReplayController
    {
        private readonly ScanImageContainer _window;

        public ReplayController(ProbeManager probeManager)
        {
            ProbeManager = probeManager;
            _window = new ScanImageContainer("Replay", probeManager);
            WindowHandle = StandInWindows.Register(_window.Draw);
        }

        public IntPtr WindowHandle { get; }

        public IScanImageContainer RelayoutControl => _window;

        public IProbeManager ProbeManager { get; }

        public void Start(D3D9CaptureRegion region, bool loop, bool synchronous)
        {
        }

        public void Stop()
        {
        }

        public void PushAsyncStorageTask(IImageConverterFileInfo fileInfo)
        {
        }
    }

    /// <summary>
    /// The results window, blended in as a bar at the bottom of a capture.
    /// </summary>
    public class ResultsWindow : IRenderTargetBitmap
    {
    }

    public class DisplayManager : IDisplayManager
    {
        private readonly EventWaitHandle _mainSync = new ManualResetEvent(false);
        private readonly EventWaitHandle _replaySync = new ManualResetEvent(false);

        public MonitorInfoManager MonitorInfoManager { get; } = new MonitorInfoManager(new MonitorInfo(new Rectangle(0, 0, 1920, 1080)));

        public object DicomEncoder { get; } = new DicomEncoder();

        public IBitmap CreateBitmap(INativeBitmap nativeBitmap)
        {
            return (nativeBitmap as NativeBitmap)?.Bitmap == null ? null : new BitmapImage(((NativeBitmap)nativeBitmap).Bitmap);
        }

        public IBitmap BlendResultsWindow(IBitmap bitmap, IRenderTargetBitmap resultsWindow)
        {
            if (bitmap != null && resultsWindow is ResultsWindow)
            {
                using (var graphics = Graphics.FromImage(bitmap.Bitmap))
                {
                    graphics.FillRectangle(Brushes.Yellow, 0, bitmap.Bitmap.Height - 20, bitmap.Bitmap.Width / 2, 16);
                }
            }

            return bitmap;
        }

        public IEnumerable<EventWaitHandle> ResetD3DCaptureSyncHandle(bool isReplayWindow)
        {
            var handle = isReplayWindow ? _replaySync : _mainSync;
            handle.Reset();
            return new[] { handle };
        }

        public void AchieveDeviceIds(ref string deviceId, ref string deviceSerialNumber)
        {
            var hash = Math.Abs(Environment.MachineName.Aggregate(17, (h, c) => h * 31 + c));
            deviceId = "DEV" + hash.ToString("X8");
            deviceSerialNumber = "SN" + (hash % 1000000).ToString("D6");
        }
    }
}
