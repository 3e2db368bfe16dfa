using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Alsaren.Modules.ArchiveModule;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.IO.Remote.vCloud;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.Modules.IO.Remote
{
    public enum VCloudStatus
    {
        Disconnected,
        Connected,
        Ready = Connected,
        Stoped,
        QrExpired,
        QrNotScan,
        AccountInvalid,
        AccountError,
        AuthError,
        Disabled
    }

    /// <summary>
    /// The cloud service: the connection of this device to the cloud and the cloud features.
    /// </summary>
    public interface IVCloudService
    {
        event EventHandler EnabledChanged, RemedicalEnabledChanged, LiveVideoEnabledChanged, WorkOrderEnabledChanged, StatusChanged;

        event EventHandler ShowTouchInLiveChanged, CheckEnableVcloudStatusChanged, LiveProtocolChanged, OrganizationNameChanged, CameraPlayChanged;

        event EventHandler<VCloudServiceTestStatusArgs> VCloudServiceTestStatusChanged;

        event EventHandler<bool> LiveIndicatorVisibilityChanged;

        event EventHandler<LiveNotificationInfoArgs> LiveNotification;

        event EventHandler<VideoFrameData> PreviewCameraDataChanged;

        VCloudStatus Status { get; }

        IvCloudTerminal Terminal { get; }

        string TerminalUniqueId { get; }

        string Host { get; set; }

        int Port { get; set; }

        string Account { get; set; }

        string Password { get; set; }

        string OrganizationName { get; set; }

        bool Enable { get; set; }

        bool EnableRemedical { get; set; }

        bool EnableShowTouchInLive { get; set; }

        bool EnableLiveVideo { get; set; }

        bool EnableWorkOrder { get; set; }

        bool DisplayResultsOnImage { get; set; }

        bool ShowLiving { get; }

        CheckEnableVcloudStatus CheckEnableVcloudStatus { get; }

        object ImageLocationInfo { get; set; }

        bool ImageLocationEnabled { get; }

        IEnumerable<byte[]> CloudReportImageList { get; }

        ReadOnlyObservableCollection<IPatientProfile> WorkOrderPatients { get; }

        ReadOnlyObservableCollection<DiagnosisPackageSummaryProxy> DiagnosisPackages { get; }

        ReadOnlyObservableCollection<DiagnosisPackageProxy> WorkOrderDiagnosisPackages { get; }

        void GetCloudReportByPatientId(string patientId);

        void CheckEnableVcloudServer();

        bool UpdatelTerminalOrganizationName(string organizationName, bool createNewOrganization);

        IEnumerable<VCloudServerConfig> LoadServersConfiguration();

        VCloudTestResult TestConnection(string host, int port, string account, string password);

        void ConnectVCloudServer();

        void DisconnectVCloudServer();

        void UpdateConnection();

        void CloseConnection();

        void Reset();

        void SetMainWindowHandle(IntPtr mainWindowHandle);

        void RequestWorkOrders(DateTime dateTimeMin, DateTime dateTimeMax, string patientId = null, string patientName = null);

        string CreateWorkOrder(IEnumerable<string> packageIds, PatientInfo patientInfo);

        bool ExecuteWorkOrder();

        void RequestDiagnosisPackages();

        void RequestWorkOrderDiagnosisPackages(string workOrderId);

        void CloseWorkOrderRequest();

        IReadOnlyList<string> OpenTest();

        void ExecuteTest(CancellationTokenSource cancellationTokenSource, string vCloudHost, int vCloudPort, bool enableRemedical, bool enableLiveUs, string terminalName);

        void SkipCurrentItemTest(CancellationTokenSource cancellationTokenSource);

        void CloseTest();

        void ChangeCameraSetting(bool enable, bool showPreviewImage, int imageQulaity, bool isMute);

        void ClearRemedicalCache();

        string GetDefaultOrganizationName();

        bool GetIsLiveRtcProtocol();

        bool GetIsPushLiveOnce();

        void CapuredPreviewCamera();

        void StoppedPreviewCamera();

        void ClearPreviewCameraImage();
    }
}
