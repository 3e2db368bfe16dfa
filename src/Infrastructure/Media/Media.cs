using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Alsaren.Infrastructure.Media
{
    /// <summary>
    /// A captured image; it owns its bitmap.
    /// </summary>
    public interface IBitmap : IDisposable
    {
        /// <summary>
        /// The IBitmap owns this bitmap and disposing it releases the bitmap, so holders must not
        /// dispose the bitmap themselves.
        /// </summary>
        Bitmap Bitmap { get; }
    }

    /// <summary>
    /// A capture as the renderer hands it out, before it becomes an IBitmap.
    /// </summary>
    public interface INativeBitmap
    {
    }

    public interface IRenderTargetBitmap
    {
    }

    public enum D3D9CaptureRegion
    {
        MainWindow
    }

    public interface ISnapshotSource
    {
        IDisposable StartCaptureSession();
    }

    public interface IScanImageContainer : ISnapshotSource
    {
        bool Active { set; }

        IDisposable CoerciveCaptureRegion(D3D9CaptureRegion region);

        INativeBitmap Capture(D3D9CaptureRegion region);
    }

    public class MonitorInfo
    {
        public MonitorInfo(Rectangle bounds)
        {
            Bounds = bounds;
        }

        public Rectangle Bounds { get; }
    }

    public class MonitorInfoManager
    {
        public MonitorInfoManager(MonitorInfo primaryMonitor)
        {
            PrimaryMonitor = primaryMonitor;
        }

        public MonitorInfo PrimaryMonitor { get; }
    }

    public interface IDisplayManager
    {
        MonitorInfoManager MonitorInfoManager { get; }

        /// <summary>
        /// The program's encoder of captures (a DicomEncoder).
        /// </summary>
        object DicomEncoder { get; }

        IBitmap CreateBitmap(INativeBitmap nativeBitmap);

        IBitmap BlendResultsWindow(IBitmap bitmap, IRenderTargetBitmap resultsWindow);

        IEnumerable<EventWaitHandle> ResetD3DCaptureSyncHandle(bool isReplayWindow);

        /// <summary>
        /// Both arguments are passed by ref: callers pass variables whose current values reach the
        /// method and may be replaced.
        /// </summary>
        void AchieveDeviceIds(ref string deviceId, ref string deviceSerialNumber);
    }
}
