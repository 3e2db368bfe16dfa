// Stands in for the AForge.Video / AForge.Video.DirectShow camera library:
// two virtual cameras that draw synthetic frames on a background thread.
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Alsaren.Infrastructure;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; }
    }
}

namespace AForge.Video.DirectShow
{
    using AForge.Video;

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        internal FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; }

        public string MonikerString { get; }
    }

    public class FilterInfoCollection : CollectionBase
    {
        internal static readonly string[] Names = { "Stand-in Camera A", "Stand-in Camera B" };

        internal static readonly string[] Monikers = { @"@device:pnp:\\?\standin#camera0", @"@device:pnp:\\?\standin#camera1" };

        internal static readonly Size[][] Sizes =
        {
            new[] { new Size(1280, 720), new Size(640, 480), new Size(320, 240), new Size(160, 120) },
            new[] { new Size(1920, 1080), new Size(800, 600), new Size(640, 360), new Size(352, 288), new Size(176, 144) },
        };

        public FilterInfoCollection(Guid category)
        {
            // Only the video-input category yields devices here, always the same two virtual
            // cameras with fixed size lists; AForge lists the devices actually installed for any
            // category.
            if (category == FilterCategory.VideoInputDevice)
            {
                for (int i = 0; i < Names.Length; i++)
                {
                    InnerList.Add(new FilterInfo(Names[i], Monikers[i]));
                }
            }
        }

        public FilterInfo this[int index] => (FilterInfo)InnerList[index];
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(Size frameSize)
        {
            FrameSize = frameSize;
        }

        public Size FrameSize { get; }
    }

    public class VideoCaptureDevice
    {
        private readonly int _index;
        private Thread _thread;
        private ManualResetEvent _stopEvent;

        public VideoCaptureDevice(string moniker)
        {
            _index = Array.IndexOf(FilterInfoCollection.Monikers, moniker);
            if (_index < 0)
            {
                throw new ArgumentException("No video device with moniker " + moniker);
            }
            VideoCapabilities = Array.ConvertAll(FilterInfoCollection.Sizes[_index], s => new VideoCapabilities(s));
        }

        public event NewFrameEventHandler NewFrame;

        public VideoCapabilities[] VideoCapabilities { get; }

        public VideoCapabilities VideoResolution { get; set; }

        public bool IsRunning => _thread != null && _thread.IsAlive;

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            _stopEvent = new ManualResetEvent(false);
            _thread = new Thread(Run) { IsBackground = true, Name = FilterInfoCollection.Names[_index] };
            _thread.Start(_stopEvent);
        }

        public void SignalToStop()
        {
            _stopEvent?.Set();
        }

        public void WaitForStop()
        {
            Thread thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
                _thread = null;
            }
        }

        /// <summary>
        /// Frames come at a fixed pace of about 15 a second (a 66 ms wait less the drawing time, at
        /// least 1 ms), not at a rate set by a real device.
        /// </summary>
        private void Run(object stopEvent)
        {
            Size size = (VideoResolution ?? VideoCapabilities[0]).FrameSize;
            Stopwatch clock = new Stopwatch();
            int frame = 0;
            do
            {
                clock.Restart();
                using (Bitmap bitmap = Draw(size, frame++))
                {
                    try
                    {
                        NewFrame?.Invoke(this, new NewFrameEventArgs(bitmap));
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError("Stand-in camera frame handler error: " + ex);
                    }
                }
            }
            while (!((ManualResetEvent)stopEvent).WaitOne((int)Math.Max(1, 1000 / 15 - clock.ElapsedMilliseconds)));
        }

        private Bitmap Draw(Size size, int frame)
        {
            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Shapes only: text drawing is not thread-safe in GDI+ under Mono.
                g.Clear(_index == 0 ? Color.DarkSlateBlue : Color.DarkOliveGreen);
                int mark = Math.Max(4, size.Height / 8);
                int x = frame * 6 % Math.Max(1, size.Width - mark);
                g.FillEllipse(Brushes.OrangeRed, x, (size.Height - mark) / 2, mark, mark);
            }
            return bitmap;
        }
    }
}
