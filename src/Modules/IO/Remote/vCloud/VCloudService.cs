/*
 * Keeps a device connected to a cloud service through a terminal object, and exposes its
 * connection status, feature switches and work-order data to the rest of the application.
 * PostInitialize reads the stored settings and queues a task that sets Enable. The Enable setter
 * calls UpdateConnection, which creates or closes the terminal under one lock. The terminal's
 * status events then drive Status, the subscriptions on its live-video and remote-upload features,
 * and the organization name. Saved clip images go either to a local station upload or to the
 * terminal's remote-upload feature, with progress reported through two upload-info providers. Work
 * orders and diagnosis packages are fetched on their own threads and added to read-only observable
 * collections on the main dispatcher.
 */
using AForge.Video.DirectShow;
using Alsaren.Modules.RemoteDiagnosis;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AForge.Video;
using Alsaren.DataManager.Threads;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.CustomEventArgs;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Enums;
using Alsaren.Infrastructure.Environment;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Logs;
using Alsaren.Infrastructure.Media;
using Alsaren.Infrastructure.Profiling;
using Alsaren.Infrastructure.Utilities;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Utilities;
using Alsaren.Models.Base;
using Alsaren.Models.Base.Enums;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.Parameters;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Models.Base.Visuals;
using Alsaren.Modules.ArchiveModule;
using Alsaren.Modules.ClipboardModule.CustomEventArgs;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.ExamInfoModule.ExtraRunExam.ReadId;
using Alsaren.Modules.IO.Remote.Examination;
using Alsaren.Modules.StatusInfoModule.Upload;
using Alsaren.Services.MessageService;
using Alsaren.Services.SystemServices;
using Alsaren.vCloud.Common.Network;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Common.Terminal.Test;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Push.Configuration;
using Alsaren.vCloud.Terminal;
using UtilityService;
using Alsaren.Modules.ClipboardModule;
using VDispatcherPriority = System.Windows.Threading.VDispatcherPriority;

namespace Alsaren.Modules.IO.Remote.vCloud
{
    /// <summary>
    /// Derived classes supply the terminal configuration (BuildTerminal), the camera resolution and
    /// the frame conversion. All connection, upload, work-order and test handling is shared here.
    /// </summary>
    public abstract class VCloudService : IVCloudService, IPostInitialize
    {
        /// <summary>
        /// Lowest-priority task manager shared by the local station uploads and the remote
        /// scan-data uploads, so both queue on the same worker.
        /// </summary>
        private readonly ITaskManager _uploadScanDataTaskManager = new TaskManager("UploadScanData",ThreadPriority.Lowest);
        /// <summary>
        /// Runs work that may block while a terminal connects, such as the first Enable update and
        /// the server check, off the caller's thread.
        /// </summary>
        private readonly ITaskManager _terminalCreatrTaskManager = new TaskManager("TerminalCreator",ThreadPriority.Lowest);
        /// <summary>
        /// Guards creation and replacement of _terminal. The Terminal getter, GetWorkOrder, the
        /// upload, retry and remove paths, Connect/Disconnect, UpdateConnection and CloseConnection
        /// all take it before touching the terminal.
        /// </summary>
        private readonly object _terminalCreatingLocker = new object();
        /// <summary>
        /// Backing lists for the public read-only views. The Request methods clear them, and the
        /// loader threads add to them through the main dispatcher.
        /// </summary>
        private readonly ObservableCollection<IPatientProfile> _workOrderPatients = new ObservableCollection<IPatientProfile>();
        private readonly ObservableCollection<DiagnosisPackageSummaryProxy> _diagnosisPackages = new ObservableCollection<DiagnosisPackageSummaryProxy>();
        private readonly ObservableCollection<DiagnosisPackageProxy> _workOrderDiagnosisPackages = new ObservableCollection<DiagnosisPackageProxy>();
        /// <summary>
        /// Fetched again on each GetCloudReportByPatientId call and used by the report task and
        /// CloseWizard.
        /// </summary>
        private IWizardManager _wizardManager;

        /// <summary>
        /// Holds the report polling task of the latest wizard run, so the Cancel button can stop
        /// it.
        /// </summary>
        private GetCloudReportTaskHelper _getCloudReportTask;
        /// <summary>
        /// Patient whose report images GetCloudReportAction polls for.
        /// </summary>
        private string _patientId;

        /// <summary>
        /// Null until the first poll finishes. It is then replaced on each poll attempt, and an
        /// empty list means nothing was found.
        /// </summary>
        public IEnumerable<byte[]> CloudReportImageList { get; private set; }

        /// <summary>
        /// Stores the patient, builds the task helper and subscribes to the wizard buttons before
        /// Startup, so Cancel or Close clicks during the download reach ManagerOnButtonClicked. The
        /// wizard receives the helper's Start method and runs it to begin polling.
        /// </summary>
        public void GetCloudReportByPatientId(string patientId)
        {
            _patientId = patientId;
            _wizardManager = ServiceManager.Instance.GetService<IWizardManager>();
            _getCloudReportTask = new GetCloudReportTaskHelper(GetCloudReportAction, GetCloudReportContinueWithAction);

            _wizardManager.ButtonClicked += ManagerOnButtonClicked;
            _wizardManager.Startup("Download", "DownloadingCloudReport", _getCloudReportTask.Start);
        }

        /// <summary>
        /// Cancel only cancels the task. The wizard is then closed by the continuation once the
        /// task ends as canceled. Close shuts the wizard at once.
        /// </summary>
        private void ManagerOnButtonClicked(object sender, WizardMessageResultEventArgs e)
        {
            if (e.Resut == WizardButtonEnum.Cancel)
            {
                _getCloudReportTask.Cancel();
            }

            if (e.Resut == WizardButtonEnum.Close)
            {
                CloseWizard();
            }
        }

        /// <summary>
        /// Polls the terminal up to 10 times, checking for cancellation before each attempt. After
        /// each empty result it waits 2 on the main dispatcher, so an all-empty run makes 10
        /// attempts and 10 waits. Once images arrive the wizard closes. If every attempt was empty,
        /// the wizard stays open with a failure message and only a Close button.
        /// </summary>
        private void GetCloudReportAction(TaskProxy proxy)
        {
            for (var i = 0; i < 10; i++)
            {
                proxy.ThrowIfCancellationRequested();

                // ToList takes one snapshot of the result, so the Any checks below don't query the
                // terminal again.
                CloudReportImageList = _terminal.GetReportImagesByPatientId(_patientId).ToList();
                if (CloudReportImageList.Any())
                {
                    break;
                }

                ServiceManager.MainDispatcher.UnsafeWait(2, VDispatcherPriority.Background);
            }

            // Reached either after a successful break or after the tenth empty attempt. Only the
            // empty case keeps the wizard open for the user to close.
            if (!CloudReportImageList.Any())
            {
                _wizardManager.UpdateProgress("DownloadingCloudReportFail");
                _wizardManager.UpdateOperations(WizardButtonEnum.Close);

                return;
            }

            CloseWizard();
        }

        /// <summary>
        /// Runs after the polling action ends. Only the canceled case closes the wizard here,
        /// because the success and failure paths of GetCloudReportAction already handle the wizard
        /// themselves.
        /// </summary>
        private void GetCloudReportContinueWithAction(TaskProxy proxy)
        {
            if (proxy.Task.IsCanceled)
            {
                CloseWizard();
            }
        }

        /// <summary>
        /// Removing the button handler before closing stops a later GetCloudReportByPatientId call
        /// from leaving two handlers attached.
        /// </summary>
        private void CloseWizard()
        {
            _wizardManager.ButtonClicked -= ManagerOnButtonClicked;
            _wizardManager?.Close();
        }

        public event EventHandler EnabledChanged, RemedicalEnabledChanged, LiveVideoEnabledChanged, WorkOrderEnabledChanged, StatusChanged;

        public event EventHandler<VCloudServiceTestStatusArgs> VCloudServiceTestStatusChanged;

        /// <summary>
        /// Starts as Disconnected in the constructor, which sets the field directly so that no
        /// StatusChanged fires during construction.
        /// </summary>
        private VCloudStatus _status;

