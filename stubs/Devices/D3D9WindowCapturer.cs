// Stands in for the cloud SDK's Direct3D 9 window capturer: grabs the registered
// stand-in windows (StandInWindows) about 25 times a second as 32bpp BGRA frames.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.Stubs;

namespace Alsaren.vCloud.Terminal
{
    public class CaptureDataEventArgs : EventArgs
    {
        public CaptureDataEventArgs(IntPtr windowHandle, int width, int height, IntPtr data)
        {
            WindowHandle = windowHandle;
            Width = width;
            Height = height;
            Data = data;
        }

        public IntPtr WindowHandle { get; }

        public int Width { get; }

        public int Height { get; }

        /// <summary>
        /// Tightly packed BGRA rows (Width * 4 bytes each), valid only while the event runs.
        /// </summary>
        public IntPtr Data { get; }
    }

    public static class D3D9WindowCapturer
    {
        private static readonly List<IntPtr> Windows = new List<IntPtr>();
        private static Timer _timer;
        private static int _busy;

        public static event EventHandler<CaptureDataEventArgs> Captured;

        public static void RegisterWindow(IntPtr hwnd)
        {
            lock (Windows)
            {
                if (!Windows.Contains(hwnd))
                {
                    Windows.Add(hwnd);
                }
            }
        }

        public static void UnRegisterWindow(IntPtr hwnd)
        {
            lock (Windows)
            {
                Windows.Remove(hwnd);
            }
        }

        public static void Start()
        {
            lock (Windows)
            {
                if (_timer == null)
                {
                    _timer = new Timer(OnTick, null, 0, 40);
                }
            }
        }

        public static void Stop()
        {
            lock (Windows)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private static void OnTick(object state)
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                return;
            }
            try
            {
                IntPtr[] windows;
                lock (Windows)
                {
                    windows = Windows.ToArray();
                }
                foreach (IntPtr hwnd in windows)
                {
                    using (Bitmap frame = StandInWindows.Render(hwnd))
                    {
                        if (frame != null)
                        {
                            Raise(hwnd, frame);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Stand-in window capture error: " + ex);
            }
            finally
            {
                _busy = 0;
            }
        }

        private static void Raise(IntPtr hwnd, Bitmap frame)
        {
            BitmapData data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                Captured?.Invoke(null, new CaptureDataEventArgs(hwnd, frame.Width, frame.Height, data.Scan0));
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }
    }
}
