using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Clipboard.ImageLocation;
using Alsaren.Infrastructure.Enums;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Utilities;
using Alsaren.Models.Base;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.Parameters;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Modules.ArchiveModule;
using Alsaren.Modules.ClipboardModule;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.ExamInfoModule.ExtraRunExam.ReadId;
using Alsaren.Modules.IO.Remote;
using Alsaren.Modules.IO.Remote.vCloud;
using Alsaren.Modules.StatusInfoModule.Upload;
using Alsaren.Services.SystemServices;
using Alsaren.Stubs.Scanner;
using Alsaren.Stubs.Screens;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Common.Terminal.Test;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;
using Alsaren.vCloud.Push.Configuration;
using Xunit;

namespace Alsaren.Tests
{
    /// <summary>
    /// Shares the "Booted" collection with the boot tests, so tests run one at a time against the
    /// same Env, settings and cloud service. A test that changes a setting must set it back.
    /// </summary>
    [Collection("Booted")]
    public class CloudTests
    {
        /// <summary>
        /// One service instance is shared by every test here, so each test starts from whatever
        /// state the previous test left.
        /// </summary>
        private static VCloudService_Win Cloud => Env.Cloud;

        private static PatientInfo Patient(string id) => new PatientInfo(Guid.NewGuid()) { PatientId = id, FirstName = "Ann", FamilyName = "Lee", BirthDay = new DateTime(1990, 5, 1), Gender = WorkOrderGenderType.Woman };

        /// <summary>
        /// Each file gets unique content. The test fails unless the clipboard service accepts the
        /// store.
        /// </summary>
        internal static ClipImage StoredImage(string file, StoreDestinationEnum destination, bool keep = true)
        {
            File.WriteAllText(file, "image " + Guid.NewGuid());
            var exam = new ExamInfo(Patient("P-1")) { OBInfo = new OBInfo { GAOrigin = GAOrigins.BBT, GAOriginDate = new DateTime(2026, 3, 15) } };
            var clip = new ClipImage
            {
                ImageId = Guid.NewGuid().ToString("N"),
                ScanInfo = new ScanInfo { ProbeName = "C5-2", ApplicationInfo = new ApplicationInfo { Id = "Abd", Name = "Abdomen", CategoryName = "General" }, Exam = exam }
            };
            Assert.True(((ClipboardService)Env.Get<IClipboardService>()).Store(file, destination, clip, keep));
            return clip;
        }

        /// <summary>
        /// A unique path under the temp folder, because upload records are matched by this path.
        /// </summary>
        private static string NewFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dcm");

        [Fact]
        public void ConnectsWithTheDongleAccountAndRefusesAWrongOne()
        {
            var logins = new List<string>();
            Env.ConnectCloud();
            CloudServer.AcceptAccount((account, password) =>
            {
                logins.Add(account + "/" + password);
                return account != "nobody";
            });
            Cloud.ConnectVCloudServer();

            var dongle = Env.Get<ILicenseManager>().DongleId;
            Assert.Equal(VCloudStatus.Connected, Cloud.Status);
            // Exactly one login is expected. Its password must be the MD5 of "V1N" + dongle + "N0"
            // hashed over UTF-16 (Encoding.Unicode), not UTF-8.
            Assert.Equal(dongle + "/" + MD5.GetHashString("V1N" + dongle + "N0", Encoding.Unicode), logins.Single());
            Assert.False(string.IsNullOrEmpty(Cloud.TerminalUniqueId));

            Cloud.Account = "nobody";
            Cloud.Password = "x";
            Cloud.ConnectVCloudServer();
            Assert.Equal(VCloudStatus.AccountInvalid, Cloud.Status);
            // Cleared here because the callback above refuses the account "nobody", and the reset
            // below must connect again.
            Cloud.Account = Cloud.Password = null;

            Cloud.ConnectVCloudServer();
            Cloud.DisconnectVCloudServer();
            Assert.Equal(VCloudStatus.Disconnected, Cloud.Status);
            Assert.Null(Cloud.Terminal);
            Cloud.Reset();
            Assert.Equal(VCloudStatus.Connected, Cloud.Status);
            // With VCloudConnected off, Reset now leaves the service disconnected, where a moment
            // ago it reconnected.
            Env.Set("VCloudConnected", false);
            Cloud.Reset();
            Assert.Equal(VCloudStatus.Disconnected, Cloud.Status);

            Env.ConnectCloud();
            CloudServer.StopTerminals();
            // "Stoped" is the status as the enum spells it.
            Assert.Equal(VCloudStatus.Stoped, Cloud.Status);
            Assert.Null(Cloud.Terminal);

            Env.ConnectCloud();
            Cloud.CloseConnection();
            Assert.Null(Cloud.Terminal);
            Env.ConnectCloud();
            Env.Set("VCloudEnable", false);
            Cloud.Reset();
            Assert.False(Cloud.Enable);
            Assert.Equal(VCloudStatus.Disconnected, Cloud.Status);

            // This callback no longer records logins. It refuses only "nobody".
            CloudServer.AcceptAccount((account, password) => account != "nobody");
            Assert.Equal(VCloudTestResult.Successful, Cloud.TestConnection("127.0.0.1", 9100, "a", "b"));
            // The reserved .invalid top-level domain never resolves, so this connect always fails.
            Assert.Equal(VCloudTestResult.ConnectFailed, Cloud.TestConnection("cloud.invalid", 9100, "a", "b"));
            Assert.Equal(VCloudTestResult.AccountInvalid, Cloud.TestConnection("127.0.0.1", 9100, "nobody", "b"));
        }