        /// <summary>
        /// Written by CreateTerminal and OnTermianlStatusChanged. StatusChanged fires only when the
        /// value actually changes, so assigning the same status twice raises one event.
        /// </summary>
        public VCloudStatus Status
        {
            get
            {
                return _status;
            }
            private set
            {
                if (_status != value)
                {
                    _status = value;

                    StatusChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Reads under the same lock as terminal creation, so a caller waits for a connect or close
        /// in progress instead of seeing a terminal that is being replaced.
        /// </summary>
        public IvCloudTerminal Terminal
        {
            get
            {
                lock (_terminalCreatingLocker)
                {
                    return _terminal;
                }
            }
        }

        /// <summary>
        /// Loaded from the VCloudHost setting in PostInitialize, or replaced by the faster address
        /// that CheckEnableVcloudServer finds.
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// Validated in PostInitialize to lie in 0..65535 inclusive.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Read from the cloud setting manager only when it holds more than one parameter.
        /// CreateTerminal refuses to connect when both this and the device id are empty.
        /// </summary>
        public string Account { get; set; }
        public string Password { get; set; }

        private string _organizationName;
        /// <summary>
        /// Filled from the terminal once it is connected, or from the address check.
        /// OrganizationNameChanged fires only on a real change, and an empty string is set when the
        /// server check fails.
        /// </summary>
        public string OrganizationName
        {
            get
            {
                return _organizationName;
            }
            set
            {
                if (_organizationName != value)
                {
                    _organizationName = value;
                    OrganizationNameChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private bool _enable;
        /// <summary>
        /// Master switch, with a fixed order of steps. When switching off, the live-visual freeze
        /// handler is detached first, then the dependent features are turned off. UpdateConnection
        /// then runs with the new value, so true (with _connected set) builds a terminal and false
        /// closes it. EnabledChanged fires after the connection is updated. When switching on, the
        /// freeze handler is attached and run once. Assigning the current value does nothing.
        /// </summary>
        public bool Enable
        {
            get
            {
                return _enable;
            }
            set
            {
                if (_enable != value)
                {
                    // Detaches while the old value is still true, matching the subscription added
                    // when Enable last became true.
                    if (_enable)
                    {
                        var liveVisual = ServiceManager.Instance.GetService<IProbeManager>().ScanImage.LiveVisual;
                        if (liveVisual != null)
                        {
                            liveVisual.FreezedChanged -= OnLiveVisualFreezedChanged;
                        }
                    }

                    _enable = value;

                    // Turning the master switch off also clears remote upload, work orders and
                    // result display, which raises their own changed events before EnabledChanged.
                    if (!_enable)
                    {
                        EnableRemedical = false;
                        EnableWorkOrder = false;
                        DisplayResultsOnImage = false;
                    }

                    UpdateConnection();

                    EnabledChanged?.Invoke(this, EventArgs.Empty);
                    if (_enable)
                    {
                        var liveVisual = ServiceManager.Instance.GetService<IProbeManager>().ScanImage.LiveVisual;
                        if (liveVisual != null)
                        {
                            liveVisual.FreezedChanged += OnLiveVisualFreezedChanged;
                            // Seeds ShowLiving and the live indicator with the current freeze
                            // state, without waiting for the first freeze change.
                            OnLiveVisualFreezedChanged(null, EventArgs.Empty);
                        }
                    }
                }
            }
        }
        private bool _enableRemedical;
        /// <summary>
        /// Adds the Remedical feature in CreateTerminal, gates remote uploads in
        /// OnImageFilesCreated, and is part of the retry predicate of the remote upload provider.
        /// The new value takes effect on the terminal only when it is next created.
        /// </summary>
        public bool EnableRemedical
        {
            get
            {
                return _enableRemedical;
            }
            set
            {
                if (_enableRemedical != value)
                {
                    _enableRemedical = value;
                    RemedicalEnabledChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private bool _enableShowTouchInLive;

        /// <summary>
        /// Loaded from VCloudEnableShowTouchInLive. A missing parameter counts as false.
        /// </summary>
        public bool EnableShowTouchInLive
        {
            get { return _enableShowTouchInLive; }
            set
            {
                if (_enableShowTouchInLive != value)
                {
                    _enableShowTouchInLive = value;
                    ShowTouchInLiveChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler ShowTouchInLiveChanged;

        private bool _enableLiveVideo;
        /// <summary>
        /// Adds the Live feature in CreateTerminal (as does the camera-live flag). Live streaming
        /// in ChangeCameraSetting is on only when both this and the camera flag are true.
        /// </summary>
        public bool EnableLiveVideo
        {
            get
            {
                return _enableLiveVideo;
            }
            set
            {
                if (_enableLiveVideo != value)
                {
                    _enableLiveVideo = value;
                    LiveVideoEnabledChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private bool _enableWorkOrder;
        /// <summary>
        /// Adds the WorkOrder feature in CreateTerminal. Without it, GetWorkOrder throws and the
        /// work-order calls report failure.
        /// </summary>
        public bool EnableWorkOrder
        {
            get
            {
                return _enableWorkOrder;
            }
            set
            {
                if (_enableWorkOrder != value)
                {
                    _enableWorkOrder = value;
                    WorkOrderEnabledChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Built once in the constructor as read-only views, so consumers see every change made to
        /// the private lists.
        /// </summary>
        public ReadOnlyObservableCollection<IPatientProfile> WorkOrderPatients { get; }
        public ReadOnlyObservableCollection<DiagnosisPackageSummaryProxy> DiagnosisPackages { get; }
        public ReadOnlyObservableCollection<DiagnosisPackageProxy> WorkOrderDiagnosisPackages { get; }

        private bool _displayResultsOnImage;
        /// <summary>
        /// Stored only: unlike the other switches it raises no event, and the Enable setter clears
        /// it when the service is disabled.
        /// </summary>
        public bool DisplayResultsOnImage
        {
            get
            {
                return _displayResultsOnImage;
            }
            set
            {
                if (_displayResultsOnImage != value)
                {
                    _displayResultsOnImage = value;
                }
            }
        }

        private string _terminalUniqueId;
        /// <summary>
        /// Copied from the terminal in each CreateTerminal call. It keeps the last value after the
        /// terminal is closed.
        /// </summary>
        public string TerminalUniqueId
        {
            get
            {
                return _terminalUniqueId;
            }
        }

        /// <summary>
        /// Set by OnLiveVisualFreezedChanged. It is true while a live visual exists and is not
        /// frozen.
        /// </summary>
        public bool ShowLiving { get; private set; }

        /// <summary>
        /// Exists between OpenTest and CloseTest. ExecuteTest uses it without a null check, so
        /// OpenTest must run first.
        /// </summary>
        private VCloudServiceTest _vCloudServiceTest;
        /// <summary>
        /// Loaded from VCloudEnableLiveCamera and overwritten by ChangeCameraSetting. When true it
        /// adds the Live feature even if EnableLiveVideo is off.
        /// </summary>
        private bool _enableCameraLive;

        /// <summary>
        /// Lets the derived class configure the builder with the feature list before CreateTerminal
        /// calls Connect on it.
        /// </summary>
        protected abstract void BuildTerminal(List<TerminalFeatureType> features, vCloudTerminalBuilder builder);

        /// <summary>
        /// Used by CapuredPreviewCamera to choose the capture resolution of the local device before
        /// it starts.
        /// </summary>
        public abstract VideoCapabilities SelectVideoResolution(VideoCaptureDevice videoSource);
        

        /// <summary>
        /// Converts each captured frame before it is raised as PreviewCameraDataChanged. Exceptions
        /// thrown here are swallowed in OnNewFrame.
        /// </summary>
        public abstract VideoFrameData NewFrameToVideoFrame(NewFrameEventArgs eventArgs);

        

        /// <summary>
        /// Progress of CheckEnableVcloudServer: Checking while it runs, then Connected or Error.
        /// </summary>
        private CheckEnableVcloudStatus _checkEnableVcloudStatus;

        /// <summary>
        /// Raises CheckEnableVcloudStatusChanged only on a real change, from the terminal-creator
        /// task thread.
        /// </summary>
        public CheckEnableVcloudStatus CheckEnableVcloudStatus
        {
            get
            {
                return _checkEnableVcloudStatus;
            }
            private set
            {
                if (_checkEnableVcloudStatus != value)
                {
                    _checkEnableVcloudStatus = value;
                    CheckEnableVcloudStatusChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public object ImageLocationInfo { get; set; }

        /// <summary>
        /// Registered with the clipboard service in PostInitialize. It returns null while image
        /// location is disabled, so the stored info is handed out only when the setting is on.
        /// </summary>
        private object GetImageLocationInfo()
        {
            if (!ImageLocationEnabled)
            {
                return null;
            }

            return ImageLocationInfo;
        }

        /// <summary>
        /// False until PostInitialize has loaded the parameter, and false if the parameter is
        /// missing.
        /// </summary>
        public bool ImageLocationEnabled => _enableImageLocationParameter != null && _enableImageLocationParameter.Value;

        /// <summary>
        /// Primary monitor size captured once in the constructor and passed to each RtcPusher.
        /// </summary>
        private int _primaryScreenWidth;
        private int _primaryScreenHeight;

        /// <summary>
        /// Current terminal, or null when none is connected. It is replaced under
        /// _terminalCreatingLocker by CreateTerminal and the close methods, and is also cleared
        /// when the terminal reports Stopped.
        /// </summary>
        private IvCloudTerminal _terminal;
        /// <summary>
        /// Semicolon-separated server entries of seven comma-separated fields each, as parsed by
        /// LoadServersConfiguration.
        /// </summary>
        private string _vCloudServers;
        /// <summary>
        /// An empty default server, together with Enable being off, is what lets
        /// CheckEnableVcloudServer search for a server.
        /// </summary>
        private string _vCloudDefaultServer;
        private BoolParameter _vCloudEnableLiveVideoParameter;
        private BoolParameter _vCloudEnalbedParameter;
        private StringParameter _hostParameter;
        private StringParameter _portParameter;
        /// <summary>
        /// Stored connected flag. Reset compares it with _connected to decide whether to rebuild
        /// the connection.
        /// </summary>
        private BoolParameter _vCloudConnectedParameter;
        private BoolParameter _enableImageLocationParameter;
        private BoolParameter _enableRemoteMaintainceParameter;
        /// <summary>
        /// Set true by a successful server check and written to its parameter by
        /// SynchServersConfig.
        /// </summary>
        private bool _enableRemoteMaintaince;
        private readonly ISystemSettingManager _systemSettingManager;

        /// <summary>
        /// Product name from the application settings, exposed to derived classes.
        /// </summary>
        protected readonly string _terminalMode;
        /// <summary>
        /// Dongle id by default. In non-dongle mode it is replaced by the CPU machine id when that
        /// id is not blank. It is used as the fallback terminal name in tests and to derive
        /// GetPasswordForDongleId.
        /// </summary>
        protected readonly string _dongleOrProcessorId;
        
        /// <summary>
        /// Read by GetPcOsVersion. When the file is absent, the version falls back to the PC_OS
        /// setting.
        /// </summary>
        private const string OsImageFile = @"C:\Windows\ALSAREN WES version.txt";

        /// <summary>
        /// Together with Enable, decides whether UpdateConnection creates or closes the terminal.
        /// It is set by the stored setting, the server check and a Connected status, and cleared by
        /// DisconnectVCloudServer, CloseConnection and a failed server check.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Window handle given to each RtcPusher created after SetMainWindowHandle.
        /// </summary>
        private IntPtr _videoOutputWindowHandle;
        /// <summary>
        /// Last IsPushOnce value read from the Live feature. It is returned unchanged while no Live
        /// feature exists.
        /// </summary>
        private bool _isPushOnce;
        /// <summary>
        /// Worker threads for the work-order calls. Each Stop method joins its thread for 500 ms,
        /// aborts it if still running, then clears the field.
        /// </summary>
        private Thread _requestWorkOrderThread;
        private Thread _executeWorkOrderThread;
        private Thread _requestDiagnosisPackagesThread;
        private Thread _requestWorkOrderDiagnosisPackagesThread;
        /// <summary>
        /// Tracks remote upload progress. Its retry is allowed only while remote upload is on and
        /// Status is Connected.
        /// </summary>
        private VCloudUploadInfoProvider _uploadInfoProvider;
        private IStatusInfoDisplay _statusInfoDisplay;
        /// <summary>
        /// Tracks local station upload progress. Its retry is gated by the VstationEnable setting.
        /// </summary>
        private VstationUploadInfoProvider _vstaionUploadInfoProvider;
        
        /// <summary>
        /// True while the terminal is connected. It makes CapuredPreviewCamera return without
        /// opening the local device.
        /// </summary>
        private bool _vCloudUsingCamera;
        /// <summary>
        /// Local preview camera. It is null when stopped and replaced on each successful
        /// CapuredPreviewCamera call.
        /// </summary>
        private VideoCaptureDevice _videoSource;

        
        /// <summary>
        /// Prepares the terminal library and upload folder, wraps the collections, picks the device
        /// id and reads the screen size. It does not connect: Enable is first set from
        /// PostInitialize. When all four camera-related settings are on, the local preview camera
        /// starts here, before any terminal exists.
        /// </summary>
        public VCloudService()
        {
            _status = VCloudStatus.Disconnected;
            Alsaren.IUS.Common.Log.Logger.RegisterEngine(new TraceLogEngine());

            vCloudTerminalInitializer.Initialize(false);

            // UploadFolder is a static field, so it is already set when this instance constructor
            // runs.
            AlsarenDirectory.CreateDirectory(UploadFolder);

            WorkOrderPatients = _workOrderPatients.AsReadOnly();
            DiagnosisPackages = _diagnosisPackages.AsReadOnly();
            WorkOrderDiagnosisPackages = _workOrderDiagnosisPackages.AsReadOnly();

            _systemSettingManager =
                ServiceManager.Instance.GetService<ISystemSettingManager>();
            var licenseManager = ServiceManager.Instance.GetService<ILicenseManager>();
            _dongleOrProcessorId = licenseManager.DongleId;

            CpuInfo.Initialize();

            // Only the value 1 switches to the CPU machine id. The default 0 keeps the dongle id.
            var nonDongleMode = ResourceManager.GetValue<int>("Flyinsono", "NonDongleMode", 0);
            if (nonDongleMode == 1)
            {
                string id = CpuInfo.MachineId;

                if (!string.IsNullOrWhiteSpace(id))
                {
                    _dongleOrProcessorId = id;
                }
            }

            _terminalMode = ResourceManager.AppSettings("Product", "ProductName", "Unknown");


            var bounds = ServiceManager.Instance.GetService<IDisplayManager>().MonitorInfoManager.PrimaryMonitor.Bounds;
            _primaryScreenWidth = bounds.Width;
            _primaryScreenHeight = bounds.Height;

            CrossPlatformHelper.Instance.CrossPlatformTerminal = new TerminalForWindows();

            var systemSettings =
                ServiceManager.Instance.GetService<ISystemSettingManager>();

            _vCloudEnalbedParameter =
                systemSettings.Parameters.GetItem<BoolParameter>("VCloudEnable");
            var vCloudEnableLiveParameter =
                systemSettings.Parameters.GetItem<BoolParameter>("VCloudEnableLiveCamera");
            var vCloudEnableLiveVideoParameter =
                systemSettings.Parameters.GetItem<BoolParameter>("VCloudEnableLiveVideo");
            var vCloudShowCameraPreviewImageParameter =
                systemSettings.Parameters.GetItem<BoolParameter>("VCloudShowCameraPreviewImage");

            // 判断是否用用摄像头
            if (_vCloudEnalbedParameter.Value
                && vCloudEnableLiveParameter.Value
                && vCloudEnableLiveVideoParameter.Value
                && vCloudShowCameraPreviewImageParameter.Value)
            {
                // No terminal exists yet, so the preview opens the first video input device
                // directly. It is stopped once a terminal reports Connected.
                CapuredPreviewCamera();
            }
        }

        /// <summary>
        /// Retry predicate for the local station upload provider. A missing setting counts as
        /// false.
        /// </summary>
        private bool VstationCanRetry()
        {
            return _systemSettingManager.GetParameterValue("VstationEnable", false);
        }

        /// <summary>
        /// Must run after construction, because it loads the settings the rest of the class depends
        /// on. Configs are upgraded before any server setting is read. A non-numeric or
        /// out-of-range port throws and stops the rest of the setup. _connected is loaded before
        /// the task that sets Enable is queued, so the resulting UpdateConnection sees the stored
        /// flag.
        /// </summary>
        public void PostInitialize()
        {
            UpgradeVCloudConfigs();

            _statusInfoDisplay = ServiceManager.Instance.GetService<IStatusInfoDisplay>();
            var clipService = ServiceManager.Instance.GetService<IClipboardService>();
            clipService.ImageFilesCreated += OnImageFilesCreated;
            clipService.RegisterGetImageLocationAction(GetImageLocationInfo);

            _hostParameter =
                _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudHost");
            Host = _hostParameter.Value;

            _portParameter =
                _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudPort");
            // Example: "8080" becomes 8080, "abc" fails TryParse and "70000" fails the range
            // check, and both failures throw. 0 and 65535 are accepted.
            int port;
            if (!int.TryParse(_portParameter.Value, out port))
            {
                throw new InvalidDataException("The port is not int value.");
            }

            if (port < 0 || port > 65535)
            {
                throw new InvalidDataException("The port should larger than 0 and less than 65535.");
            }
            Port = port;

            var vcloudSettingManager = ServiceManager.Instance.GetService<IVCloudSettingManager>();
            // Account and password are read only when the cloud setting manager holds more than
            // one parameter. Otherwise they stay null and connecting relies on the device id.
            if (vcloudSettingManager.Parameters.Count > 1)
            {
                Account = vcloudSettingManager.Parameters.GetItem<StringParameter>("VCloudAccount").Value;
                Password = vcloudSettingManager.Parameters.GetItem<StringParameter>("VCloudPassword").Value;
            }

            _vCloudServers = _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudServers").Value;
            _vCloudDefaultServer = _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudDefaultServer").Value;
            _vCloudEnableLiveVideoParameter =
                _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudEnableLiveVideo");
            EnableRemedical = _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudEnableRemedical").Value;
            EnableLiveVideo = _vCloudEnableLiveVideoParameter.Value;
            EnableWorkOrder = _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudEnableWorkOrder").Value;
            DisplayResultsOnImage = _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudDisplayResultsOnImage").Value;
            _enableImageLocationParameter = _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudEnableImageLocation");

            _vCloudEnalbedParameter = _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudEnable");
            _vCloudConnectedParameter = _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudConnected");
            _connected = _vCloudConnectedParameter.Value;
            var vCloudEnableLiveParameter =
                _systemSettingManager.Parameters.GetItem("VCloudEnableLiveCamera") as BoolParameter;
            // The as-cast makes a missing VCloudEnableLiveCamera parameter count as false instead
            // of throwing.
            _enableCameraLive = vCloudEnableLiveParameter != null && vCloudEnableLiveParameter.Value;
            _enableRemoteMaintainceParameter = _systemSettingManager.Parameters.GetItem<BoolParameter>("EnableRemoteMaintaince");
            var vCloudShowTouchInLiveParameter = _systemSettingManager.Parameters.GetItem<BoolParameter>("VCloudEnableShowTouchInLive");
            EnableShowTouchInLive = vCloudShowTouchInLiveParameter != null && vCloudShowTouchInLiveParameter.Value;

            var runningExam = ServiceManager.Instance.GetService<IReadIdExtraRunningExam>() as ReadIdExtraRunningExamImpl;
            if (runningExam != null)
            {
                runningExam.GetOrCreateWorkOrderRequested += OnGetOrCreateWorkOrderRequested;
            }
            // Setting Enable on the terminal-creator task moves UpdateConnection, and with it a
            // blocking Connect, off the initializing thread.
            _terminalCreatrTaskManager.StartNewTaskProxy("UpdateEnable", () => Enable = _vCloudEnalbedParameter.Value);

            // Both providers are registered with the upload status manager, which calls back into
            // the retry and remove methods below.
            _uploadInfoProvider = new VCloudUploadInfoProvider(
                () => EnableRemedical && Status == VCloudStatus.Connected,
                OnRetryAction,
                OnRemoveAction, "VCloudServer");
            _vstaionUploadInfoProvider = new VstationUploadInfoProvider(VstationCanRetry, OnVstaionRetryAction,
                OnVstaionRemoveAction, "Vstation");
            UploadStatusManager.Instance.RegisterUploadInfoProvider(_uploadInfoProvider);
            UploadStatusManager.Instance.RegisterUploadInfoProvider(_vstaionUploadInfoProvider);
        }

        /// <summary>
        /// Runs only when no default server is stored and the service is disabled. On the creator
        /// task it picks the faster of the configured servers, stores its address and turns the
        /// service on, which connects synchronously through the Enable setter. If the terminal ends
        /// up Connected, the server choice is saved, a speed test starts and the status becomes
        /// Connected. Every other outcome (no address, no connection, or an exception) falls
        /// through to the block that disables the service and reports Error.
        /// </summary>
        public void CheckEnableVcloudServer()
        {
            if (string.IsNullOrEmpty(_vCloudDefaultServer)
                && !Enable)
            {
                _terminalCreatrTaskManager.StartNewTaskProxy("CheckEnableVcloudServer", () =>
                {
                    try
                    {
                        CheckEnableVcloudStatus = CheckEnableVcloudStatus.Checking;

                        var vCloudServerConfigs = LoadServersConfiguration();
                        // Convert.ToInt32 throws on a non-numeric port field. The catch below
                        // turns that into the Error path.
                        var addressInfo = vCloudTerminalBuilder.GetFasterAddressInfo(vCloudServerConfigs.Select(v => new TerminalConnectInfo(v.ServerIP, Convert.ToInt32(v.ServerPort))).ToList());
                        if (addressInfo != null)
                        {
                            Host = addressInfo.Host;
                            Port = addressInfo.Port;

                            OrganizationName = addressInfo.OrganizationName;
                            // _connected is set before Enable, because the Enable setter's
                            // UpdateConnection creates a terminal only when both are true.
                            _connected = true;
                            Enable = true;
                            _enableRemoteMaintaince = true;

                            // Status is checked right after the Enable setter returns, so this
                            // branch requires that the connection has completed within that call.
                            if (Status == VCloudStatus.Connected)
                            {
                                SynchServersConfig(vCloudServerConfigs);

                                _terminal.GetFeature<ILiveVideo>(TerminalFeatureType.Live)?.StartSpeedTest();

                                CheckEnableVcloudStatus = CheckEnableVcloudStatus.Connected;

                                return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLineError(string.Format("VCloudService: check enable vcloud fail:{0}", e));
                    }

                    _connected = false;
                    Enable = false;
                    OrganizationName = string.Empty;

                    CheckEnableVcloudStatus = CheckEnableVcloudStatus.Error;
                });
            }
        }

        /// <summary>
        /// Returns false without contacting the server unless the terminal exists and Status is
        /// Connected.
        /// </summary>
        public bool UpdatelTerminalOrganizationName(string organizationName, bool createNewOrganization)
        {
            var updateResult = false;
            if (Status == VCloudStatus.Connected && _terminal != null)
            {
                updateResult = _terminal.UpdatelTerminalOrganizationName(_terminal.TerminalName, organizationName,
                    createNewOrganization);
            }

            return updateResult;
        }

        /// <summary>
        /// Marks as selected the entry whose IP equals Host and clears the others. It then rebuilds
        /// the list string from each entry's ToString, trims trailing semicolons and saves the
        /// list, default server, host, port and flags. Example: if two entries print as "A;" and
        /// "B;", the list becomes "A;B". An empty result returns before anything is saved.
        /// </summary>
        private void SynchServersConfig(IEnumerable<VCloudServerConfig> vCloudServerConfigs)
        {
            var connectedServerInfo = vCloudServerConfigs.FirstOrDefault(v => v.ServerIP == Host);
            var s = string.Empty;
            foreach (var vCloudServerConfig in vCloudServerConfigs)
            {
                if (vCloudServerConfig.ServerIP == connectedServerInfo.ServerIP)
                {
                    vCloudServerConfig.IsSelected = true;
                }
                else
                {
                    vCloudServerConfig.IsSelected = false;
                }
                s += vCloudServerConfig.ToString();
            }

            if (string.IsNullOrEmpty(s))
            {
                return;
            }

            _vCloudServers = s.TrimEnd(';');
            _vCloudDefaultServer = connectedServerInfo.ToString().TrimEnd(';');
            ((StringParameter)_systemSettingManager.Parameters.TryGetItem("VCloudServers")).Value = _vCloudServers;
            ((StringParameter)_systemSettingManager.Parameters.TryGetItem("VCloudDefaultServer")).Value = _vCloudDefaultServer;
            _vCloudEnalbedParameter.Value = Enable;
            _hostParameter.Value = Host;
            _portParameter.Value = Port.ToString();
            _vCloudConnectedParameter.Value = _connected;
            _enableRemoteMaintainceParameter.Value = _enableRemoteMaintaince;

            _systemSettingManager.SaveModifiedParameters();
        }

        /// <summary>
        /// Re-reads the VCloudServers setting and refreshes the cached string as a side effect. It
        /// splits entries on ';' and skips empty ones, such as the one after a trailing ';'. An
        /// entry is kept only with exactly seven comma fields, in the order name, IP, port,
        /// account, password, default, selected. An entry with six fields is dropped silently,
        /// while a default or selected field that bool.Parse rejects throws.
        /// </summary>
        public IEnumerable<VCloudServerConfig> LoadServersConfiguration()
        {
            var configs = new List<VCloudServerConfig>();
            _vCloudServers = _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudServers").Value;
            if (!string.IsNullOrEmpty(_vCloudServers))
            {
                foreach (var serverConfig in _vCloudServers.Split(';'))
                {
                    if (string.IsNullOrEmpty(serverConfig))
                    {
                        continue;
                    }

                    var keyValues = serverConfig.Split(',');

                    if (keyValues.Length == 7)
                    {
                        var config = new VCloudServerConfig()
                        {
                            ServerName = keyValues[0],
                            ServerIP = keyValues[1],
                            ServerPort = keyValues[2],
                            ServerAccount = keyValues[3],
                            ServerPwd = keyValues[4],
                            IsDefault = bool.Parse(keyValues[5]),
                            IsSelected = bool.Parse(keyValues[6])
                        };

                        configs.Add(config);
                    }
                }
            }

            return configs;
        }

        /// <summary>
        /// Marks every path as Uploading right away so the status list updates, then hands the list
        /// to the upload task manager, which passes it to VstationUploadFiles as its state object.
        /// </summary>
        private void StartVstationUpload(List<string> paths)
        {
            paths.ForEach(x => { _vstaionUploadInfoProvider.UpdateFileInfo(x, UploadFileStatus.Uploading, ""); });

            _uploadScanDataTaskManager.StartNewTaskProxy("UploadScanData", VstationUploadFiles, paths);
        }

        /// <summary>
        /// Ignores any state that is not a string list. A single station connection serves the
        /// whole batch, and the files are uploaded one after another. If the connection fails,
        /// every file is marked Failed. The finally block disconnects whether the uploads finished
        /// or threw.
        /// </summary>
        private void VstationUploadFiles(object o)
        {
            if (!(o is List<string> paths)) return;

            // The setting values are read at each upload, so a changed station address takes
            // effect on the next batch.
            var vStationIp = _systemSettingManager.GetParameterValue<string>("VstationIp", "127.0.01");
            var vStationPort = _systemSettingManager.GetParameterValue<string>("VstationPort", "7104");
            var vStation = new Alsaren.vCloud.Terminal.vStation.vStation(vStationIp, vStationPort, 15);
            try
            {
                if (!vStation.Connect())
                {
                    Logger.WriteLineError($"new vStation({vStationIp}, " +
                                                     $"{vStationPort}, 15).Connect() == false");
                    paths.ForEach(x => { _vstaionUploadInfoProvider.UpdateFileInfo(x, UploadFileStatus.Failed, ""); });
                    return;
                }

                paths.ForEach(x => { VstationUploadFile(x, vStation); });
            }
            finally
            {
                vStation.DisConnect();
            }
        }

        /// <summary>
        /// Marks the file Waiting, then reports Successful only when UploadFile returns true. Both
        /// a false result and an exception end as Failed.
        /// </summary>
        private void VstationUploadFile(string path, Alsaren.vCloud.Terminal.vStation.IvStation vStation)
        {
            var uploadResult = UploadFileStatus.Failed;
            _vstaionUploadInfoProvider.UpdateFileInfo(path, UploadFileStatus.Waiting, "");
            try
            {
                if (vStation.UploadFile(path))
                {
                    uploadResult = UploadFileStatus.Successful;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"vStation.UploadFile({path}): {e}");
            }

            _vstaionUploadInfoProvider.UpdateFileInfo(path, uploadResult, "");
        }

        /// <summary>
        /// Routes a saved clip by destination. Local station clips are uploaded and the method
        /// returns. Remote clips are handled only while remote upload is on. The remote path
        /// validates the clip, builds the patient and exam details, then creates the scan data
        /// under the terminal lock and queues the upload. Any exception in that path, including the
        /// validation throws, is logged and the clip is skipped.
        /// </summary>
        private void OnImageFilesCreated(object sender, ImageFilesCreatedEventArgs e)
        {
            var imagePath = e.FilePath;

            // Vstation上传
            if (e.StoreDestination == StoreDestinationEnum.Vstation)
            {
                var listPaths = new List<string> { imagePath };

                StartVstationUpload(listPaths);

                return;
            }

            // VCloud 上传
            if (EnableRemedical && e.StoreDestination == StoreDestinationEnum.Remote)
            {
                if (string.IsNullOrEmpty(imagePath))
                {
                    Logger.WriteLineError("OnImageFilesCreated file path is empty!");
                    return;
                }

                try
                {
                    if (e.ClipImage == null)
                    {
                        throw new NullReferenceException("Clipimage is null");
                    }

                    IClipImageSource clipImageSource = e.ClipImage;

                    if (clipImageSource.ScanInfo == null)
                    {
                        throw new InvalidDataException("No ScanInfo on ClipImage.");
                    }

                    var appInfo = clipImageSource.ScanInfo.ApplicationInfo;
                    if (appInfo == null)
                    {
                        throw new InvalidDataException("No ApplicationInfo on ClipImage");
                    }

                    if (clipImageSource.ScanInfo.Exam == null)
                    {
                        throw new InvalidDataException("No ExamInfo on ClipImage.");
                    }

                    // Example: category "Abdomen" and name "Liver" give the title "Abdomen-Liver"
                    // after translation.
                    var title = $"{appInfo.CategoryName.Translate()}-{appInfo.Name.Translate()}";

                    var examInfo = (ExamInfo)clipImageSource.ScanInfo.Exam;
                    var examId = examInfo.ExamId;
                    // The work-order id is the one LoadWorkOrders put in the exam's extra info. An
                    // exam not started from a work order passes whatever GetAtrributeValue returns
                    // for a missing attribute.
                    var workOrderId = ExamExtraInfoHelper.GetAtrributeValue(examInfo.ExtraInfo, "WorkOrderId");
                    // Cine clips are uploaded as video and single images as photos.
                    var dateType = clipImageSource.IsCine ? vCloudRemedicalDataType.Video : vCloudRemedicalDataType.Photo;
                    var patientScanInfo = new PatientScanInfo
                    {
                        PatientId = examInfo.Patient.PatientId,
                        FirstName = examInfo.Patient.FirstName,
                        LastName = examInfo.Patient.FamilyName,
                        Birthday = examInfo.Patient.BirthDay,
                        IsMale = examInfo.Patient.IsMale
                    };

                    var primaryAge = examInfo.Patient as PatientInfo;

                    // Age text is left unset when the patient has no age. Example: unit YearMonth
                    // with primary 2 and secondary 3 gives "2 <years> 3 <months>", using the
                    // translated unit names.
                    if (primaryAge.Age != null)
                    {
                        var age = "";

                        switch (primaryAge.Age.Unit)
                        {
                            case AgeUnits.Year:
                                age = $"{primaryAge.GetPatientPrimaryAge()} {AgeUtilities.UnitAgeYears.Translate()}";
                                break;

                            case AgeUnits.YearMonth:
                                age = $"{primaryAge.GetPatientPrimaryAge()} {AgeUtilities.UnitAgeYears.Translate()} " +
                                      $"{primaryAge.GetPatientSecondaryAge()} {AgeUtilities.UnitAgeMonths.Translate()}";
                                break;

                            case AgeUnits.MonthWeek:
                                age = $"{primaryAge.GetPatientPrimaryAge()} {AgeUtilities.UnitAgeMonths.Translate()} " +
                                      $"{primaryAge.GetPatientSecondaryAge()} {AgeUtilities.UnitAgeWeeks.Translate()}";
                                break;

                            case AgeUnits.WeekDay:
                                age = $"{primaryAge.GetPatientPrimaryAge()} {AgeUtilities.UnitAgeWeeks.Translate()} " +
                                      $"{primaryAge.GetPatientSecondaryAge()} {AgeUtilities.UnitAgeDays.Translate()}";
                                break;

                            // An unknown unit falls back to the year format and logs the unit, so
                            // the upload still goes ahead.
                            default:
                                age = $"{primaryAge.GetPatientPrimaryAge()} {AgeUtilities.UnitAgeYears.Translate()}";
                                Logger.WriteLineError("age unit {0} is not correct", primaryAge.Age.Unit);
                                break;
                        }

                        patientScanInfo.Age = age;
                    }


                    // Animal details are added only when the patient detail implements
                    // IAnimalDetail.
                    if (examInfo.Patient.Detail is IAnimalDetail detail)
                    {
                        patientScanInfo.AnimalDetail = new AnimalDetail
                        {
                            Owner = detail.Owner,
                            Species = detail.Species.GetDescription(),
                            Breed = detail.Breed
                        };
                    }

                    if (examInfo.GeneralInfo != null)
                    {
                        patientScanInfo.Weight = (float?)examInfo.GeneralInfo.Weight;
                        patientScanInfo.Height = (float?)examInfo.GeneralInfo.Height;
                    }

                    if (examInfo.OBInfo != null)
                    {
                        // 孕产
                        patientScanInfo.PatientObInfo = new PatientOBScanInfo
                        {
                            EstimateDueDate = examInfo.OBInfo.GetEstimateDueDate(),
                            FetusNumber = examInfo.OBInfo.FetusNumber,
                            GestationalAge = examInfo.OBInfo.GestationalDays,
                            GestationalAgeOrigin = examInfo.OBInfo.GAOrigin.StateValue,
                            AB = examInfo.OBInfo.AB,
                            Ectopic = examInfo.OBInfo.Ectopic,
                            Gravida = examInfo.OBInfo.Gravida,
                            Para = examInfo.OBInfo.Para
                        };

                        // A BBT origin sends the BBT date. LMP and GA origins send the LMP. Any
                        // other origin leaves both unset.
                        if (examInfo.OBInfo.GAOrigin == GAOrigins.BBT)
                        {
                            patientScanInfo.PatientObInfo.BBT = examInfo.OBInfo.GetGAOriginDate();
                        }
                        else if (examInfo.OBInfo.GAOrigin == GAOrigins.LMP
                            || examInfo.OBInfo.GAOrigin == GAOrigins.GA)
                        {
                            patientScanInfo.PatientObInfo.LMP = examInfo.OBInfo.GetLMP();
                        }
                    }

                    if (examInfo.URInfo != null)
                    {
                        // 泌尿
                        patientScanInfo.PatientUrInfo = new PatientURScanInfo
                        {
                            PPSACoefficient = (float?)examInfo.URInfo.PPSACoefficient,
                            PSA = (float?)examInfo.URInfo.PSA
                        };
                    }

                    if (examInfo.GYNInfo != null)
                    {
                        // 妇科
                        patientScanInfo.PatientGynInfo = new PatientGYNScanInfo
                        {
                            AB = examInfo.GYNInfo.AB,
                            Ectopic = examInfo.GYNInfo.Ectopic,
                            Gravida = examInfo.GYNInfo.Gravida,
                            LMP = examInfo.GYNInfo.LMP,
                            Para = examInfo.GYNInfo.Para
                        };
                    }

                    // The lock keeps the terminal from being replaced between the null check, the
                    // feature lookup and CreateScanData. The upload itself runs later on the task
                    // manager, using the captured remedical feature.
                    lock (_terminalCreatingLocker)
                    {
                        if (_terminal == null)
                        {
                            SetDisplayStatus("VCloudServiceDisconnected");
                            throw new InvalidOperationException("VCloudServiceDisconnected");
                        }

                        var remedical = _terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                        if (remedical != null)
                        {
                            var vCloudScanData = remedical.CreateScanData(examId, workOrderId, imagePath, dateType, title, patientScanInfo);
                            // Errors during the queued upload are logged inside the task, because
                            // the surrounding catch has already returned by then.
                            _uploadScanDataTaskManager.StartNewTaskProxy("UploadScanData", () =>
                            {
                                try
                                {
                                    remedical.UploadScanData(vCloudScanData);
                                }
                                catch (Exception ex)
                                {
                                    Logger.WriteLineError("UploadScanData error:{0}", ex);
                                }
                            });
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.WriteLineError("OnImageFilesCreated error: {0}", exception);
                }
            }
        }

        /// <summary>
        /// Maps the patient to a work-order patient and gets or creates the record inside an action
        /// message box. workOrderId is read after ShowActionMessageBox returns, so the event is
        /// filled only if the action has already run and succeeded by then. Gender maps true to
        /// Man, false to Woman and null to Unknown.
        /// </summary>
        private void OnGetOrCreateWorkOrderRequested(object sender, PatientInfoEventArgs e)
        {
            if (e.PatientInfo == null)
            {
                return;
            }

            var patient = new WorkOrderPatient()
            {
                Birthday = e.PatientInfo.BirthDay,
                IdentityCardId = e.PatientInfo.PatientId,
                FirstName = e.PatientInfo.FirstName,
                LastName = e.PatientInfo.FamilyName,
                GenderType = e.PatientInfo.IsMale != null ? (e.PatientInfo.IsMale == true ? WorkOrderGenderType.Man : WorkOrderGenderType.Woman) : WorkOrderGenderType.Unknown,
            };

            string workOrderId = string.Empty;
            ServiceManager.Instance.GetService<IMessageBoxService>().
                ShowActionMessageBox(new RemoteActionMessageBoxController(
                    () =>
                    {
                        try
                        {
                            IWorkOrder workOrder = GetWorkOrder();

                            SetDisplayStatus("GettingOrCreatingWorkOrder");
                            workOrderId = workOrder.GetOrCreateWorkOrderRecordId(patient);
                            if (string.IsNullOrEmpty(workOrderId))
                            {
                                SetDisplayStatus("GetOrCreateWorkOrderFailed");
                            }
                            else
                            {
                                SetDisplayStatus("GetOrCreateWorkOrderSuccessful");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError("GetOrCreateWorkOrder exception: {0}", ex);
                            SetDisplayStatus("CreateWorkOrderFailed");
                        }
                    }, "vCloudActionExecuting"));

            if (!string.IsNullOrEmpty(workOrderId))
            {
                e.WorkOrderId = workOrderId;
            }
            else
            {
                Logger.WriteLineError("Get or Create work order failed");
            }
        }

        /// <summary>
        /// Translates the message key before showing it. Worker threads call it as well as the main
        /// thread.
        /// </summary>
        private void SetDisplayStatus(string message)
        {
            _statusInfoDisplay.StatusText = message.Translate();
        }

        /// <summary>
        /// Throws instead of returning null, so each caller's catch block shows its own failure
        /// status when there is no terminal or no WorkOrder feature.
        /// </summary>
        private IWorkOrder GetWorkOrder()
        {
            lock (_terminalCreatingLocker)
            {
                if (_terminal == null)
                {
                    throw new NullReferenceException("The terminal is null.");
                }

                var workOrder = _terminal.GetFeature<IWorkOrder>(TerminalFeatureType.WorkOrder);
                if (workOrder == null)
                {
                    throw new InvalidOperationException("Can not find the work order function.");
                }

                return workOrder;
            }
        }

        /// <summary>
        /// Maps the tester result onto the service's enum. Any result not listed counts as
        /// ConnectFailed.
        /// </summary>
        public VCloudTestResult TestConnection(
            string host, int port, string account, string password)
        {
            switch (vCloudTerminalTester.Test(host, port, account, password))
            {
                case TerminalTestResult.Successful:
                    return VCloudTestResult.Successful;

                case TerminalTestResult.ConnectFailed:
                    return VCloudTestResult.ConnectFailed;

                case TerminalTestResult.AccountInvalid:
                    return VCloudTestResult.AccountInvalid;

                default:
                    return VCloudTestResult.ConnectFailed;
            }
        }

        /// <summary>
        /// CreateTerminal itself returns early when the service is disabled or no id and account
        /// exist.
        /// </summary>
        public void ConnectVCloudServer()
        {

            lock (_terminalCreatingLocker)
            {
                CreateTerminal();
            }
        }

        /// <summary>
        /// Asks the terminal to disconnect, then checks Status straight away. Only if it already
        /// reads Disconnected are the handlers removed, the terminal disposed and _connected
        /// cleared. Otherwise the terminal stays assigned with its handlers attached.
        /// </summary>
        public void DisconnectVCloudServer()
        {
            lock (_terminalCreatingLocker)
            {
                if (_terminal != null)
                {
                    _terminal.DisConnect(LoginSource.QuitApp);

                    if (Status == VCloudStatus.Disconnected)
                    {
                        var liveVideo = _terminal.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
                        if (liveVideo != null)
                        {
                            liveVideo.PreviewCameraCapured -= OnPreviewCaptureLocalCameraChanged;
                            liveVideo.LiveProtocolChanged -= OnLiveProtocolChanged;
                        }

                        var remedical = _terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                        if (remedical != null)
                        {
                            remedical.ScanDataChanged -= OnRemedicalScanDataChanged;
                        }

                        _terminal.StatusChanged -= OnTermianlStatusChanged;

                        _terminal.Dispose();
                        _terminal = null;
                        _connected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the Enable setter and Reset. True Enable together with a true _connected
        /// rebuilds the terminal, and any other combination closes it.
        /// </summary>
        public void UpdateConnection()
        {
            lock (_terminalCreatingLocker)
            {
                if (Enable && _connected)
                {
                    CreateTerminal();

                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Queues UpdateConnection on the terminal-creator task so the caller does not block on
        /// connecting.
        /// </summary>
        private void Update()
        {
            _terminalCreatrTaskManager.StartNewTaskProxy("UpdateVCloudConnection", () => UpdateConnection());
        }

        /// <summary>
        /// Runs under the lock taken by UpdateConnection. Like DisconnectVCloudServer it tears down
        /// only when Status reads Disconnected after DisConnect, but it also disposes the Remedical
        /// feature. It leaves _connected unchanged, so turning Enable back on reconnects.
        /// </summary>
        private void Close()
        {

            if (_terminal != null)
            {
                _terminal.DisConnect(LoginSource.QuitApp);

                if (Status == VCloudStatus.Disconnected)
                {
                    var liveVideo = _terminal.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
                    if (liveVideo != null)
                    {
                        liveVideo.PreviewCameraCapured -= OnPreviewCaptureLocalCameraChanged;
                        liveVideo.LiveProtocolChanged -= OnLiveProtocolChanged;
                    }

                    var remedical = _terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                    if (remedical != null)
                    {
                        remedical.Dispose();
                        remedical.ScanDataChanged -= OnRemedicalScanDataChanged;
                    }

                    _terminal.StatusChanged -= OnTermianlStatusChanged;

                    _terminal.Dispose();
                    _terminal = null;
                }
            }
        }

        /// <summary>
        /// Stops any running request and clears the patient and package lists before starting a new
        /// lowest-priority thread. Only work orders that are not yet executed and come from the two
        /// listed sources match the filter. Exceptions while starting are logged only.
        /// </summary>
        public void RequestWorkOrders(DateTime dateTimeMin, DateTime dateTimeMax, string patientId = null, string patientName = null)
        {
            try
            {
                StopRequestWorkOrder();

                _workOrderPatients.Clear();
                _workOrderDiagnosisPackages.Clear();

                var filter = new WorkOrderFilter()
                {
                    StartDateTime = dateTimeMin,
                    EndDateTime = dateTimeMax,
                    PatientIdentityCardId = patientId,
                    PatientName = patientName,
                };

                filter.AddWorkOrderState(WorkOrderState.NotExecute); //Not execute
                filter.AddWorkOrderSource(WorkOrderSource.FormWorkList);
                filter.AddWorkOrderSource(WorkOrderSource.ReportToReferringMedicalInstitution);

                _requestWorkOrderThread = ThreadManager.Create("VCloudRequestWorkOrders", LoadWorkOrders, filter, ThreadPriority.Lowest);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("RequestWorkOrders exception:{0}", ex);
            }
        }

        /// <summary>
        /// Creates a record for the given packages with empty strings for the two leading arguments
        /// and the current UTC time. It returns an empty string when the action failed or had not
        /// completed when ShowActionMessageBox returned.
        /// </summary>
        public string CreateWorkOrder(IEnumerable<string> packageIds, PatientInfo patientInfo)
        {
            string workOrderId = string.Empty;
            ServiceManager.Instance.
                GetService<IMessageBoxService>().
                ShowActionMessageBox(new RemoteActionMessageBoxController(
                    () =>
                    {
                        try
                        {
                            var workOrder = GetWorkOrder();

                            SetDisplayStatus("CreatingWorkOrder");
                            var patient = new WorkOrderPatient()
                            {
                                Birthday = patientInfo.BirthDay,
                                IdentityCardId = patientInfo.PatientId,
                                FirstName = patientInfo.FirstName,
                                LastName = patientInfo.FamilyName,
                                GenderType = patientInfo.IsMale != null ? (patientInfo.IsMale == true ? WorkOrderGenderType.Man : WorkOrderGenderType.Woman) : WorkOrderGenderType.Unknown,
                            };

                            var dateTime = DateTime.UtcNow;

                            workOrderId = workOrder.CreateWorkOrderRecord(string.Empty, string.Empty, packageIds,
                                dateTime, patient);

                            SetDisplayStatus(string.IsNullOrEmpty(workOrderId) ? "CreateWorkOrderFailed" : "CreateWorkOrderSuccessful");
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError("CreateWorkOrder exception: {0}", ex);
                            SetDisplayStatus("CreateWorkOrderFailed");
                        }
                    }, "vCloudActionExecuting"));

            if (string.IsNullOrEmpty(workOrderId))
            {
                Logger.WriteLineError("Get or Create workOrder failed");
            }

            return workOrderId;
        }

        /// <summary>
        /// Returns false without doing anything when no exam is running. Otherwise it starts a
        /// thread that marks the exam's work order as executed.
        /// </summary>
        public bool ExecuteWorkOrder()
        {
            var runningExam = ServiceManager.Instance.GetService<IRunningExam>();
            if (runningExam.CurrentExam != null)
            {
                StopExecuteWorkOrder();

                _executeWorkOrderThread = ThreadManager.Create("VCloudExecuteWorkOrder", SelectWorkOrder, runningExam.CurrentExam, ThreadPriority.Lowest);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the package list before the loader thread refills it through the main dispatcher.
        /// </summary>
        public void RequestDiagnosisPackages()
        {
            try
            {
                StopRequestDiagnosisPackages();

                _diagnosisPackages.Clear();
                _requestDiagnosisPackagesThread = ThreadManager.Create("VCloudRequestDiagnosisPackages", LoadDiagnosisPackages, null, ThreadPriority.Lowest);

            }
            catch (Exception ex)
            {
                Logger.WriteLineError("RequestDiagnosisPackages exception:{0}" , ex);
            }
        }

        /// <summary>
        /// Clears the packages of the previous work order, then loads those of the given id on a
        /// new thread.
        /// </summary>
        public void RequestWorkOrderDiagnosisPackages(string workOrderId)
        {
            try
            {
                StopRequestWorkOrderDiagnosisPackage();

                _workOrderDiagnosisPackages.Clear();
                _requestWorkOrderDiagnosisPackagesThread = ThreadManager.Create("VCloudRequestWorkOrderDiagnosisPackage", LoadWorkOrderDiagnosisPackages, workOrderId, ThreadPriority.Lowest);

            }
            catch (Exception ex)
            {
                Logger.WriteLineError("RequestWorkOrderDiagnosisPackages exception:{0}", ex);
            }
        }

        /// <summary>
        /// Stops the three request threads. The execute-work-order thread is left running.
        /// </summary>
        public void CloseWorkOrderRequest()
        {
            StopRequestWorkOrder();
            StopRequestWorkOrderDiagnosisPackage();
            StopRequestDiagnosisPackages();
        }

        /// <summary>
        /// Handlers are detached first, so events raised while disconnecting no longer reach this
        /// service. The blocking disconnect then runs on its own thread and is awaited for at most
        /// 3000 ms. Its exceptions are ignored, and the terminal is disposed after the wait even if
        /// the disconnect has not finished.
        /// </summary>
        private void CloseConnection(IvCloudTerminal terminal)
        {
            using (new Performance("Close cloud connection."))
            {
                if (terminal != null)
                {
                    var liveVideo = terminal.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
                    if (liveVideo != null)
                    {
                        liveVideo.PreviewCameraCapured -= OnPreviewCaptureLocalCameraChanged;
                        liveVideo.LiveProtocolChanged -= OnLiveProtocolChanged;
                    }

                    var remedical = terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                    if (remedical != null)
                    {
                        remedical.ScanDataChanged -= OnRemedicalScanDataChanged;
                    }

                    terminal.StatusChanged -= OnTermianlStatusChanged;

                    // 有可能正在连接，所以不能使用using的方式，因为disconnect是阻塞的，因此需要异步关闭。
                    ThreadManager.Create("CloseCloudConnection", o =>
                    {
                        try
                        {
                            terminal.DisConnect(LoginSource.QuitApp);

                        }
                        catch (Exception)
                        {
                        }

                        return 0;
                    }).Join(TimeSpan.FromMilliseconds(3000));
                    terminal.Dispose();
                }
            }
        }

        /// <summary>
        /// Clears both the terminal and _connected, so a later UpdateConnection will not reconnect
        /// until _connected is set again.
        /// </summary>
        public void CloseConnection()
        {
            lock (_terminalCreatingLocker)
            {
                CloseConnection(_terminal);
                _terminal = null;
                _connected = false;
            }
        }

        /// <summary>
        /// Affects only pushers created after this call.
        /// </summary>
        public void SetMainWindowHandle(IntPtr mainWindowHandle)
        {
            _videoOutputWindowHandle = mainWindowHandle;
        }

        /// <summary>
        /// Fetches the records matching the filter and turns each into a new patient with a fresh
        /// Guid. The record id goes into the exam's extra info, where the upload and execute paths
        /// read it back. The diagnosis package names are joined with '-', so "A" and "B" give
        /// "A-B". The list is handed to the main dispatcher to be added. An abort from
        /// StopRequestWorkOrder is caught and logged.
        /// </summary>
        private uint LoadWorkOrders(object args)
        {
            try
            {
                var workOrder = GetWorkOrder();
                SetDisplayStatus("RequestingWorkOrder");
                var filter = args as WorkOrderFilter;
                var workOrders = workOrder.GetWorkOrderRecords(0, 10000, filter);
                if (!workOrders.Any())
                {
                    SetDisplayStatus("NoWorkOrders");
                    return 0;
                }

                var patients = new List<IPatientProfile>();
                foreach (var wk in workOrders)
                {
                    var patientInfo = new PatientInfo(Guid.NewGuid())
                    {
                        PatientId = wk.Patient.IdentityCardId,
                        BirthDay = wk.Patient.Birthday,
                        FirstName = wk.Patient.FirstName,
                        FamilyName = wk.Patient.LastName,
                        Gender = wk.Patient.GenderType,
                    };

                    var examInfo = new ExamInfo(patientInfo);
                    examInfo.Source = wk.Source.ToString();
                    examInfo.ExtraInfo = ExamExtraInfoHelper.AddWorkOrderIdToXml(examInfo.ExtraInfo, wk.Id);

                    var packages = wk.DiagnosisPackages.Select(m => m.Name).ToList();
                    WorkOrderAppendix appendix = new WorkOrderAppendix
                    {
                        AppointDateTime = wk.AppointmentTime,
                        DiagnosisPackages = string.Join("-", packages),
                        WorkOrderId = wk.Id
                    };

                    patientInfo.UpdateWorkOrderAppendix(appendix);

                    patients.Add(patientInfo.Profile);
                }

                // Alwayes push the result to status bar.
                ServiceManager.MainDispatcher.BeginInvoke(VDispatcherPriority.Background, list => { _workOrderPatients.AddRange(list); SetDisplayStatus("RequestWorkOrderSuccessful"); }, patients);

            }
            catch (ThreadAbortException ex)
            {
                Logger.WriteLineError("Thread RequestWorkOrder is aborted: {0}", ex);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("RequestWorkOrderThread exception: {0}", ex);
                SetDisplayStatus("RequestWorkOrderFailed");
            }

            return 0;
        }

        /// <summary>
        /// Converts each summary into a proxy with id and name, then adds them through the main
        /// dispatcher. No summaries shows NoDiagnosisPackages, and an abort from
        /// StopRequestDiagnosisPackages is only logged.
        /// </summary>
        private uint LoadDiagnosisPackages(object args)
        {
            try
            {
                var workOrders = GetWorkOrder();
                SetDisplayStatus("RequestingDiagnosisPackages");

                var diagnosisPackageSummaries = workOrders.GetDiagnosisPackageSummaries();
                if (!diagnosisPackageSummaries.Any())
                {
                    SetDisplayStatus("NoDiagnosisPackages");
                    return 0;
                }

                var dianosisPackages = new List<DiagnosisPackageSummaryProxy>();
                foreach (var wds in diagnosisPackageSummaries)
                {
                    var dp = new DiagnosisPackageSummaryProxy() { ID = wds.Id, Name = wds.Name };
                    dianosisPackages.Add(dp);
                }

                ServiceManager.MainDispatcher.BeginInvoke(
                    VDispatcherPriority.Background,
                    dps =>
                    {
                        _diagnosisPackages.AddRange(dps);
                        SetDisplayStatus("RequestDiagnosisPackagesSuccessful");
                    },
                    dianosisPackages);
            }
            catch (ThreadAbortException ex)
            {
                Logger.WriteLineError("Thread RequestDiagnosisPackages is aborted: {0}", ex);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("RequestDiagnosisPackagesThread exception: {0}", ex);
                SetDisplayStatus("RequestDiagnosisPackagesFailed");
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// The thread argument must be the work-order id string. Each package proxy carries its
        /// diagnosis item names. A record without packages shows NoDiagnosisPackages and leaves the
        /// list empty.
        /// </summary>
        private uint LoadWorkOrderDiagnosisPackages(object args)
        {
            try
            {
                var workOrderId = (string)args;
                var workOrders = GetWorkOrder();
                SetDisplayStatus("RequestingDiagnosisPackages");

                var workOrderRecord = workOrders.GetWorkOrderRecord(workOrderId);
                if (!workOrderRecord.DiagnosisPackages.Any())
                {
                    SetDisplayStatus("NoDiagnosisPackages");
                    return 0;
                }

                var proxies = new List<DiagnosisPackageProxy>();

                foreach (var wdp in workOrderRecord.DiagnosisPackages)
                {
                    var dp = new DiagnosisPackageProxy()
                    {
                        ID = wdp.Id,
                        Name = wdp.Name,
                        DiagnosisItems = wdp.DiagnosisItems.Select(x => x.Name).ToList(),
                    };
                    proxies.Add(dp);
                }

                ServiceManager.MainDispatcher.BeginInvoke(
                    VDispatcherPriority.Background,
                    x =>
                    {
                        _workOrderDiagnosisPackages.AddRange(x);
                        SetDisplayStatus("RequestDiagnosisPackagesSuccessful");
                    },
                    proxies);
            }
            catch (ThreadAbortException ex)
            {
                Logger.WriteLineError("Thread RequestWorkOrderDiagnosisPackages is aborted: {0}", ex);
            }
            catch (Exception exception)
            {
                Logger.WriteLineError("RequestWorkOrderDiagnosisPackagesThread exception: {0}", exception);
                SetDisplayStatus("RequestDiagnosisPackagesFailed");
            }

            return 0;
        }

        /// <summary>
        /// Marks the running exam's work order as executed. An exam without a WorkOrderId leaves
        /// the status at ExecutingWorkOrder and changes nothing on the server.
        /// </summary>
        private uint SelectWorkOrder(object args)
        {
            try
            {
                var examInfo = (ExamInfo)args;
                var workOrders = GetWorkOrder();

                SetDisplayStatus("ExecutingWorkOrder");
                var workOrderId = ExamExtraInfoHelper.GetAtrributeValue(examInfo.ExtraInfo, "WorkOrderId");

                if (!string.IsNullOrEmpty(workOrderId))
                {
                    workOrders.UpdateWorkOrderRecordState(workOrderId, WorkOrderRecordState.Executed);
                    SetDisplayStatus("ExecuteWorkOrderSuccessful");
                }
            }
            catch (ThreadAbortException exception)
            {
                Logger.WriteLineError("Thread ExecuteWorkOrder is aborted: {0}", exception);
            }
            catch (Exception exception)
            {
                Logger.WriteLineError("ExecuteWorkOrderThread exception:{0}", exception);
                SetDisplayStatus("ExecuteWorkOrderFailed");
            }

            return 0;
        }

        /// <summary>
        /// Example: a thread that has finished joins at once and is just cleared. One still running
        /// after 500 ms is aborted, which the loader sees as ThreadAbortException. Failures while
        /// aborting are logged, and the field is cleared in either case.
        /// </summary>
        private void StopRequestWorkOrder()
        {
            if (_requestWorkOrderThread != null && !_requestWorkOrderThread.Join(500))
            {
                try
                {
                    _requestWorkOrderThread.Abort();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Error when stop request work orders thread: {0}", ex);
                }
            }

            _requestWorkOrderThread = null;
        }

        private void StopRequestDiagnosisPackages()
        {
            if (_requestDiagnosisPackagesThread != null && !_requestDiagnosisPackagesThread.Join(500))
            {
                try
                {
                    _requestDiagnosisPackagesThread.Abort();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Error when stop request diagnosis package thread: {0}", ex);
                }
            }

            _requestDiagnosisPackagesThread = null;
        }

        private void StopExecuteWorkOrder()
        {
            if (_executeWorkOrderThread != null && !_executeWorkOrderThread.Join(500))
            {
                try
                {
                    _executeWorkOrderThread.Abort();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Error when stop execute work order thread: {0}", ex);
                }
            }

            _executeWorkOrderThread = null;
        }

        private void StopRequestWorkOrderDiagnosisPackage()
        {
            if (_requestWorkOrderDiagnosisPackagesThread != null && !_requestWorkOrderDiagnosisPackagesThread.Join(500))
            {
                try
                {
                    _requestWorkOrderDiagnosisPackagesThread.Abort();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Error when stop request work order diagnosis package thread: {0}", ex);
                }
            }

            _requestWorkOrderDiagnosisPackagesThread = null;
        }

        /// <summary>
        /// Callers hold _terminalCreatingLocker. Nothing happens unless the service is enabled and
        /// a device id or account exists. Status is set to Disconnected and any old terminal is
        /// closed before the new one is built. Example: remote upload on, live video off, camera
        /// live on, work orders off and no remote examination service give the features [Remedical,
        /// Live]. Any exception leaves _terminal null and Status Disconnected.
        /// </summary>
        private void CreateTerminal()
        {
            if (string.IsNullOrEmpty(_dongleOrProcessorId)
                && string.IsNullOrEmpty(Account))
            {
                Logger.WriteLineError("Terminal account is empty when login to cloud service");
                return;
            }

            if (!Enable)
            {
                return;
            }


            try
            {
                Status = VCloudStatus.Disconnected;

                CloseConnection(_terminal);
                _terminal = null;

                var builder = new vCloudTerminalBuilder();
                var enableFeatures = new List<TerminalFeatureType>();

                if (EnableRemedical)
                {
                    enableFeatures.Add(TerminalFeatureType.Remedical);
                }

                if (EnableLiveVideo || _enableCameraLive)
                {
                    enableFeatures.Add(TerminalFeatureType.Live);
                }

                if (EnableWorkOrder)
                {
                    enableFeatures.Add(TerminalFeatureType.WorkOrder);
                }
                
                // The remote examination feature is requested whenever that service is registered,
                // whatever the switches are.
                if (ServiceManager.Instance.GetService<IRemoteExaminationService>() != null)
                {
                	enableFeatures.Add(TerminalFeatureType.RemoteExamination);
                }


                BuildTerminal(enableFeatures, builder);
                var terminal = builder.Connect();
                _terminal = terminal;

                // Subscribing after Connect misses status changes made during Connect, so the
                // handler is also called once by hand below.
                _terminal.StatusChanged += OnTermianlStatusChanged;

                _terminalUniqueId = _terminal.UniqueId;
                OnTermianlStatusChanged(null, EventArgs.Empty); //Manual fire the first time.
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Create vCloud Terminal error:{0}", ex);
                Status = VCloudStatus.Disconnected;
            }
        }

        /// <summary>
        /// Factory for derived classes. The pusher reports live state through the given callback.
        /// </summary>
        protected RtmpPusher CreateRtmpPusher(Action<LiveStates> updateState)
        {
            return new RtmpPusher(updateState);
        }

        /// <summary>
        /// Adds the screen size, the output window handle and the start and stop notifications to
        /// what the caller passes. OpenTest also passes this method to the test runner as its
        /// pusher factory.
        /// </summary>
        protected RtcPusher CreatePusher(uint roomId, string terminalId, string userSign, ResolutionMode mode, PushDataSourceType pushDataSourceType, Action<LiveStates> updateLiveState)
        {
            return new RtcPusher(roomId, terminalId, userSign, _primaryScreenWidth, _primaryScreenHeight, mode, pushDataSourceType, updateLiveState, _videoOutputWindowHandle, StartLiveNotification, StopLiveNotification);
        }

        public event EventHandler<bool> LiveIndicatorVisibilityChanged;

        public event EventHandler<LiveNotificationInfoArgs> LiveNotification;

        /// <summary>
        /// Raises LiveNotification with the terminal's size, and StopLiveNotification raises it
        /// with zero size.
        /// </summary>
        private void StartLiveNotification(int terminalwidth, int termnalheight)
        {
            LiveNotification?.Invoke(this, new LiveNotificationInfoArgs(true, terminalwidth, termnalheight));
        }

        private void StopLiveNotification()
        {
            LiveNotification?.Invoke(this, new LiveNotificationInfoArgs(false, 0, 0));
        }

        /// <summary>
        /// Wraps the device id in fixed text, hashes it as UTF-16 (Encoding.Unicode) with the MD5
        /// helper and lowercases the result, so the same id always yields the same value.
        /// </summary>
        protected string GetPasswordForDongleId()
        {
            return MD5.GetHashString($"V1N{_dongleOrProcessorId}N0", Encoding.Unicode).ToLower();
        }

        /// <summary>
        /// Keeps the remote upload list in line with the scan data. A new scan data shows as
        /// Uploading, and status changes map one to one, except that AccountInvalid is shown as
        /// Successful. Statuses not listed leave the entry unchanged.
        /// </summary>
        private void OnRemedicalScanDataChanged(object sender, ScanDataChangedEventArgs args)
        {
            var changeType = args.ChangeType;
            var scanData = args.ScanData;

            if (changeType == ScanDataChangeType.StatusChanged)
            {
                var status = scanData.Status;
                var filePath = scanData.VidFilePath;

                switch (status)
                {
                    case UploadStatus.Uploading:
                        _uploadInfoProvider.UpdateFileInfo(filePath, UploadFileStatus.Uploading, "");
                        break;

                    case UploadStatus.Waiting:
                        _uploadInfoProvider.UpdateFileInfo(filePath, UploadFileStatus.Waiting, "");
                        break;

                    case UploadStatus.Failed:
                        _uploadInfoProvider.UpdateFileInfo(filePath, UploadFileStatus.Failed, "");
                        break;

                    case UploadStatus.Successful:
                    case UploadStatus.AccountInvalid:
                        _uploadInfoProvider.UpdateFileInfo(filePath, UploadFileStatus.Successful, "");
                        break;
                }


            }

            if (changeType == ScanDataChangeType.Create)
            {
                var filePath = scanData.VidFilePath;

                _uploadInfoProvider.UpdateFileInfo(filePath, UploadFileStatus.Uploading, "");
            }
        }

        /// <summary>
        /// Maps the terminal status onto Status. Connected also stops the local preview camera,
        /// attaches the live and upload handlers, pushes the camera settings, lists failed uploads
        /// for retry and reads the organization name. Stopped detaches the handlers and disposes
        /// and releases the terminal. _vCloudUsingCamera ends true only while a terminal remains
        /// Connected.
        /// </summary>
        private void OnTermianlStatusChanged(object sender, EventArgs eventArgs)
        {
            if (_terminal != null)
            {
                _vCloudUsingCamera = false;
                switch (_terminal.Status)
                {
                    case TerminalStatus.Stopped:
                        Status = VCloudStatus.Stoped;
                        break;

                    case TerminalStatus.QrCodeExpired:
                        Status = VCloudStatus.QrExpired;
                        break;

                    case TerminalStatus.QrCodeNotScanned:
                        Status = VCloudStatus.QrNotScan;
                        break;

                    // The local preview device is released before the terminal takes over the
                    // camera.
                    case TerminalStatus.Connected:
                        _vCloudUsingCamera = true;
                        StoppedPreviewCamera();
                        Status = VCloudStatus.Connected;
                        _connected = true;
                        break;
                    case TerminalStatus.AccountInvalid:
                        Status = VCloudStatus.AccountInvalid;
                        break;

                    default:
                        Status = VCloudStatus.Disconnected;
                        break;
                }
            }
            Logger.ForceWriteLine("VcloudService: Connected Host:{0}, Status:{1}", Host, Status);
            if (_terminal != null)
            {
                var liveVideo = _terminal.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
                if (liveVideo != null)
                {
                    if (_terminal.Status == TerminalStatus.Connected)
                    {
                        ClearPreviewCameraImage();

                        liveVideo.PreviewCameraCapured += OnPreviewCaptureLocalCameraChanged;
                        liveVideo.LiveProtocolChanged += OnLiveProtocolChanged;

                        var settingQuality = _systemSettingManager.Parameters.GetItem("VCloudCameraImageQuality") as StringParameter;
                        var showCameraPreviewImage = _systemSettingManager.Parameters.GetItem("VCloudShowCameraPreviewImage") as BoolParameter;
                        var vCloudCaptureAudioParameter = _systemSettingManager.Parameters.GetItem("VCloudCaptureAudio") as BoolParameter;

                        var enalbedPreviewCamera = (showCameraPreviewImage != null && showCameraPreviewImage.Value);

                        // The quality setting is parsed by enum name, with HD1080P used when the
                        // parameter is missing. A name that is not in ResolutionMode makes
                        // Enum.Parse throw.
                        var mode = settingQuality == null ?
                            ResolutionMode.HD1080P : (ResolutionMode)Enum.Parse(typeof(ResolutionMode), settingQuality.Value);

                        // The audio-capture setting is inverted into the mute flag, so capturing
                        // audio means not muted.
                        ChangeCameraSetting(_enableCameraLive, enalbedPreviewCamera, (int)mode, !vCloudCaptureAudioParameter.Value);
                    }
                    else if (_terminal.Status == TerminalStatus.Stopped)
                    {
                        liveVideo.PreviewCameraCapured -= OnPreviewCaptureLocalCameraChanged;
                        liveVideo.LiveProtocolChanged -= OnLiveProtocolChanged;
                    }
                }


                var remedical = _terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                if (remedical != null)
                {
                    if (_terminal.Status == TerminalStatus.Connected)
                    {
                        remedical.ScanDataChanged += OnRemedicalScanDataChanged;

                        var scanDatas = remedical.GetScanDatas();
                        if (scanDatas != null)
                        {
                            // Scan data that failed earlier, possibly in a previous session, are
                            // listed again so the user can retry or remove them.
                            var uploadFailedscanDatas = scanDatas.Where(x => x.Status == UploadStatus.Failed).ToList();
                            foreach (var scanData in uploadFailedscanDatas)
                            {
                                _uploadInfoProvider.AddFailedUploadInfo(scanData.VidFilePath);
                            }
                        }
                    }
                    else if (_terminal.Status == TerminalStatus.QrCodeNotScanned)
                    {
                        remedical.ScanDataChanged -= OnRemedicalScanDataChanged;
                    }
                    else if (_terminal.Status == TerminalStatus.Stopped)
                    {
                        remedical.ScanDataChanged -= OnRemedicalScanDataChanged;

                        _terminal.StatusChanged -= OnTermianlStatusChanged;

                        _terminal.Dispose();
                        _terminal = null;
                    }
                }

                // Skipped when the Stopped branch above has released the terminal.
                if (_terminal != null && _terminal.Status == TerminalStatus.Connected)
                {
                    var organizationName = _terminal.GetOrganizationName();
                    OrganizationName = organizationName;
                }
            }

            if (_terminal == null || _terminal.Status != TerminalStatus.Connected)
            {
                _vCloudUsingCamera = false;
            }
        }

        /// <summary>
        /// Looks up the Remedical feature under the lock and deletes the scan data matching the
        /// failed file. Nothing happens without a terminal or feature.
        /// </summary>
        private void OnRemoveAction(UploadFileInfo uploadFileInfo)
        {
            lock (_terminalCreatingLocker)
            {
                if (_terminal != null)
                {
                    var remedical = _terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                    if (remedical != null)
                    {
                        var scanDatas = remedical.GetScanDatas();

                        DeleteScanData(uploadFileInfo, scanDatas);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the failed file from disk. Errors, such as a file that is already gone, are
        /// ignored.
        /// </summary>
        private static void OnVstaionRemoveAction(UploadFileInfo uploadFileInfo)
        {
            try
            {
                AlsarenFile.Delete(uploadFileInfo.FailedPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Matches on the file path ignoring case, so "D:\A.vid" matches "d:\a.vid". A null list or
        /// no match does nothing, and errors from Delete are ignored.
        /// </summary>
        private static void DeleteScanData(UploadFileInfo uploadFileInfo,
            IEnumerable<IvCloudScanData> scanDatas)
        {
            var ivCloudScanData = scanDatas?.FirstOrDefault(x =>
                string.Compare(x.VidFilePath, uploadFileInfo.FailedPath,
                    StringComparison.OrdinalIgnoreCase) == 0);
            if (ivCloudScanData != null)
            {
                try
                {
                    ivCloudScanData.Delete();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Resets the matching scan data to Waiting and queues each one again. A failure on one
        /// item is logged and the rest are still queued. Nothing happens without a terminal or
        /// Remedical feature.
        /// </summary>
        private void OnRetryAction(IList<UploadFileInfo> uploadFileInfos)
        {
            lock (_terminalCreatingLocker)
            {
                if (_terminal != null)
                {
                    var remedical = _terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                    if (remedical != null)
                    {
                        var scanDatas = remedical.GetScanDatas();

                        var cloudScanDatas = ResetScanDatas(uploadFileInfos, scanDatas);

                        foreach (var ivCloudScanData in cloudScanDatas)
                        {
                            using (new Performance("Add scan data to upload queue."))
                            {
                                try
                                {
                                    remedical.UploadScanData(ivCloudScanData);
                                }
                                catch (Exception e)
                                {
                                    Logger.WriteLineError("Add scan data to upload queue fail:{0}", e);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads again from each entry's FilePath, while removal deletes its FailedPath.
        /// </summary>
        private void OnVstaionRetryAction(IList<UploadFileInfo> uploadFileInfos)
        {
            var paths = uploadFileInfos.Select(x => x.FilePath).ToList();

            StartVstationUpload(paths);
        }

        /// <summary>
        /// Infos without a matching scan data are skipped. Every match is forced to Waiting before
        /// the list is returned, and a null scan-data list yields an empty result.
        /// </summary>
        private static List<IvCloudScanData> ResetScanDatas(IList<UploadFileInfo> uploadFileInfos,
            IEnumerable<IvCloudScanData> cloudScanDatas)
        {
            List<IvCloudScanData> list = new List<IvCloudScanData>();

            if (cloudScanDatas == null)
            {
                return list;
            }

            foreach (var uploadFileInfo in uploadFileInfos)
            {
                var ivCloudScanData = cloudScanDatas.FirstOrDefault(x =>
                    string.Compare(x.VidFilePath, uploadFileInfo.FailedPath, StringComparison.OrdinalIgnoreCase) == 0);

                if (ivCloudScanData != null)
                {
                    list.Add(ivCloudScanData);
                }
            }

            foreach (var ivCloudScanData in list)
            {
                ivCloudScanData.ForceUpdateStaus(UploadStatus.Waiting);
            }

            return list;
        }

        public void SkipCurrentItemTest(CancellationTokenSource cancellationTokenSource)
        {
            _vCloudServiceTest?.Skip(cancellationTokenSource);
        }

        /// <summary>
        /// Replaces any open test, then takes the leading run of digits and dots from the Revision
        /// setting. Example: "1.7.0 beta" gives "1.7.0", "abc" gives "" and an empty setting gives
        /// "". It returns the test item ids and subscribes to the test's status changes.
        /// </summary>
        public IReadOnlyList<string> OpenTest()
        {
            CloseTest();

            var localVersion = ServiceManager.AppSettings("Revision", "1.7.0").Trim();
            var number = string.Empty;
            if (localVersion.ToCharArray().Any())
            {
                var crr = localVersion.ToCharArray();
                var i = 0;
                while (crr[i].CompareTo('0') >= 0 && crr[i].CompareTo('9') <= 0 || crr[i].CompareTo('.') == 0)
                {
                    number += crr[i++];
                    if (i >= crr.Length)
                        break;
                }
            }

            _vCloudServiceTest = new VCloudServiceTest(number, UploadFolder, CreatePusher);
            var items = _vCloudServiceTest.Items.Select(x => x.Id).ToList();

            _vCloudServiceTest.TestStatusChanged += OnTestStatusChanged;

            return items;
        }

        /// <summary>
        /// A blank terminal name falls back to the device id. The current Live feature is passed,
        /// or null when there is no terminal or feature.
        /// </summary>
        public void ExecuteTest(CancellationTokenSource cancellationTokenSource, string vCloudHost, int vCloudPort,
            bool enableRemedical, bool enableLiveUs, string terminalName)
        {
            if (string.IsNullOrEmpty(terminalName))
            {
                terminalName = _dongleOrProcessorId;
            }

            var liveVideo = _terminal?.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
            _vCloudServiceTest.Execute(cancellationTokenSource, vCloudHost, vCloudPort, enableRemedical, enableLiveUs, false, liveVideo, terminalName);
        }

        /// <summary>
        /// Detaching before Close stops status events from a closing test from reaching this
        /// service.
        /// </summary>
        public void CloseTest()
        {
            if (_vCloudServiceTest != null)
            {
                _vCloudServiceTest.TestStatusChanged -= OnTestStatusChanged;
                _vCloudServiceTest.Close();
                _vCloudServiceTest = null;
            }
        }

        /// <summary>
        /// Translates the error key and fills in its parameter when one is given. Example: "Failed
        /// {0}" with parameter 5 gives "Failed 5". With no error the message stays empty.
        /// </summary>
        private void OnTestStatusChanged(object sender, VCloudServiceTestResult e)
        {
            var message = string.Empty;

            if (!string.IsNullOrEmpty(e.ErrorMessage))
            {
                message = e.ErrorMessage.Translate();
                if (e.MessageParam != null)
                {
                    message = string.Format(message, e.MessageParam);
                }
            }

            OnVCloudServiceTestStatusChanged(new VCloudServiceTestStatusArgs(e.TestItemId, e.Status, message));
        }

        protected virtual void OnVCloudServiceTestStatusChanged(VCloudServiceTestStatusArgs e)
        {
            VCloudServiceTestStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Default upload root plus a "vCloud" subfolder. The constructor creates it and the test
        /// runner receives it.
        /// </summary>
        protected static readonly string UploadFolder = Path.Combine(ResourceManager.GetValue<string>("PathManager", "UploadRepository", @"d:\UploadRepository"), "vCloud");



        /// <summary>
        /// Brings Enable and _connected back in line with the stored VCloudEnable and
        /// VCloudConnected values.
        /// </summary>
        public void Reset()
        {
            // The connection is rebuilt only when the in-memory state differs from the stored
            // settings, which avoids rebuilding it for nothing.
            if (Enable != _vCloudEnalbedParameter.Value || _connected != _vCloudConnectedParameter.Value)
            {
                // _connected is restored before Enable is set, because the Enable setter calls
                // UpdateConnection, which reads _connected. When Enable is unchanged its setter
                // does nothing, so the connection is updated here.
                _connected = ((BoolParameter)(_systemSettingManager.Parameters.GetItem("VCloudConnected"))).Value;
                var enable = ((BoolParameter)(_systemSettingManager.Parameters.GetItem("VCloudEnable"))).Value;
                if (Enable == enable)
                {
                    UpdateConnection();
                }
                else
                {
                    Enable = enable;
                }
            }
        }

        /// <summary>
        /// Returns the version file's text with trailing CR and LF removed. A read failure keeps
        /// "N/A". When the file is absent the PC_OS setting is used, and "N/A" is returned when
        /// that setting is empty.
        /// </summary>
        private string GetPcOsVersion()
        {
            string p = "N/A";

            if (AlsarenFile.Exists(OsImageFile))
            {
                try
                {
                    using (StreamReader sr = new AlsarenStreamReader(OsImageFile))
                    {
                        p = sr.ReadToEnd();
                        p = p.TrimEnd('\r', '\n');
                    }
                }
                catch
                {

                }
            }
            else
            {
                var ver = ResourceManager.GetValue("PC_OS", "Version", string.Empty);
                if (!string.IsNullOrEmpty(ver))
                {
                    p = ver;
                }
            }

            return p;
        }

        /// <summary>
        /// Stores the camera-live flag even without a terminal, which changes the feature list at
        /// the next CreateTerminal. The settings, together with the device ids, OS version, product
        /// type, CPU id and dongle id, reach the terminal only when a Live feature exists. The
        /// camera is enabled there only when both the flag and EnableLiveVideo are true.
        /// </summary>
        public void ChangeCameraSetting(bool enable, bool showPreviewImage, int imageQulaity, bool isMute)
        {
            _enableCameraLive = enable;
            string deviceId = string.Empty;
            string deviceSerialNumber = string.Empty;

            if (_terminal != null)
            {
                var liveVideo = _terminal.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
                if (liveVideo != null)
                {

                    var displayManager = ServiceManager.Instance.GetService<IDisplayManager>();

                    displayManager.AchieveDeviceIds(ref deviceId, ref deviceSerialNumber);

                    // 操作系统版本
                    var pcOsVer = GetPcOsVersion();

                    // 产品类型
                    var terminalType = ResourceManager.AppSettings("Product", "ProductName", "Unknown");

                    // 机器码 
                    displayManager.AchieveDeviceIds(ref deviceId, ref deviceSerialNumber);

                    // 处理器ID 
                    string processorId = ServiceManager.Instance.GetService<IHostManager>().GetCpuId();

                    //加密锁id
                    string dongleId = ServiceManager.Instance.GetService<ILicenseManager>()?.DongleId;

                    liveVideo.ChangeCameraSettings(enable && EnableLiveVideo, deviceId, deviceSerialNumber, showPreviewImage,
                        (ResolutionMode)imageQulaity, EnableLiveVideo, isMute, dongleId, terminalType, processorId, pcOsVer);
                }
            }
        }

        /// <summary>
        /// Errors from clearing the cache are logged and not passed to the caller.
        /// </summary>
        public void ClearRemedicalCache()
        {
            lock (_terminalCreatingLocker)
            {
                try
                {
                    if (_terminal != null)
                    {
                        var remedical = _terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
                        if (remedical != null)
                        {
                            remedical.ClearExamRecorderCache();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"ClearRemedicalCache ex: {ex}");
                }
            }
        }

        public string GetDefaultOrganizationName()
        {
            return vCloudTerminalBuilder.DefaultHospitalOrganizationName;
        }

        /// <summary>
        /// Returns false when there is no terminal or Live feature.
        /// </summary>
        public bool GetIsLiveRtcProtocol()
        {
            var isLive = false;
            var liveVideo = _terminal?.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
            if (liveVideo != null)
            {
                isLive = liveVideo.GetIsLiveRtcProtocol();
            }

            return isLive;
        }

        /// <summary>
        /// Refreshes the cached value from the Live feature when there is one, and otherwise
        /// returns the last value read.
        /// </summary>
        public bool GetIsPushLiveOnce()
        {
            var liveVideo = _terminal?.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
            if (liveVideo != null)
            {
                _isPushOnce = liveVideo.IsPushOnce;
            }

            return _isPushOnce;
        }

        /// <summary>
        /// Does nothing while the terminal is using the camera or the local device is already
        /// running. Otherwise it detaches and disposes the terminal's Live feature, then opens the
        /// first video input device at the resolution the derived class picks. With no device
        /// nothing starts, and errors are logged.
        /// </summary>
        public void CapuredPreviewCamera()
        {
            try
            {
                if (_vCloudUsingCamera || (_videoSource?.IsRunning ?? false))
                {
                    return;
                }

                ILiveVideo liveVideo = _terminal?.GetFeature<ILiveVideo>(TerminalFeatureType.Live);
                if (liveVideo != null)
                {
                    liveVideo.PreviewCameraCapured -= OnPreviewCaptureLocalCameraChanged;
                    liveVideo.Dispose();
                }

                var videoDev = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                if (videoDev.Count > 0)
                {
                    _videoSource = new VideoCaptureDevice(videoDev[0].MonikerString);
                    _videoSource.VideoResolution = SelectVideoResolution(_videoSource);
                    _videoSource.NewFrame += OnNewFrame;
                    _videoSource.Start();
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"CapuredPreviewCamera Exception: {e}");
            }
        }

        /// <summary>
        /// Detaches the frame handler before stopping so no frame arrives after this call, then
        /// waits for the device to stop. It raises CameraPlayChanged even when no camera was
        /// running.
        /// </summary>
        public void StoppedPreviewCamera()
        {
            if (_videoSource != null)
            {
                _videoSource.NewFrame -= OnNewFrame;
                _videoSource.SignalToStop();
                _videoSource.WaitForStop();
                _videoSource = null;
            }

            ClearPreviewCameraImage();
        }

        public void ClearPreviewCameraImage()
        {
            CameraPlayChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<VideoFrameData> PreviewCameraDataChanged;
        public event EventHandler CheckEnableVcloudStatusChanged;
        public event EventHandler LiveProtocolChanged;
        public event EventHandler OrganizationNameChanged;

        /// <summary>
        /// Exceptions from the conversion or from handlers are swallowed, so one bad frame does not
        /// reach the AForge capture thread that raised the event.
        /// </summary>
        private void OnNewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            try
            {
                PreviewCameraDataChanged?.Invoke(this, NewFrameToVideoFrame(eventArgs));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the config upgrader only when the first field of the first stored server entry
        /// equals the fixed name in the check. A missing setting or any other name leaves the
        /// configs untouched.
        /// </summary>
        private void UpgradeVCloudConfigs()
        {
            var configParam = _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudServers");
            var currConfig = configParam?.Value?.Split(';').FirstOrDefault();
            if (currConfig?.Split(',').FirstOrDefault() == "杏聆荟")
            {
                new vCloudConfigUpgrader(_systemSettingManager).Upgrade();
            }
        }

        /// <summary>
        /// Forwards the terminal's preview frames through the same event the local camera uses, so
        /// subscribers see one source.
        /// </summary>
        private void OnPreviewCaptureLocalCameraChanged(object sender, VideoFrameData e)
        {
            PreviewCameraDataChanged?.Invoke(this, e);
        }

        private void OnLiveProtocolChanged(object sender, bool e)
        {
            LiveProtocolChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised on each freeze change while the service is enabled, and run once by hand when
        /// Enable turns on.
        /// </summary>
        private void OnLiveVisualFreezedChanged(object sender, EventArgs e)
        {
            var probManager = ServiceManager.Instance.GetService<IProbeManager>();

            // ShowLiving is true while the live visual is not frozen and false when there is no
            // live visual.
            var showLiving = probManager.ScanImage.LiveVisual != null && !probManager.ScanImage.LiveVisual.IsFreezed;

            ShowLiving = showLiving;
            LiveIndicatorVisibilityChanged?.Invoke(this, showLiving);
        }

        public event EventHandler CameraPlayChanged;

        /// <summary>
        /// Wraps the report polling task so the wizard can start it through a parameterless method
        /// and cancel it later.
        /// </summary>
        private class GetCloudReportTaskHelper
        {
            private TaskProxy _task;
            private readonly Action<TaskProxy> _action;
            private readonly Action<TaskProxy> _continueWithAction;

            public GetCloudReportTaskHelper(Action<TaskProxy> action, Action<TaskProxy> continueWithAction)
            {
                _action = action;
                _continueWithAction = continueWithAction;
            }

            /// <summary>
            /// Each Start creates a new task manager and replaces the stored task.
            /// </summary>
            public void Start()
            {
                var taskManager = new TaskManager("GetCloudReportTask", ThreadPriority.Normal);
                _task = taskManager.StartNewTaskProxy("GetCloudReportProxy", _action, _continueWithAction);
            }

            /// <summary>
            /// Clears the task after cancelling it, so a second Cancel does nothing.
            /// </summary>
            public void Cancel()
            {
                if (_task != null)
                {
                    _task.Cancel();
                    _task = null;
                }
            }
        }
    }
}
