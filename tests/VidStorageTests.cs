using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Clipboard.ImageLocation;
using Alsaren.Models.Base;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.IO.Storage;
using Alsaren.Models.IO.Storage.Vid;
using Alsaren.Models.SpecificImpl.PhysicalCoordinates;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.Stubs.Renderer;
using Alsaren.Stubs.Scanner;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Visuals;
using Xunit;

namespace Alsaren.Tests
{
    /// <summary>
    /// Tests in this collection run one after another, which matters because every test changes the
    /// same shared storage service and live visual.
    /// </summary>
    [Collection("Booted")]
    public class VidStorageTests
    {
        private readonly IVidStorage _storage = ServiceManager.Instance.GetService<IVidStorage>();
        private readonly Visual _visual = (Visual)ServiceManager.Instance.GetService<IProbeManager>().ScanImage.LiveVisual;

        /// <summary>
        /// Each call gets a fresh file name, so a file left by an earlier run can never satisfy a
        /// later assertion.
        /// </summary>
        private static string NewPath() => Path.Combine(ResourceManager.DataFolder, "Store", Guid.NewGuid().ToString("N") + ".vid");

        private List<string> Store(string path, BaseState state, StoreConfiguration configuration, ExtraCommand extra)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var events = new List<string>();
            var done = new ManualResetEventSlim();
            // Records only whether the reported path matches, so the expected event list stays the
            // same for every generated path.
            EventHandler<FileCreatedEventArgs> created = (s, e) => events.Add("created " + (e.FilePath == path));
            EventHandler<StoredEventArgs> stored = (s, e) =>
            {
                events.Add("stored " + (e.Error == null ? "ok" : "error"));
                done.Set();
            };
            _storage.FileCreated += created;
            _storage.Stored += stored;
            try
            {
                _storage.StoreImage(_visual, path, state, configuration, extra);
                if (configuration.StoreMode == StoreModeEnum.CyclicScan)
                {
                    // A cyclic scan records until its session closes, and Stored is only raised
                    // after that. The pause lets several frames build up first, since the cyclic
                    // test expects more than three.
                    Thread.Sleep(500);
                    ((StorageSession)_visual.StoreSession).Close();
                }

                // Stored is the completion signal. If it never arrives within ten seconds, the
                // test fails instead of hanging.
                Assert.True(done.Wait(10000));
                return events;
            }
            finally
            {
                // The service is shared, so handlers must be removed or later stores would append
                // to this test's list.
                _storage.FileCreated -= created;
                _storage.Stored -= stored;
            }
        }

        [Fact]
        public void FrozenCineRangeIsStoredWithEachFramesVisuals()
        {
            var player = (CinePlayer)_visual.CinePlayer;
            player.CustomizedStartFrame = new CineFrame(1.0);
            player.CustomizedEndFrame = new CineFrame(2.0);
            var path = NewPath();

            var events = Store(path, VisualStates.FreezedCine, new StoreConfiguration { StoreMode = StoreModeEnum.Cine }, new ExtraCommand());

            Assert.Equal(new[] { "created True", "stored ok" }, events);
            // After a cine store, no capture session may be left open on the main window.
            Assert.Equal(0, ((ScanImageContainer)((VidStorage)_storage).RelayoutedCaptureSource).OpenSessions);
            using (var data = new AlsarenImageData(path))
            {
                Assert.Equal(26, data.ImageCount);
                Assert.Equal("C5-2", data.Probe.Name);
                Assert.Equal(AlsarenProbeType.CONVEX, data.Probe.Type);
                var visual = (Alsaren2DVisual)data.GetImage(25).Visuals.Single();
                Assert.Equal(AlsarenDisplayMode.Single, visual.DisplayMode);
                Assert.Equal(AlsarenModeType.B, visual.ActiveModeType);
                Assert.Equal(16, ((AlsarenConvexTissuePhysicalCoordinate)visual.PhysicalCoordinates[AlsarenVisualAreaType.B]).DepthEnd);
                Assert.Equal(12, visual.LogicalCoordinates[AlsarenVisualAreaType.B].Region.Width);
            }
        }

        [Fact]
        public void FramesWithoutImageDepthAreLeftOut()
        {
            var viewPort = (ViewPort)_visual.Areas[0].ViewPort;
            var physical = viewPort.Physical;
            // A zero depth end stands for a frame without image depth. The store still reports
            // success but must write no file.
            viewPort.Physical = new ConvexTissuePhysicalCoordinate { DepthEnd = 0 };
            try
            {
                var path = NewPath();
                Assert.Equal(new[] { "created True", "stored ok" }, Store(path, VisualStates.FreezedSingle, new StoreConfiguration(), new ExtraCommand()));
                Assert.False(File.Exists(path));
            }
            finally
            {
                // Put the original coordinates back so later tests see a normal viewport.
                viewPort.Physical = physical;
            }
        }

