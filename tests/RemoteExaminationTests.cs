using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.Modules.IO.Remote;
using Alsaren.Modules.IO.Remote.Examination;
using Alsaren.Modules.StatusInfoModule.Upload;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Codec;
using Xunit;

namespace Alsaren.Tests
{
    [Collection("Booted")]
    public class RemoteExaminationTests
    {
        private static IRemoteExaminationService Service => Env.Get<IRemoteExaminationService>();

        private static string StudentFolder => Path.Combine(ServiceManager.GetPath("RemoteExaminationFolder"), "S001");

        /// <summary>
        /// Every caller needs a logged-in student, because recordings go into that student's
        /// folder.
        /// </summary>
        private static void LogIn()
        {
            Env.ConnectCloud();
            CloudServer.AddStudent("stu", "pw", "Stu Dent", "S001");
            Assert.Equal("TeachingLoginSuccess", Service.StudentLogin("stu", "pw"));
        }

        /// <summary>
        /// Records about a second of the replay window (and the camera when it is on) and waits
        /// for the encoded file.
        /// </summary>
        private static string Record()
        {
            string path = null;
            EventHandler<string> finished = (s, e) => path = e;
            Service.RecordManager.EncodeFinished += finished;
            try
            {
                Assert.True(Service.RecordManager.StartRecord());
                // A second start while already recording must be refused.
                Assert.False(Service.RecordManager.StartRecord());
                // About a second of capture is enough for the frame count and frame rate checked
                // by the callers.
                Thread.Sleep(1200);
                Assert.True(Service.RecordManager.StopRecord());
                Assert.True(Env.WaitFor(() => path != null, 15000));
                return path;
            }
            finally
            {
                // Unsubscribed in finally so a failed assertion does not leave the handler
                // attached for later tests.
                Service.RecordManager.EncodeFinished -= finished;
            }
        }

        /// <summary>
        /// Returns a frame taken after the current camera setting has taken effect.
        /// </summary>
        private static CaptureData CameraFrame()
        {
            CaptureData frame = null;
            EventHandler<CaptureData> received = (s, e) => { if (e != null) frame = e; };
            Service.RecordManager.CameraDatasReceived += received;
            frame = null;
            // The first frame may still come from the previous setting, so it is waited for but
            // discarded.
            Env.WaitFor(() => frame != null);
            // Gives the new setting time to reach the camera before a fresh frame is taken.
            Thread.Sleep(300);
            frame = null;
            Assert.True(Env.WaitFor(() => frame != null));
            Service.RecordManager.CameraDatasReceived -= received;
            return frame;
        }

        /// <summary>
        /// A cloud reconnect while logged in keeps the student session, and logging off ends it and
        /// clears the record list.
        /// </summary>
        [Fact]
        public void StudentLogsInOutAndAgainAfterAReconnect()
        {
            // The student is logged off first so that the state changes collected below start from
            // a logged-out service.
            Env.ConnectCloud();
            Service.StudentLogOff();
            var states = new List<VCloudStatus>();
            Service.StudentStateChanged += (s, e) => states.Add(e);
            CloudServer.AddStudent("stu", "pw", "Stu Dent", "S001");
            Assert.Equal("TeachingWrongAccount", Service.StudentLogin("who", "pw"));
            Assert.Equal("TeachingWrongPassword", Service.StudentLogin("stu", "no"));
            // A file already in the student folder before login must appear in the record list.
            Directory.CreateDirectory(StudentFolder);
            var earlier = Path.Combine(StudentFolder, "20200101001.vid");
            File.WriteAllText(earlier, "");

            Assert.Equal("TeachingLoginSuccess", Service.StudentLogin("stu", "pw"));
            Assert.True(Service.IsTeachingMode);
            Assert.Contains(earlier, Service.GetStudentRecords());
            Assert.Equal("Stu Dent", Service.GetTeachingStudentName());
            Assert.Equal(8, Service.GetLoginUnique().Length);

            Env.Cloud.ConnectVCloudServer();
            Assert.True(Service.IsTeachingMode);
            Assert.Equal("Stu Dent", Service.GetTeachingStudentName());

            Assert.True(Service.StudentLogOff());
            Assert.False(Service.IsTeachingMode);
            Assert.Empty(Service.GetStudentRecords());
            // One Ready for the login, a second Ready after the cloud reconnect, then Disabled on
            // log off.
            Assert.Equal(new[] { VCloudStatus.Ready, VCloudStatus.Ready, VCloudStatus.Disabled }, states.ToArray());
            File.Delete(earlier);
        }

