using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Mode.Interfaces.Tutorials;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.ProbeAndApplications;
using PatientRecord = Alsaren.Modules.ArchiveModule.PatientInfo;
using Alsaren.Modules.ClipboardModule;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.IO.Remote.Tutorial;
using Alsaren.Modules.StatusInfoModule.Upload;
using Alsaren.Services.MessageService;
using Alsaren.Stubs.Screens;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.SDK.Common.Models;
using Xunit;

namespace Alsaren.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because they share the
    /// Env settings, RtServer and the upload folder.
    /// </summary>
    [Collection("Booted")]
    public class RemoteTutorialsTests
    {
        private static IRemoteTutorialsService Service => Env.Get<IRemoteTutorialsService>();

        private static MessageBoxService Messages => (MessageBoxService)Env.Get<IMessageBoxService>();

        /// <summary>
        /// Today's folder under the upload repository, computed again at each access from the
        /// current date.
        /// </summary>
        private static string Uploading => Path.Combine(ServiceManager.GetPath("UploadRepository"), "RemoteTutorials", "Uploading", DateTime.Now.ToString("yyyyMMdd"));

        private static string Dongle => Env.Get<ILicenseManager>().DongleId;

        /// <summary>
        /// A DICOM part-10 file with an 8-bit gray image (explicit VR little endian).
        /// </summary>
        private static string DicomFile(int width, int height)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dcm");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Writes one element in explicit VR layout: group, element, the two-letter VR,
                // then the length, then the value. BinaryWriter writes the numbers little endian.
                void Element(ushort group, ushort element, string vr, byte[] value)
                {
                    writer.Write(group);
                    writer.Write(element);
                    writer.Write(Encoding.ASCII.GetBytes(vr));
                    // OB takes two reserved zero bytes and a 32-bit length; every other VR used
                    // here takes a 16-bit length.
                    if (vr == "OB")
                    {
                        writer.Write((ushort)0);
                        writer.Write(value.Length);
                    }
                    else
                    {
                        writer.Write((ushort)value.Length);
                    }

                    writer.Write(value);
                }

                // A 128-byte zero preamble followed by "DICM" marks the file as part 10.
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                // The trailing NUL pads the transfer syntax UID to an even length of 20 bytes.
                Element(0x0002, 0x0010, "UI", Encoding.ASCII.GetBytes("1.2.840.10008.1.2.1\0"));
                Element(0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)1));
                // The trailing space pads the value to an even length of 12 bytes.
                Element(0x0028, 0x0004, "CS", Encoding.ASCII.GetBytes("MONOCHROME2 "));
                // Rows take the height and columns the width, so DicomFile(8, 6) is 8 wide and 6
                // high.
                Element(0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)height));
                Element(0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)width));
                Element(0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)8));
                // One byte per pixel, width * height bytes in all (8 x 6 gives 48); the values
                // count up from 0 and wrap after 255.
                Element(0x7FE0, 0x0010, "OB", Enumerable.Range(0, width * height).Select(i => (byte)i).ToArray());
            }

            return path;
        }

        /// <summary>
        /// The tutorial server listens, knows this device by its dongle id, and the service is on
        /// with a registered patient and a selected course.
        /// </summary>
        private static void Enable()
        {
            RtServer.Reset();
            RtServer.Listen(9200);
            // Account and password are both the dongle id, the same pair the tests put in
            // RtAccount and RtPassword for a passing Test.
            RtServer.AddTerminalAccount(Dongle, Dongle);
            // Course data is allowed only for patient S-5 and organ Liver, which match the patient
            // and organ set below.
            RtServer.AllowCourseData("S-5", "Liver");
            // Set off first so turning it on is a change from off, whatever an earlier test left.
            Env.Set("RtEnable", false);
            Env.Set("ShowTutorialControlPanel", true);
            Env.Set("RtEnable", true);
            ((RunningExam)Env.Get<IRunningExam>()).CurrentExam = new ExamInfo(new PatientRecord(Guid.NewGuid()) { PatientId = "S-5", FirstName = "Ann", FamilyName = "Lee/B" });
            ((TutorialsService)Env.Get<ITutorialsService>()).SelectedOrgan = new Organ { Id = "Liver", CategoryId = "Abdomen" };
            Assert.True(Service.Enable);
        }

        /// <summary>
        /// The probe name C5-2 reappears in the uploaded Application text.
        /// </summary>
        private static ClipImage Clip(IExam exam) => new ClipImage
        {
            ImageId = Guid.NewGuid().ToString("N"),
            ScanInfo = new ScanInfo { ProbeName = "C5-2", Exam = exam }
        };

        /// <summary>
        /// keep decides whether the source file is left in place after storing.
        /// </summary>
        private static bool Store(string file, ClipImage clip, bool keep = false)
        {
            return ((ClipboardService)Env.Get<IClipboardService>()).Store(file, StoreDestinationEnum.CloudDemonstratingService, clip, keep);
        }

        [Fact]
        public void EnableFollowsThePanelAndRtEnableAndTestLogsInAndOut()
        {
            Enable();
            // With the panel hidden the service is off even though RtEnable is on; changing the
            // host does not turn it back on.
            Env.Set("ShowTutorialControlPanel", false);
            Assert.False(Service.Enable);
            Env.Set("RtHost", "localhost");
            Assert.False(Service.Enable);
            Env.Set("RtHost", "127.0.0.1");
            // With RtEnable off the service is off even though the panel is shown.
            Env.Set("RtEnable", false);
            Env.Set("ShowTutorialControlPanel", true);
            Assert.False(Service.Enable);
            Env.Set("RtEnable", true);
            Assert.True(Service.Enable);

            Env.Set("RtAccount", Dongle);
            Env.Set("RtPassword", Dongle);
            Assert.True(Service.Test(true));
            Env.Set("RtPassword", "wrong");
            Assert.False(Service.Test(true));
            // The test connection settings are written with a wrong password, and RtEnableTest
            // still reads back as False.
            Env.Set("RtHostTest", "127.0.0.1");
            Env.Set("RtPortTest", "9200");
            Env.Set("RtAccountTest", Dongle);
            Env.Set("RtPasswordTest", "wrong");
            Env.Set("RtEnableTest", true);
            Assert.Equal("False", Env.Get<Alsaren.Services.SystemServices.ISystemSettingManager>().Parameters.GetItem("RtEnableTest").Text);
            // Cleared so later tests in the collection do not log in with these credentials.
            Env.Set("RtAccount", "");
            Env.Set("RtPassword", "");
        }

        [Fact]
        public void ConnectionChangesRestartTheUploadOncePerLock()
        {
            Enable();
            // Restarts are counted from the log lines they write.
            int Restarts() => File.ReadAllLines(Logger.FileName).Count(l => l.Contains("Begin StopRtUpload"));
            var before = Restarts();
            // Two changes made while the lock is held give a single restart once it is released.
            using (Service.LockConnectionChange())
            {
                Env.Set("RtHost", "localhost");
                Env.Set("RtPort", "9201");
            }

            Assert.Equal(before + 1, Restarts());
            // Outside a lock each change restarts at once.
            Env.Set("RtHost", "127.0.0.1");
            Assert.Equal(before + 2, Restarts());
            // Restores the port; this makes one more restart, which is not counted.
            Env.Set("RtPort", "9200");
        }

        [Fact]
        public void StoreCheckNeedsAPatientACourseAndTheServersPermission()
        {
            Enable();
            var exam = (RunningExam)Env.Get<IRunningExam>();
            var tutorials = (TutorialsService)Env.Get<ITutorialsService>();
            var registered = exam.CurrentExam;
            exam.CurrentExam = null;
            // With no current exam, answering Yes opens the new patient form but the store is
            // still refused.
            Messages.Answer = MessageBoxResultExtend.Yes;
            Assert.False(Store(DicomFile(4, 4), Clip(null)));
            Assert.Equal("NewPatientForm", ((UiService)Env.Get<IUiService>()).ShownWindows.Last());
            // Back to No so later prompts are declined.
            Messages.Answer = MessageBoxResultExtend.No;

            exam.CurrentExam = registered;
            var organ = tutorials.SelectedOrgan;
            tutorials.SelectedOrgan = null;
            Assert.False(Store(DicomFile(4, 4), Clip(registered)));
            Assert.Equal("Warning: TutorialCourseNull", Messages.Messages.Last());

            // A course the server does not allow for this patient.
            tutorials.SelectedOrgan = new Organ { Id = "Heart", CategoryId = "Cardiac" };
            Assert.False(Store(DicomFile(4, 4), Clip(registered)));
            Assert.Equal("Warning: RtServerPreStoreFailed", Messages.Messages.Last());

            tutorials.SelectedOrgan = organ;
            // The store succeeds even while uploads fail, and the source file is removed because
            // keep is false.
            RtServer.FailUploads = true;
            var file = DicomFile(4, 4);
            Assert.True(Store(file, Clip(registered)));
            Assert.False(File.Exists(file));

            // The store check keeps its terminal logged in; a test with the same account logs in again.
            Env.Set("RtAccount", Dongle);
            Env.Set("RtPassword", Dongle);
            Assert.True(Service.Test(true));
            Env.Set("RtAccount", "");
            Env.Set("RtPassword", "");
            // A disabled service refuses the store and reports it in the status line.
            Service.Enable = false;
            Assert.False(Store(DicomFile(4, 4), Clip(registered)));
            Assert.Equal("StoreTeachingImageNotAvailable", Env.Get<IStatusInfoDisplay>().StatusText);
        }

        [Fact]
        public void StoredImageIsQueuedAndUploadedOldestFirst()
        {
            Enable();
            RtServer.FailUploads = true;
            // Leftovers from earlier stores today would be counted among the queued files below.
            foreach (var stale in Directory.Exists(Uploading) ? Directory.GetFiles(Uploading) : new string[0])
            {
                File.Delete(stale);
            }

            var registered = ((RunningExam)Env.Get<IRunningExam>()).CurrentExam;
            var clip = Clip(registered);
            var withPreview = DicomFile(8, 6);
            // A PNG named after the file plus ".preview" is taken as the queued image as it is,
            // instead of a rendering.
            new Bitmap(3, 2).Save(withPreview + ".preview", System.Drawing.Imaging.ImageFormat.Png);
            Assert.True(Store(withPreview, Clip(registered), keep: true));
            Assert.True(File.Exists(withPreview));
            Assert.True(Store(DicomFile(8, 6), clip));

            // Ordered by creation time, so [0] is the stored copy of withPreview and [1] the one
            // stored with clip.
            var queued = Directory.GetFiles(Uploading, "*.rd").OrderBy(f => File.GetCreationTimeUtc(f)).ToArray();
            Assert.Equal(2, queued.Length);
            // The name takes the first and family name, with the slash in "Lee/B" turned into an
            // underscore, followed by 32 hex digits.
            Assert.Matches(@"\[Ann Lee_B\]-[0-9A-F]{32}\.rd$", queued[1]);
            // The preview keeps its own 3 x 2 size; the other image is rendered from the DICOM at
            // 8 x 6.
            using (var preview = new Bitmap(queued[0] + ".png"))
            using (var rendered = new Bitmap(queued[1] + ".png"))
            {
                Assert.Equal(new Size(3, 2), preview.Size);
                Assert.Equal(new Size(8, 6), rendered.Size);
            }

            var provider = UploadStatusManager.Instance.GetProvider("RemoteTutorials");
            Assert.True(Env.WaitFor(() => provider.Files.Count(f => queued.Contains(f.FailedPath) && f.Status == UploadFileStatus.Failed) == 2, 8000));
            // Without its .xml the first file is not sent once uploads work again, so only the
            // second reaches the server.
            File.Delete(queued[0] + ".xml");
            RtServer.FailUploads = false;
            Assert.True(Env.WaitFor(() => !File.Exists(queued[1]), 8000));

            var upload = RtServer.Uploads.Single();
            Assert.Equal("S-5", upload.StudentId);
            Assert.Equal("Liver", upload.ApplicationId);
            // Probe name, then course category, then a trailing hyphen.
            Assert.Equal("C5-2-Abdomen-", upload.Application);
            // A finished upload also removes the .xml and .png beside the file.
            Assert.False(File.Exists(queued[1] + ".xml") || File.Exists(queued[1] + ".png"));
            Assert.True(Env.WaitFor(() => clip.StateDescription == "UploadOk"));
            Assert.Equal(ClipImageState.Succeed, clip.State);
            Assert.True(File.Exists(queued[0]));
            Assert.Equal(UploadFileStatus.Failed, provider.Files.Single(f => f.FailedPath == queued[0]).Status);

            RtServer.Stop();
            Assert.True(Env.WaitFor(() => Messages.Messages.LastOrDefault() == "Warning: CreateTeachingTerminalFailed", 8000));
            var warnings = Messages.Messages.Count(m => m == "Warning: CreateTeachingTerminalFailed");
            // While the server stays down the warning is not shown again within 7.5 seconds.
            Thread.Sleep(7500);
            Assert.Equal(warnings, Messages.Messages.Count(m => m == "Warning: CreateTeachingTerminalFailed"));
            // Turning the service off leaves a failed entry as it is.
            Service.Enable = false;
            Assert.Equal(UploadFileStatus.Failed, provider.Files.Single(f => f.FailedPath == queued[0]).Status);
            // Removing the entry deletes its queued file.
            UploadStatusManager.Instance.Remove(provider.Files.Single(f => f.FailedPath == queued[0]));
            Assert.False(File.Exists(queued[0]));
        }

        [Fact]
        public void UploadInfoKeepsEveryFieldAndRefusesBadFiles()
        {
            var path = Path.Combine(ResourceManager.DataFolder, Guid.NewGuid().ToString("N") + ".xml");
            var patient = new PatientInfo
            {
                PatientId = "P", FirstName = "A", LastName = "B", Birthday = new DateTime(1990, 1, 2), IsMale = false, Weight = 60.5f, Height = 170f,
                PatientObInfo = new PatientOBInfo { BBT = new DateTime(2026, 1, 3), EstimateDueDate = new DateTime(2026, 10, 1), FetusNumber = 2, GestationalAge = 70, GestationalAgeOrigin = 1, AB = 0, Ectopic = "no", Gravida = 2, Para = 1 },
                PatientUrInfo = new PatientURInfo { PSA = 1.5f, PPSACoefficient = 0.25f },
                PatientGynInfo = new PatientGYNInfo { AB = 1, Ectopic = "x", Gravida = 3, LMP = new DateTime(2025, 12, 24), Para = 2 }
            };
            var info = new UploadInfo { ExamId = "E", WorkOrderId = "W", AccessionNumber = "A1", Application = "app", ApplicationId = "id", TerminalRecordId = "T", ClipImageId = "C", DataType = VidType.Video, PatientInfo = patient };

            // Saved and loaded where dates put the day first and decimals take a comma.
            var culture = Thread.CurrentThread.CurrentCulture;
            // Saved and loaded under de-DE, so a culture-bound writer would produce "60,5" and
            // day-first dates and break the round trip.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            UploadInfo loaded;
            try
            {
                RtUploadInfoUtility.Save(info, path);
                loaded = RtUploadInfoUtility.Load(path);
            }
            finally
            {
                // Restored in finally so a failed save or load cannot leave later tests on de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal(new[] { "E", "W", "A1", "app", "id", "T", "C" }, new[] { loaded.ExamId, loaded.WorkOrderId, loaded.AccessionNumber, loaded.Application, loaded.ApplicationId, loaded.TerminalRecordId, loaded.ClipImageId });
            Assert.Equal(VidType.Video, loaded.DataType);
            var back = loaded.PatientInfo;
            Assert.Equal(new object[] { "P", "A", "B", new DateTime(1990, 1, 2), false, 60.5f, 170f }, new object[] { back.PatientId, back.FirstName, back.LastName, back.Birthday, back.IsMale, back.Weight, back.Height });
            Assert.Equal(new object[] { new DateTime(2026, 1, 3), new DateTime(2026, 10, 1), 2, 70, 1, 0, "no", 2, 1 },
                new object[] { back.PatientObInfo.BBT, back.PatientObInfo.EstimateDueDate, back.PatientObInfo.FetusNumber, back.PatientObInfo.GestationalAge, back.PatientObInfo.GestationalAgeOrigin, back.PatientObInfo.AB, back.PatientObInfo.Ectopic, back.PatientObInfo.Gravida, back.PatientObInfo.Para });
            Assert.Equal(new float?[] { 1.5f, 0.25f }, new[] { back.PatientUrInfo.PSA, back.PatientUrInfo.PPSACoefficient });
            Assert.Equal(new object[] { 1, "x", 3, new DateTime(2025, 12, 24), 2 }, new object[] { back.PatientGynInfo.AB, back.PatientGynInfo.Ectopic, back.PatientGynInfo.Gravida, back.PatientGynInfo.LMP, back.PatientGynInfo.Para });

            // A non-numeric value makes Load return null instead of throwing.
            File.WriteAllText(path, File.ReadAllText(path).Replace("<Gravida>3</Gravida>", "<Gravida>three</Gravida>"));
            Assert.Null(RtUploadInfoUtility.Load(path));
            var noExam = path + ".none";
            // With an empty ExamId nothing is written.
            RtUploadInfoUtility.Save(new UploadInfo { ExamId = "", PatientInfo = patient }, noExam);
            Assert.False(File.Exists(noExam));
        }
    }
}