        [Fact]
        public void FirstRunSetupPicksALocalServerAndSavesTheSettings()
        {
            var settings = Env.Get<ISystemSettingManager>();
            CloudServer.Reset();
            Env.Set("VCloudEnable", false);
            Cloud.Reset();
            // "Broken,1" has too few fields and is not loaded. The only server left cannot be
            // reached, so the check must end in Error with the cloud still disabled.
            Env.Set("VCloudServers", "Far,cloud.invalid,9100,,,true,false;Broken,1");
            Assert.Single(Cloud.LoadServersConfiguration());
            Cloud.CheckEnableVcloudServer();
            Assert.True(Env.WaitFor(() => Cloud.CheckEnableVcloudStatus == CheckEnableVcloudStatus.Error));
            Assert.False(Cloud.Enable);

            Env.Set("VCloudServers", "Far,cloud.invalid,9100,,,true,false;Local,127.0.0.1,9101,,,false,false");
            Cloud.CheckEnableVcloudServer();
            Assert.True(Env.WaitFor(() => Cloud.CheckEnableVcloudStatus == CheckEnableVcloudStatus.Connected));

            Assert.Equal(VCloudStatus.Connected, Cloud.Status);
            // The booleans are rewritten capitalised. The reachable local entry is the one whose
            // last field turns True.
            Assert.Equal("Far,cloud.invalid,9100,,,True,False;Local,127.0.0.1,9101,,,False,True", settings.GetParameterValue("VCloudServers", ""));
            Assert.Equal("Local,127.0.0.1,9101,,,False,True", settings.GetParameterValue("VCloudDefaultServer", ""));
            Assert.True(settings.GetParameterValue("EnableRemoteMaintaince", false));
            var saved = File.ReadAllText(Path.Combine(Alsaren.Infrastructure.ResourceManager.DataFolder, "SystemSettings.xml"));
            Assert.Contains("VCloudDefaultServer", saved);
            Assert.Contains("<String Name=\"VCloudPort\" Value=\"9101\" />", saved);
            Assert.Equal(1, CloudServer.SpeedTests);
            // Put back for the later tests, which connect on port 9100.
            Env.Set("VCloudDefaultServer", "");
            Env.Set("VCloudPort", 9100);
        }