        /// <summary>
        /// With the camera on, recording makes two preview streams that play back together, and a
        /// slow listener still gets every frame in order.
        /// </summary>
        [Fact]
        public void RecordsScreenAndCameraPlaysPreviewsAndDeletes()
        {
            LogIn();
            var today = DateTime.Now.ToString("yyyyMMdd");
            // A file with sequence 004 for today already exists, so the next recording must be
            // numbered 005.
            File.WriteAllText(Path.Combine(StudentFolder, today + "004.vid"), "");
            Service.UpdateCameraSetting(true, CameraQuality.High);
            var frame = CameraFrame();
            Assert.Equal(640, frame.Width);

            var path = Record();
            Assert.Equal(Path.Combine(StudentFolder, today + "005.vid"), path);
            Assert.Contains(path, Service.GetStudentRecords());
            int recorded;
            using (var data = new AlsarenImageData(path))
            {
                recorded = data.ImageCount;
                Assert.True(data.ImageCount >= 5);
                Assert.True(data.Probe.FrameRate > 3);
            }

            // Reading the previews must leave the recorded file byte for byte unchanged, which the
            // second hash checks.
            var hash = SHA1.Create().ComputeHash(File.ReadAllBytes(path));
            var previews = Service.GetPreviewImages(path);
            // Key 0 is the screen preview and key 1 the camera preview, present only because the
            // camera is on.
            Assert.Equal(new[] { 0, 1 }, previews.Keys.OrderBy(k => k).ToArray());
            Assert.Equal((byte)'B', previews[1][0]);
            Assert.Equal(hash, SHA1.Create().ComputeHash(File.ReadAllBytes(path)));

            var screens = 0;
            var cameras = 0;
            var closed = 0;
            Service.ScreenDatasReceived += (s, e) => { if (e != null) Interlocked.Increment(ref screens); };
            Service.CameraDatasReceived += (s, e) => { if (e != null) Interlocked.Increment(ref cameras); };
            Service.VidPlayerClosed += (s, e) => closed++;
            var hasCamera = false;
            Assert.True(Service.PlaySelectedRecord(path));
            Service.StartPlayer(path, ref hasCamera);
            Assert.True(hasCamera);
            Assert.True(Env.WaitFor(() => screens >= 3 && cameras >= 3));
            Service.StopPlayer();
            Assert.Equal(1, closed);

            // A slow listener gets each frame once and in order.
            var stepped = Path.Combine(StudentFolder, today + "100.vid");
            using (var data = new AlsarenImageData(stepped, OperationMode.Create))
            {
                // Each frame has its own width, so the widths seen by the listener show the order
                // of delivery.
                foreach (var width in new[] { 10, 11, 12, 13, 14, 15 })
                {
                    using (var bitmap = new Bitmap(width, 4))
                    {
                        data.AddImage(new AlsarenImageEncoder(1, 1).Encode(bitmap));
                    }
                }
                data.AddProbe(new AlsarenProbe("", AlsarenProbeType.NONE, new AlsarenApplication("", "", "", "", false), 200));
            }
            var widths = new List<int>();
            // The 15 ms sleep makes the listener slower than playback; any dropped or reordered
            // frame would show in the list.
            EventHandler<CaptureData> slow = (s, e) => { lock (widths) widths.Add(e?.Width ?? 0); Thread.Sleep(15); };
            Service.ScreenDatasReceived += slow;
            Service.StartPlayer(stepped, ref hasCamera);
            Assert.True(Env.WaitFor(() => widths.Count >= 7));
            Thread.Sleep(200);
            Service.StopPlayer();
            Service.ScreenDatasReceived -= slow;
            // The seventh width is 10 again because playback restarts at the first frame after the
            // sixth.
            Assert.Equal(new[] { 10, 11, 12, 13, 14, 15, 10 }, widths.Take(7).ToArray());
            File.Delete(stepped);

            var deleted = 0;
            var changes = 0;
            Service.SelectedImageDeleted += (s, e) => deleted++;
            Service.RecordsChanged += (s, e) => changes++;
            // Deleting one record raises SelectedImageDeleted and RecordsChanged exactly once
            // each.
            Service.DeleteRecords(new[] { path });
            Assert.False(File.Exists(path));
            Assert.DoesNotContain(path, Service.GetStudentRecords());
            Assert.Equal(1, deleted);
            Assert.Equal(1, changes);

            // A recording whose file cannot be made ends with no file and leaves the recorder free.
            File.Delete(Path.Combine(StudentFolder, today + "004.vid"));
            // With the student folder gone the file cannot be created, yet StartRecord still
            // returns true; the failure is reported only through EncodeFinished.
            Directory.Delete(StudentFolder, true);
            string ended = null;
            EventHandler<string> finished = (s, e) => ended = e;
            Service.RecordManager.EncodeFinished += finished;
            Assert.True(Service.RecordManager.StartRecord());
            Assert.True(Env.WaitFor(() => ended != null));
            // An empty path means the encode ended without a file.
            Assert.Equal(string.Empty, ended);
            Assert.False(Service.RecordManager.IsRecording);

            // Logging off during a recording still writes the frames queued for encoding.
            Directory.CreateDirectory(StudentFolder);
            ended = null;
            Assert.True(Service.RecordManager.StartRecord());
            Thread.Sleep(1200);
            // Logging off while recording must still encode the frames already queued, not drop
            // them.
            Service.StudentLogOff();
            Assert.True(Env.WaitFor(() => ended != null, 15000));
            Service.RecordManager.EncodeFinished -= finished;
            using (var data = new AlsarenImageData(ended))
            {
                // About the same length as the earlier recording is expected, so at least 80% of
                // its frame count, e.g. 10 recorded needs 8.
                Assert.True(data.ImageCount >= recorded * 0.8, data.ImageCount + " of " + recorded);
            }
            File.Delete(ended);

            Service.UpdateCameraSetting(false, CameraQuality.High);
            // The record at path was deleted above, so it has no previews left.
            Assert.Empty(Service.GetPreviewImages(path));
        }