        [Fact]
        public void LiveCyclicScanIsRecordedUntilTheSessionCloses()
        {
            // The frame rate given to the session is what ends up as the probe frame rate in the
            // file.
            _visual.StoreSession = new StorageSession(25);
            var path = NewPath();

            var events = Store(path, VisualStates.Live, new StoreConfiguration { StoreMode = StoreModeEnum.CyclicScan }, new ExtraCommand());

            Assert.Equal(new[] { "created True", "stored ok" }, events);
            using (var data = new AlsarenImageData(path))
            {
                Assert.True(data.ImageCount > 3);
                Assert.Equal(25, data.Probe.FrameRate);
            }
        }

        [Fact]
        public void ImageLocationAndPrinterDataTagTheFile()
        {
            // Stores one frame with both a location and printer bytes, and returns the extended
            // data that was written to the file.
            byte[] Tagged(object location, StoreDestinationEnum destination)
            {
                var extra = new ExtraCommand();
                extra.Commands[StoreParameterEnum.ClipImageSource] = new StoreCommand<IClipImageSource>(new ClipImage { ImageLocation = (IImageLocation)location });
                extra.Commands[StoreParameterEnum.PrinterExtendedData] = new StoreCommand<byte[]>(new byte[] { 1, 2, 3 });
                var path = NewPath();
                Store(path, VisualStates.FreezedSingle, new StoreConfiguration { Destination = destination }, extra);
                using (var data = new AlsarenImageData(path))
                {
                    return data.ExtendedData;
                }
            }

            var breast = new VidExtendedData(new Dictionary<VidTag, IVidValue>
            {
                { new VidTag("BreastImageLocation", "Position"), new VidStringValueElement("Left") },
                { new VidTag("BreastImageLocation", "Quadrant"), new VidStringValueElement("UpperOuter") }
            }).ToBytes();
            Assert.Equal(breast, Tagged(new BreastImageLocationInfo { Position = Position.Left, Quadrant = Quadrant.UpperOuter }, StoreDestinationEnum.Local));
            Assert.Equal(new AlsarenCarotidExtendedData(8.0f, CarotidType.Right, CarotidDirection.Auto).ToBytes(),
                Tagged(new CarotidImageLocation { CarotidPosition = Position.Right }, StoreDestinationEnum.Local));
            // For the printer destination, the printer bytes replace any image location data.
            Assert.Equal(new byte[] { 1, 2, 3 }, Tagged(new CarotidImageLocation(), StoreDestinationEnum.Printer));
        }

        [Fact]
        public void FailedCaptureIsReportedAndReplayWindowServesGrayConversion()
        {
            var mainWindow = (ScanImageContainer)((VidStorage)_storage).RelayoutedCaptureSource;
            // Hiding the main window makes capture from it fail.
            mainWindow.Shown = false;
            try
            {
                var failedPath = NewPath();
                Assert.Equal(new[] { "created True", "stored error" }, Store(failedPath, VisualStates.FreezedSingle, new StoreConfiguration(), new ExtraCommand()));
                Assert.False(File.Exists(failedPath));

                _visual.StoreSession = new StorageSession(25);
                var openSessions = mainWindow.OpenSessions;
                // A failed cyclic store must report an error and leave the number of open sessions
                // unchanged.
                var cyclic = Store(NewPath(), VisualStates.Live, new StoreConfiguration { StoreMode = StoreModeEnum.CyclicScan }, new ExtraCommand { Commands = { { StoreParameterEnum.StorageCycle, new StoreCommand<bool>(true) } } });
                Assert.Equal(new[] { "created True", "stored error" }, cyclic);
                Assert.Equal(openSessions, mainWindow.OpenSessions);

                // With a color-to-gray request, the store still succeeds while the main window is
                // hidden.
                var gray = new ExtraCommand();
                gray.Commands[StoreParameterEnum.ColorToGray] = new StoreCommand<IImageConverterFileInfo>(new ImageConverterFileInfo());
                Assert.Equal(new[] { "created True", "stored ok" }, Store(NewPath(), VisualStates.FreezedSingle, new StoreConfiguration(), gray));
            }
            finally
            {
                // Always show the window again, even if an assertion failed, so the other tests
                // can capture.
                mainWindow.Shown = true;
            }
        }
    }
}