        [Fact]
        public void StoredImagesUploadToTheCloudAndFailedOnesCanBeRetriedOrRemoved()
        {
            Env.ConnectCloud();
            var provider = UploadStatusManager.Instance.GetProvider("VCloudServer");
            var seen = new List<UploadFileStatus>();
            var file = NewFile();
            // The provider is shared, so only events for this test's file are recorded.
            EventHandler<UploadFileInfo> record = (s, e) => { if (e.FailedPath == file) seen.Add(e.Status); };
            provider.FileInfoChanged += record;
            StoredImage(file, StoreDestinationEnum.Remote);
            Assert.True(Env.WaitFor(() => seen.LastOrDefault() == UploadFileStatus.Successful));
            provider.FileInfoChanged -= record;
            Assert.Equal(UploadFileStatus.Uploading, seen.First());
            Assert.Single(CloudServer.StoredFiles("Remedical"));

            // Both uploads fail. One is then removed and the other retried, to show that a removed
            // entry is not retried.
            CloudServer.FailUploads = true;
            var failed = NewFile();
            var removed = NewFile();
            StoredImage(failed, StoreDestinationEnum.Remote);
            StoredImage(removed, StoreDestinationEnum.Remote);
            Assert.True(Env.WaitFor(() => provider.Files.Count(f => f.Status == UploadFileStatus.Failed) == 2));
            CloudServer.FailUploads = false;
            UploadStatusManager.Instance.Remove(provider.Files.Single(f => f.FailedPath == removed));
            UploadStatusManager.Instance.RetryFailed("VCloudServer");
            Assert.True(Env.WaitFor(() => provider.Files.Single(f => f.FailedPath == failed).Status == UploadFileStatus.Successful));
            Assert.DoesNotContain(provider.Files, f => f.FailedPath == removed);
            var remedical = Cloud.Terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
            // Removing an entry from the upload list also drops it from the remedical scan data.
            Assert.DoesNotContain(remedical.GetScanDatas(), d => d.VidFilePath == removed);

            // An upload the server refuses for the account leaves the failed list as done.
            remedical.GetScanDatas().Single(d => d.VidFilePath == failed).ForceUpdateStaus(UploadStatus.AccountInvalid);
            Assert.Equal(UploadFileStatus.Successful, provider.Files.Single(f => f.FailedPath == failed).Status);

            Cloud.ClearRemedicalCache();
            Assert.Empty(remedical.GetScanDatas());
        }

        [Fact]
        public void StoredImagesUploadToTheVstation()
        {
            var provider = UploadStatusManager.Instance.GetProvider("Vstation");
            Env.Set("VstationEnable", true);
            // Stopped first so that the first upload fails and lands in the failed list.
            VstationServer.Stop();
            var file = NewFile();
            StoredImage(file, StoreDestinationEnum.Vstation);
            Assert.True(Env.WaitFor(() => provider.Files.Any(f => f.FilePath == file && f.Status == UploadFileStatus.Failed)));

            VstationServer.Listen(7104);
            UploadStatusManager.Instance.RetryFailed("Vstation");
            Assert.True(Env.WaitFor(() => provider.Files.Single(f => f.FilePath == file).Status == UploadFileStatus.Successful));
            Assert.Contains(VstationServer.Files, f => Path.GetFileName(f) == Path.GetFileName(file));
            // Stopped again so the port is free for the next test.
            VstationServer.Stop();
        }

        [Fact]
        public void WorkOrdersAreCreatedListedAndExecuted()
        {
            Env.ConnectCloud();
            CloudServer.AddDiagnosisPackage("PK1", "Abdomen check", "Liver", "Kidney");
            var id = Cloud.CreateWorkOrder(new[] { "PK1" }, Patient("ID-7"));
            Assert.False(string.IsNullOrEmpty(id));

            // A day either side of now in UTC, so the window holds the order created above.
            Cloud.RequestWorkOrders(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));
            Assert.True(Env.WaitFor(() => Cloud.WorkOrderPatients.Count == 1));
            var profile = Cloud.WorkOrderPatients.Single();
            Assert.Equal("ID-7", profile.PatientId);
            Assert.Equal(id, profile.WorkOrderAppendix.WorkOrderId);
            Assert.Equal("Abdomen check", profile.WorkOrderAppendix.DiagnosisPackages);

            Cloud.RequestDiagnosisPackages();
            Assert.True(Env.WaitFor(() => Cloud.DiagnosisPackages.Count == 1));
            Cloud.RequestWorkOrderDiagnosisPackages(id);
            Assert.True(Env.WaitFor(() => Cloud.WorkOrderDiagnosisPackages.Count == 1));
            Assert.Equal(new[] { "Liver", "Kidney" }, Cloud.WorkOrderDiagnosisPackages.Single().DiagnosisItems);

            var reader = (ReadIdExtraRunningExamImpl)Env.Get<IReadIdExtraRunningExam>();
            Assert.Equal(id, reader.ReadIdCard(Patient("ID-7")));

            var runningExam = (RunningExam)Env.Get<IRunningExam>();
            // The work order id travels in the exam's ExtraInfo XML. Once the exam is cleared,
            // ExecuteWorkOrder must return false.
            runningExam.CurrentExam = new ExamInfo((PatientInfo)profile) { ExtraInfo = ExamExtraInfoHelper.AddWorkOrderIdToXml(null, id) };
            Assert.True(Cloud.ExecuteWorkOrder());
            Assert.True(Env.WaitFor(() => CloudServer.WorkOrders.Single().State == WorkOrderRecordState.Executed));
            Cloud.CloseWorkOrderRequest();
            runningExam.CurrentExam = null;
            Assert.False(Cloud.ExecuteWorkOrder());
        }