        [Fact]
        public void CameraQualityPicksTheResolutionAndSwitchMovesToTheOtherCamera()
        {
            LogIn();
            Service.UpdateCameraSetting(true, CameraQuality.Medium);
            Assert.Equal(320, CameraFrame().Width);
            Service.UpdateCameraSetting(true, CameraQuality.Low);
            Assert.Equal(160, CameraFrame().Width);
            Service.UpdateCameraSetting(true, CameraQuality.High);
            Assert.Equal(480, CameraFrame().Height);
            Service.RecordManager.SwitchCamera();
            // After a switch, frames from the first camera can still arrive, so this polls until a
            // 360-high frame shows up.
            Assert.True(Env.WaitFor(() => CameraFrame().Height == 360));
            Service.UpdateCameraSetting(false, CameraQuality.High);
        }

        [Fact]
        public void RecordsUploadToTheTeachingServerAndFailedOnesCanBeRetried()
        {
            LogIn();
            var provider = UploadStatusManager.Instance.GetProvider("RemoteExamination");
            // Camera off, so previews below have only the screen entry, key 0.
            Service.UpdateCameraSetting(false, CameraQuality.High);
            var path = Record();
            var failed = Record();
            Assert.Equal(new[] { 0 }, Service.GetPreviewImages(path).Keys.ToArray());
            // A path that does not exist must not stop the others from uploading, so only one file
            // reaches the server.
            Service.UploadRecords(new[] { path, Path.Combine(StudentFolder, "missing.vid") });
            Assert.Equal(UploadFileStatus.Success, provider.Files.Single(f => f.FailedPath == path).Status);
            Assert.Single(CloudServer.StoredFiles("Teaching/S001"));

            CloudServer.FailUploads = true;
            Service.UploadRecords(new[] { failed });
            Assert.Equal(UploadFileStatus.Failed, provider.Files.Single(f => f.FailedPath == failed).Status);
            CloudServer.FailUploads = false;
            // A retry goes only to files marked Failed, which is why the earlier success is not
            // stored twice and the total reaches 2.
            UploadStatusManager.Instance.RetryFailed("RemoteExamination");
            Assert.Equal(UploadFileStatus.Success, provider.Files.Single(f => f.FailedPath == failed).Status);
            Assert.Equal(2, CloudServer.StoredFiles("Teaching/S001").Length);

            // Removing the upload entry also removes the matching capture data from the teaching
            // list.
            UploadStatusManager.Instance.Remove(provider.Files.Single(f => f.FailedPath == path));
            Assert.DoesNotContain(Service.Teaching.GetCaptureDatas(), d => d.VidFilePath == path);
            Service.DeleteRecords(new[] { path, failed });
        }

        [Fact]
        public void OldRecordingsAreSweptAtStartAndPreviewStateIsReported()
        {
            var root = ServiceManager.GetPath("RemoteExaminationFolder");
            var oldFolder = Path.Combine(root, "Old");
            Directory.CreateDirectory(oldFolder);
            var expired = Path.Combine(oldFolder, "a.vid");
            var kept = Path.Combine(root, "Keep", "b.tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(kept));
            File.WriteAllText(expired, "");
            File.WriteAllText(kept, "");
            // Files are swept by last write time with a cutoff near 48 hours, so 48.1 hours is
            // removed and 47.9 hours kept.
            File.SetLastWriteTime(expired, DateTime.Now.AddHours(-48.1));
            File.SetLastWriteTime(kept, DateTime.Now.AddHours(-47.9));

            // The sweep runs when the service is constructed.
            var service = new RemoteExaminationServiceImpl();

            // A folder left empty by the sweep is removed as well.
            Assert.False(Directory.Exists(oldFolder));
            Assert.True(File.Exists(kept));
            var states = new List<bool>();
            service.IsPreviewImagesStateChanged += (s, e) => states.Add(e);
            service.PreviewStateChange(true);
            service.PreviewStateChange(true);
            service.PreviewStateChange(false);
            // A repeated state with no change is reported only once.
            Assert.Equal(new[] { true, false }, states.ToArray());
        }
    }
}