        [Fact]
        public void WorkOrderCallsFailWithoutTerminalOrFeature()
        {
            Env.ConnectCloud();
            // With work orders disabled, create gives an empty id and a status message. When
            // disconnected, it gives an empty id as well.
            Cloud.EnableWorkOrder = false;
            Cloud.ConnectVCloudServer();
            Assert.Equal(string.Empty, Cloud.CreateWorkOrder(new string[0], Patient("X")));
            Assert.Equal("CreateWorkOrderFailed", Env.Get<IStatusInfoDisplay>().StatusText);
            Cloud.EnableWorkOrder = true;
            Cloud.DisconnectVCloudServer();
            Assert.Equal(string.Empty, Cloud.CreateWorkOrder(new string[0], Patient("X")));
        }

        [Fact]
        public void CloudReportIsDownloadedOrTheWizardCanBeCanceled()
        {
            Env.ConnectCloud();
            var wizard = (WizardManager)Env.Get<IWizardManager>();
            CloudServer.AddReportImage("P-9", new byte[] { 7, 8 });
            Cloud.GetCloudReportByPatientId("P-9");
            Assert.True(Env.WaitFor(() => !wizard.IsOpen));
            Assert.Equal(new byte[] { 7, 8 }, Cloud.CloudReportImageList.Single());

            // No report exists for P-0, so the wizard stays open until it is canceled.
            Cloud.GetCloudReportByPatientId("P-0");
            Assert.True(wizard.IsOpen);
            wizard.Click(WizardButtonEnum.Cancel);
            Assert.True(Env.WaitFor(() => !wizard.IsOpen));
        }

        [Fact]
        public void ServiceSelfTestReportsEachItem()
        {
            Env.ConnectCloud();
            var results = new List<string>();
            Cloud.VCloudServiceTestStatusChanged += (s, e) => { lock (results) results.Add(e.TestItemId + " " + e.Status); };
            var items = Cloud.OpenTest();
            Assert.Equal(4, items.Count);

            Cloud.ExecuteTest(new CancellationTokenSource(), "127.0.0.1", 9100, true, false, null);
            // Seven events: three items each report Testing and then a result, and LiveVideo
            // reports only Skipped (3 × 2 + 1 = 7).
            Assert.True(Env.WaitFor(() => results.Count == 7));
            Assert.Equal(new[] { "ServerConnection Successful", "TerminalAccount Successful", "RemedicalUpload Successful", "LiveVideo Skipped" }, results.Where(r => !r.EndsWith("Testing")).ToArray());
            Assert.Contains(" 1.7.0 ", File.ReadAllText(CloudServer.StoredFiles("Test").Single()));

            results.Clear();
            var cancellation = new CancellationTokenSource();
            // The skip is requested before the run, so all four items report Skipped and nothing
            // else.
            Cloud.SkipCurrentItemTest(cancellation);
            Cloud.ExecuteTest(cancellation, "cloud.invalid", 9100, true, true, "t");
            Assert.True(Env.WaitFor(() => results.Count == 4));
            Assert.All(results, r => Assert.EndsWith("Skipped", r));
            Cloud.CloseTest();
        }

        [Fact]
        public void CameraPreviewAndLiveFollowTheCloud()
        {
            Env.ConnectCloud();
            Cloud.DisconnectVCloudServer();
            var frames = 0;
            var cleared = 0;
            // Only 640×480 frames are counted.
            EventHandler<VideoFrameData> onFrame = (s, e) => { if (e.Width == 640 && e.Height == 480) Interlocked.Increment(ref frames); };
            EventHandler onCleared = (s, e) => cleared++;
            Cloud.PreviewCameraDataChanged += onFrame;
            Cloud.CameraPlayChanged += onCleared;
            Cloud.CapuredPreviewCamera();
            Assert.True(Env.WaitFor(() => frames > 2));
            Cloud.StoppedPreviewCamera();
            // Stopping the preview raises CameraPlayChanged exactly once.
            Assert.Equal(1, cleared);
            Cloud.PreviewCameraDataChanged -= onFrame;
            Cloud.CameraPlayChanged -= onCleared;

            Env.ConnectCloud();
            var notifications = new List<bool>();
            Cloud.LiveNotification += (s, e) => notifications.Add(e.Started && e.Width == 1920);
            var protocolChanges = 0;
            Cloud.LiveProtocolChanged += (s, e) => protocolChanges++;
            CloudServer.StartLive(true);
            Assert.True(Cloud.GetIsLiveRtcProtocol());
            Assert.True(Cloud.GetIsPushLiveOnce());
            Assert.Equal(new[] { true }, notifications);
            Assert.Equal(1, protocolChanges);
            CloudServer.StopLive();

            var shown = new List<bool>();
            Cloud.LiveIndicatorVisibilityChanged += (s, e) => shown.Add(e);
            var visual = (Visual)Env.Get<IProbeManager>().ScanImage.LiveVisual;
            visual.Freezed = true;
            visual.Freezed = false;
            // Freezing hides the live indicator and unfreezing shows it again, in that order.
            Assert.Equal(new[] { false, true }, shown);
        }

        [Fact]
        public void OrganisationAndImageLocationReachTheCloud()
        {
            Env.ConnectCloud();
            Assert.Equal("Local hospital", Cloud.GetDefaultOrganizationName());
            Assert.False(Cloud.UpdatelTerminalOrganizationName("North clinic", false));
            Assert.True(Cloud.UpdatelTerminalOrganizationName("North clinic", true));
            var changes = 0;
            Cloud.OrganizationNameChanged += (s, e) => changes++;
            Cloud.OrganizationName = "North clinic";
            Cloud.ConnectVCloudServer();
            Assert.Equal("North clinic", Cloud.Terminal.GetOrganizationName());
            // The name change is raised once, and a terminal connected afterwards carries the new
            // name.
            Assert.Equal(1, changes);

            var location = new BreastImageLocationInfo { Position = Position.Right };
            Cloud.ImageLocationInfo = location;
            Env.Set("VCloudEnableImageLocation", false);
            // An image location is attached only while VCloudEnableImageLocation is on. The
            // setting is put back off at the end.
            Assert.Null(StoredImage(NewFile(), StoreDestinationEnum.Local).ImageLocation);
            Env.Set("VCloudEnableImageLocation", true);
            Assert.Same(location, StoredImage(NewFile(), StoreDestinationEnum.Local).ImageLocation);
            Env.Set("VCloudEnableImageLocation", false);
        }

        [Fact]
        public void ServerListEntriesRoundTripAndABadPortStopsTheStart()
        {
            var config = new VCloudServerConfig { ServerName = "A", ServerIP = "127.0.0.1", ServerPort = "9100", ServerAccount = "u", ServerPwd = "p", IsDefault = true };
            // Fields are name, IP, port, account, password, IsDefault and a last flag, and each
            // entry ends with ';'.
            Assert.Equal("A,127.0.0.1,9100,u,p,True,False;", config.ToString());
            // This gives "entry;bad;entry;". The malformed middle entry is skipped, so two entries
            // load.
            Env.Set("VCloudServers", config + "bad;" + config);
            Assert.Equal(2, Cloud.LoadServersConfiguration().Count(c => c.ServerAccount == "u" && c.IsDefault));

            var clipboard = Env.Get<IClipboardService>();
            // The non-ASCII name and the three-field entry must survive the rewrite. The
            // three-field entry is filled out with empty account and password and "True,False".
            Env.Set("VCloudServers", "杏聆荟,127.0.0.1,9100;Second,127.0.0.1,9101,u,p,true,true");
            // 70000 lies above the TCP port range, and PostInitialize is expected to throw on it.
            Env.Set("VCloudPort", "70000");
            try
            {
                // A fresh clipboard service is registered for the new cloud service instance. The
                // finally block restores the original one and the port for the later tests.
                ServiceManager.Instance.Register<IClipboardService>(new ClipboardService());
                Assert.Throws<InvalidDataException>(() => new VCloudService_Win().PostInitialize());
                Assert.Equal("杏聆荟,127.0.0.1,9100,,,True,False;Second,127.0.0.1,9101,u,p,true,true", Env.Get<ISystemSettingManager>().GetParameterValue("VCloudServers", ""));
            }
            finally
            {
                Env.Set("VCloudPort", "9100");
                ServiceManager.Instance.Register(clipboard);
            }
        }
    }
}
