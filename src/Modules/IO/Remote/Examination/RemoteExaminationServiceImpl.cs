/*
 * Runs a student's remote examination session on a cloud-connected terminal. It follows the cloud
 * service's status and enabled flag to get or release the teaching feature, and it turns the
 * student's login state into a teaching-mode flag. Entering teaching mode loads the student's
 * record files into a notifying list and initializes the record manager, and leaving it clears the
 * list and uninitializes the manager. Records are uploaded as capture data, and status changes are
 * mirrored into an upload info provider, which calls back here to retry or remove failed uploads.
 * PostInitialize must run after construction, because it wires the events and sets RecordManager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Modules.IO.Remote.vCloud;
using Alsaren.Modules.StatusInfoModule.Upload;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Common.Terminal.Teaching;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Codec;

namespace Alsaren.Modules.IO.Remote.Examination
{
    public class RemoteExaminationServiceImpl : IRemoteExaminationService, IPostInitialize
    {
        /// <summary>
        /// Changed only through IsTeachingMode, so that every change runs OnTeachingModeChanged.
        /// </summary>
        private bool _isTeachingMode = false;
        private bool _isPreviewingImages = false;
        private readonly IVCloudService _vCloudService;

        private VCloudUploadInfoProvider _uploadInfoProvider;

        /// <summary>
        /// Full paths of the logged-in student's record files. Each change is forwarded through
        /// OnRecordsChanged to RecordsChanged.
        /// </summary>
        private readonly NotificationList<string> _currentRecordPaths;

        /// <summary>
        /// Path last accepted by PlaySelectedRecord. DeleteRecords compares against it to tell
        /// listeners that the playing record is going away.
        /// </summary>
        private string _currentPlayImageFilePath;
        private VidPlayer _vidPlayer;
        /// <summary>
        /// Guards creation and disposal of _vidPlayer, so StartPlayer and StopPlayer cannot
        /// interleave.
        /// </summary>
        private readonly object _playerLocker = new object();
        /// <summary>
        /// Credentials kept after a successful login so the student can be logged in again when the
        /// cloud service returns to Ready. They are cleared on log-off and on Needlogin.
        /// </summary>
        private string _studentName;
        private string _studentPassword;
        public event EventHandler VidPlayerClosed;
        public event EventHandler<CaptureData> CameraDatasReceived;
        public event EventHandler<CaptureData> ScreenDatasReceived;
        public event EventHandler<VCloudStatus> StudentStateChanged;
        public event EventHandler<bool> CameraEnableChanged;

        public event EventHandler<CollectionChangedArgs<string>> RecordsChanged;
        public event EventHandler<bool> TeachingModeChanged;
        public event EventHandler<string> SelectedImagesPlayed;
        public event EventHandler SelectedImageDeleted;

        public event EventHandler<bool> IsPreviewImagesStateChanged;

        public bool IsTeachingMode
        {
            get { return _isTeachingMode; }
            // Raises the change handler only on a real transition, so setting the same value twice
            // does not init or uninit the record manager twice.
            set
            {
                if (_isTeachingMode != value)
                {
                    _isTeachingMode = value;
                    this.OnTeachingModeChanged(value);
                }
            }
        }

        public ITeaching Teaching { get; set; }
        public IRemoteExaminationRecordManager RecordManager { get; private set; }

        public RemoteExaminationServiceImpl()
        {
            _vCloudService = ServiceManager.Instance.GetService<IVCloudService>();

            _currentRecordPaths = new NotificationList<string>(this.OnRecordsChanged,4);
            // Runs at construction, before any login, so expired files are purged no matter which
            // student logs in later.
            this.CheckAllRecordFiles();
        }

        public void PostInitialize()
        {
            if (_vCloudService != null)
            {
                _vCloudService.StatusChanged += this.OnVCloudServiceStatusChanged;
                _vCloudService.EnabledChanged += this.OnVCloudServiceEnabledChanged;
                // Called once by hand with a null sender so the service starts in step with the
                // cloud status it already has, instead of waiting for the next change.
                this.OnVCloudServiceStatusChanged(null, EventArgs.Empty);
            }
            // RecordManager stays null until this point, so UpdateCameraSetting,
            // PlaySelectedRecord and teaching-mode changes all depend on PostInitialize having
            // run.
            RecordManager = RemoteExaminationRecordManager.Instance;
            RecordManager.EncodeFinished += this.OnEncodeFinished;

            // The provider reads teaching mode through the lambda each time it needs it, and calls
            // back OnRetryAction and OnRemoveAction for failed uploads.
            _uploadInfoProvider = new VCloudUploadInfoProvider(() => this.IsTeachingMode, this.OnRetryAction,
                this.OnRemoveAction, "RemoteExamination");
            UploadStatusManager.Instance.RegisterUploadInfoProvider(_uploadInfoProvider);
        }

        private void OnEncodeFinished(Object sender, string e)
        {
            // Finished encodings are listed only while a student is in teaching mode. Outside it
            // the path is dropped, and the list is rebuilt from the work folder on the next login.
            if (!string.IsNullOrEmpty(e) && this.IsTeachingMode)
            {
                _currentRecordPaths.Add(e);
            }
        }

        private void OnRecordsChanged(object sender, CollectionChangedArgs<string> e)
        {
            this.RecordsChanged?.Invoke(this, e);
        }

        private void OnRemoveAction(UploadFileInfo uploadFileInfo)
        {
            if (this.Teaching != null)
            {
                // Matches the capture whose video path equals the failed path, ignoring case. If
                // nothing matches, or Teaching is null, nothing is deleted.
                var captureData =
                    this.Teaching.GetCaptureDatas()?.FirstOrDefault(x =>
                        string.Compare(x.VidFilePath, uploadFileInfo.FailedPath, StringComparison.OrdinalIgnoreCase) ==
                        0);
                if (captureData != null)
                {
                    try
                    {
                        // A failed delete is logged and not rethrown, so the upload provider's
                        // remove action always returns normally.
                        captureData.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError("Remove capture error:{0}", ex);
                    }
                }
            }
        }

        private void OnRetryAction(IList<UploadFileInfo> uploadFileInfos)
        {
            if (this.Teaching != null)
            {
                var teachingCaptureDatas = this.Teaching.GetCaptureDatas();
                // ResetScanDatas first forces each matching capture back to Queue, and only those
                // matches are re-uploaded here.
                var captureDatas = ResetScanDatas(uploadFileInfos, teachingCaptureDatas);
                foreach (ITeachingCaptureData scanData in captureDatas)
                {
                    using (new Performance("Add capture data to upload queue."))
                    {
                        // Each capture is queued on its own, so one failure is logged and the
                        // remaining captures are still tried.
                        try
                        {
                            this.Teaching.UploadCaptureData(scanData);
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError("Add capture data to upload queue fail:{0}", ex);
                        }
                    }
                }
            }
        }

        private void OnVCloudServiceStatusChanged(object sender, EventArgs e)
        {
            // On Ready, the teaching feature is fetched again from the terminal and its events are
            // hooked.
            if (_vCloudService.Status == VCloudStatus.Ready)
            {
                var terminal = _vCloudService.Terminal;
                this.Teaching = terminal.GetFeature<ITeaching>(TerminalFeatureType.Teaching);
                this.Teaching.StudentAccountStateChanged += this.OnStudentAccountStateChanged;
                this.Teaching.CaptureDataChanged += this.OnTeachingCaptureDataChanged;

                // Logs in again automatically only if teaching mode is still on and both saved
                // credentials are non-empty.
                if (this.IsTeachingMode && !string.IsNullOrEmpty(this._studentName) &&
                    !string.IsNullOrEmpty(this._studentPassword))
                {
                    this.Teaching.StudentLogin(this._studentName, this._studentPassword);
                }
            }

            // On Disabled or Disconnected, events are unhooked before disposal so the released
            // feature can no longer call back into this service.
            if (_vCloudService.Status == VCloudStatus.Disabled ||
                _vCloudService.Status == VCloudStatus.Disconnected)
            {
                if (this.Teaching != null)
                {
                    this.Teaching.StudentAccountStateChanged -= this.OnStudentAccountStateChanged;
                    this.Teaching.CaptureDataChanged -= this.OnTeachingCaptureDataChanged;
                    this.Teaching.Dispose();
                    this.Teaching = null;
                }
            }
        }

        private void OnStudentAccountStateChanged(object sender, StudentAccountState status)
        {
            VCloudStatus vcloudStatus = this.ConverToVCloudStatus(status);
            // After a login, every capture whose status is Faild is handed to the upload provider,
            // so earlier failed uploads show up again for retry or removal.
            if (status == StudentAccountState.LogOn)
            {
                if (this.Teaching != null)
                {
                    var captureDatas = this.Teaching.GetCaptureDatas();
                    if (captureDatas != null)
                    {
                        var uploadingCaptures = captureDatas.Where(x => x.Status == UploadStatus.Faild).ToList();
                        foreach (ITeachingCaptureData captureData in uploadingCaptures)
                        {
                            _uploadInfoProvider.AddFailedUploadInfo(captureData.VidFilePath);
                        }
                    }
                }
            }

            // Needlogin means the stored login is no longer valid, so the saved credentials are
            // dropped to stop automatic re-login.
            if (status == StudentAccountState.Needlogin)
            {
                this._studentName = string.Empty;
                this._studentPassword = string.Empty;
            }
            // Any state other than LogOn turns teaching mode off. This happens before
            // StudentStateChanged fires, so listeners already see the new mode.
            this.IsTeachingMode = status == StudentAccountState.LogOn;
            this.StudentStateChanged?.Invoke(this, vcloudStatus);
        }

        private void OnVCloudServiceEnabledChanged(object sender, EventArgs e)
        {
            // Disabling the service always ends teaching mode first, then releases the teaching
            // feature the same way a disconnect does.
            if (!_vCloudService.Enable)
            {
                this.IsTeachingMode = false;
                if (this.Teaching != null)
                {
                    this.Teaching.CaptureDataChanged -= this.OnTeachingCaptureDataChanged;
                    this.Teaching.StudentAccountStateChanged -= this.OnStudentAccountStateChanged;
                    this.Teaching.Dispose();
                    this.Teaching = null;
                }
            }
        }

        private void OnTeachingModeChanged(bool isTeachingMode)
        {
            if (isTeachingMode)
            {
                // The work folder is set up for the current student ID, and its top-level .vid
                // files replace the list's contents inside a single LockOnCollectionChanged scope.
                string workFolder = this.RecordManager.InitWorkFolder(this.Teaching.StudentId);
                using (this._currentRecordPaths.LockOnCollectionChanged())
                {
                    this._currentRecordPaths.Clear();
                    List<string> filePathList = this.GetAllRecordFilePath(workFolder);
                    this._currentRecordPaths.AddRange(filePathList);
                }
            }
            else
            {
                this._currentRecordPaths.Clear();
            }

            // When leaving teaching mode, the record manager is uninitialized before
            // TeachingModeChanged fires. When entering, it is initialized only after the event, so
            // listeners always see the record list already loaded.
            if (!isTeachingMode)
            {
                Logger.ForceWriteLine("UnInit Remote Exam");
                this.RecordManager.UnInit();
            }

            this.TeachingModeChanged?.Invoke(this, isTeachingMode);

            if (isTeachingMode)
            {
                Logger.ForceWriteLine("Init Remote Exam");
                this.RecordManager.Init();
            }
        }

        public string StudentLogin(string account, string password)
        {
            try
            {
                if (this.Teaching != null)
                {
                    // The saved credentials are overwritten only when the login returns LogOn. A
                    // failed attempt keeps the previous ones.
                    var status = this.Teaching.StudentLogin(account, password);
                    if (status == StudentAccountState.LogOn)
                    {
                        _studentName = account;
                        _studentPassword = password;
                    }
                    return this.ConverVCloudStatuseToMessage(status);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("StudentLogin ex: {0}", ex));
            }

            // Reached when Teaching is null or the login throws, so the caller always gets a
            // message string.
            return "TeachingLoginFail";
        }

        public bool StudentLogOff()
        {
            try
            {
                // Teaching mode is left and the credentials cleared even when Teaching is null. In
                // that case the method returns false, and it also returns false when the call
                // throws.
                this.IsTeachingMode = false;
                _studentName = string.Empty;
                _studentPassword = string.Empty;
                if (this.Teaching != null)
                {
                    return this.Teaching.StudentLogOff();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("StudentLogin ex: {0}", ex));
            }

            return false;
        }

        public string GetLoginUnique()
        {
            try
            {
                if (this.Teaching != null)
                {
                    // Returns an empty string when Teaching is null or the call throws.
                    return this.Teaching.GetUniqueCode();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("GetLoginUnique ex: {0}", ex));
            }

            return string.Empty;
        }

        public string GetTeachingStudentName()
        {
            if (this.Teaching != null)
            {
                return this.Teaching.StudentName;
            }

            return string.Empty;
        }

        #region Upload

        private void OnTeachingCaptureDataChanged(object sender, CaptureDataChangedArgs args)
        {
            ScanDataChangeType type = args.ChangeType;
            ITeachingCaptureData captureData = args.CaptureData;

            // Maps capture upload states onto provider file states. Uploading updates the file
            // without passing a new status, and any status not listed here is ignored.
            if (type == ScanDataChangeType.Status)
            {
                var status = captureData.Status;
                var path = captureData.VidFilePath;
                switch (status)
                {
                    case UploadStatus.Queue:
                        _uploadInfoProvider.UpdateFileInfo(path, UploadFileStatus.InQueue);
                        break;
                    case UploadStatus.Uploading:
                        _uploadInfoProvider.UpdateFileInfo(path);
                        break;
                    case UploadStatus.Completed:
                    case UploadStatus.AlreadyExistsInServer:
                        _uploadInfoProvider.UpdateFileInfo(path, UploadFileStatus.Success);
                        break;
                    case UploadStatus.Faild:
                        _uploadInfoProvider.UpdateFileInfo(path, UploadFileStatus.Failed);
                        break;
                }
            }

            // A newly created capture is shown as queued right away, before any status change
            // arrives.
            if (type == ScanDataChangeType.Create)
            {
                var path = captureData.VidFilePath;
                _uploadInfoProvider.UpdateFileInfo(path, UploadFileStatus.InQueue);
            }
        }

        #endregion

        #region Remote examination

        public void UpdateCameraSetting(bool enableCamera, CameraQuality quality)
        {
            RecordManager.UpdateCameraSetting(enableCamera, quality);
            // CameraEnableChanged fires after the record manager has taken the new setting.
            CameraEnableChanged?.Invoke(this, enableCamera);
        }

        /// <summary>
        /// Key 0 holds the record's first screen image and key 1 the first camera image from the
        /// extended data, both as BMP bytes. A missing file gives an empty dictionary. A read
        /// failure is logged and leaves that key out. A failed conversion still adds the key, with
        /// an empty array.
        /// </summary>
        public Dictionary<int, byte[]> GetPreviewImages(string filePath)
        {
            Dictionary<int, byte[]> result = new Dictionary<int, byte[]>();
            if (!File.Exists(filePath))
            {
                return result;
            }

            using (AlsarenImageData alsarenImageData =
                new AlsarenImageData(filePath, OperationMode.Record))
            {
                try
                {
                    AlsarenImage image = alsarenImageData.GetImage(0);
                    if (image != null)
                    {
                        byte[] imgBytes = ConvertAlsarenImage2Bytes(image);
                        result.Add(0, imgBytes);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(ex.ToString());
                }


                // Camera frames are present only when the record carries extended data, so a
                // record without it gives at most key 0.
                if (alsarenImageData.ExtendedData != null && alsarenImageData.ExtendedData.Any())
                {
                    using (var alsarenCameraExtendedData =
                        AlsarenCameraExtendedData.FromBytes(alsarenImageData.ExtendedData, filePath))
                    {
                        try
                        {
                            AlsarenImage cameraImage = alsarenCameraExtendedData.GetImage(0);
                            if (cameraImage != null)
                            {
                                byte[] imgBytes = ConvertAlsarenImage2Bytes(cameraImage);
                                result.Add(1, imgBytes);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError(e.ToString());
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Each validation failure throws into this method's own catch, so problems are only logged
        /// and callers like UploadRecords never see them.
        /// </summary>
        private void UploadRecord(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    throw new InvalidOperationException("No Record File exist,file path:" + filePath + "!");
                }

                if (this.Teaching == null)
                {
                    throw new InvalidOperationException("Terminal has disconnected");
                }

                // The capture is created as Idle and then handed to the upload queue. Its later
                // states arrive through OnTeachingCaptureDataChanged.
                var captureData = this.Teaching.CreateCaptureData(filePath, UploadStatus.Idle);
                if (captureData == null)
                {
                    throw new InvalidOperationException("Create Capture Data error");
                }

                this.Teaching.UploadCaptureData(captureData);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(String.Format("Upload Remote Examination File Error:{0}", ex));
            }
        }


        public void UploadRecords(IList<string> filePaths)
        {
            foreach (string filePath in filePaths)
            {
                this.UploadRecord(filePath);
                // Pauses 100 ms after each file on the calling thread, so five paths block for at
                // least 500 ms.
                Thread.Sleep(100);
            }
        }

        public void DeleteRecords(IList<string> filePaths)
        {
            using (_currentRecordPaths.LockOnCollectionChanged())
            {
                try
                {
                    // The match is exact and case-sensitive. When the playing record is in the
                    // list, SelectedImageDeleted is raised once, before any file is removed.
                    if (filePaths.FirstOrDefault(c => string.Equals(c, _currentPlayImageFilePath)) != null)
                    {
                        SelectedImageDeleted?.Invoke(this, EventArgs.Empty);
                    }

                    foreach (string filePath in filePaths)
                    {
                        // A path whose file no longer exists is skipped and left in the record
                        // list. An exception ends the loop, and files already deleted stay
                        // deleted.
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            _currentRecordPaths.Remove(filePath);
                            Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(String.Format("Delete Remote Examination File Error:{0}", ex));
                }
            }
        }

        private VCloudStatus ConverToVCloudStatus(StudentAccountState status)
        {
            // WrongRoletype and any other unlisted state fall to the default and are reported as
            // Disconnected.
            switch (status)
            {
                case StudentAccountState.LogOn:
                    return VCloudStatus.Ready;
                case StudentAccountState.WrongAccount:
                    return VCloudStatus.AccountError;
                case StudentAccountState.WrongPassword:
                    return VCloudStatus.AuthError;
                case StudentAccountState.Offline:
                    return VCloudStatus.Disconnected;
                case StudentAccountState.Needlogin:
                    return VCloudStatus.Disabled;
                default:
                    return VCloudStatus.Disconnected;
            }
        }

        /// <summary>
        /// Turns a login result into one of a fixed set of message strings. Any state not listed,
        /// including Offline and Needlogin, gives the generic failure string.
        /// </summary>
        private string ConverVCloudStatuseToMessage(StudentAccountState status)
        {
            string statusMessage = string.Empty;
            switch (status)
            {
                case StudentAccountState.LogOn:
                    statusMessage = "TeachingLoginSuccess";
                    break;
                case StudentAccountState.WrongAccount:
                    statusMessage = "TeachingWrongAccount";
                    break;
                case StudentAccountState.WrongPassword:
                    statusMessage = "TeachingWrongPassword";
                    break;
                case StudentAccountState.WrongRoletype:
                    statusMessage = "TeachingWrongRoleType";
                    break;
                default:
                    statusMessage = "TeachingLoginFail";
                    break;
            }

            return statusMessage;
        }

        /// <summary>
        /// Builds the list in the order of uploadFileInfos, matching on path without regard to
        /// case. Infos with no matching capture are skipped, and two infos with the same path add
        /// that capture twice. Forcing Queue happens only after matching is finished.
        /// </summary>
        private static List<ITeachingCaptureData> ResetScanDatas(IList<UploadFileInfo> uploadFileInfos,
            IEnumerable<ITeachingCaptureData> captureDatas)
        {
            List<ITeachingCaptureData> resetScanDatas = new List<ITeachingCaptureData>();
            // An empty or null capture set returns an empty list without looking at the infos.
            if (captureDatas == null || !captureDatas.Any())
            {
                return resetScanDatas;
            }

            foreach (UploadFileInfo uploadFileInfo in uploadFileInfos)
            {
                var scanData = captureDatas.FirstOrDefault(x =>
                    string.Compare(x.VidFilePath, uploadFileInfo.FailedPath, StringComparison.OrdinalIgnoreCase) == 0);

                if (scanData != null)
                {
                    resetScanDatas.Add(scanData);
                }
            }

            foreach (ITeachingCaptureData resetScanData in resetScanDatas)
            {
                resetScanData.ForceUpdateStaus(UploadStatus.Queue);
            }

            return resetScanDatas;
        }

        private byte[] ConvertAlsarenImage2Bytes(AlsarenImage alsarenImage)
        {
            AlsarenImageDecoder decoder = new AlsarenImageDecoder();
            // The decoded bitmap is disposed in the finally block on every path, including the
            // early return, and the copy below is disposed by its own using block.
            Bitmap imgBmp = decoder.Decode(alsarenImage);

            try
            {
                using (Bitmap bitmap = new Bitmap(imgBmp))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bitmap.Save(ms, ImageFormat.Bmp);
                        byte[] imgBytes = new byte[ms.Length];
                        ms.Seek(0, SeekOrigin.Begin);
                        // The stream is rewound to the start before reading, so the array gets the
                        // whole BMP from the first byte.
                        ms.Read(imgBytes, 0, Convert.ToInt32(ms.Length));
                        return imgBytes;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(String.Format("Convert to Bytes error:{0}", ex));
            }
            finally
            {
                imgBmp.Dispose();
            }

            // Reached only after an exception, so callers get an empty array instead of null.
            return new byte[0];
        }

        private List<string> GetAllRecordFilePath(string workFolder)
        {
            // A missing folder gives an empty list. Otherwise only .vid files directly inside the
            // folder are returned, not those in subfolders.
            if (!Directory.Exists(workFolder))
            {
                return new List<string>();
            }

            DirectoryInfo workDir = new DirectoryInfo(workFolder);
            return workDir.GetFiles("*.vid", SearchOption.TopDirectoryOnly).Select(f => f.FullName)
                .ToList();
        }

        public List<string> GetStudentRecords()
        {
            // Returns a copy, so callers can keep or change it without touching the live list.
            return _currentRecordPaths.ToList();
        }

        //Play
        public bool PlaySelectedRecord(string filePath)
        {
            // Refuses to switch the played record while recording is in progress, and leaves
            // _currentPlayImageFilePath unchanged.
            if (RecordManager.IsRecording)
            {
                return false;
            }
            _currentPlayImageFilePath = filePath;
            SelectedImagesPlayed?.Invoke(this, filePath);
            return true;
        }

        public void PreviewStateChange(bool isPreviewing)
        {
            // Raises the event only when the state actually changes.
            if (_isPreviewingImages != isPreviewing)
            {
                _isPreviewingImages = isPreviewing;
                this.IsPreviewImagesStateChanged?.Invoke(this, isPreviewing);
            }
        }

        private void CheckAllRecordFiles()
        {
            try
            {
                // The folder comes from configuration, with a fallback default path. The search
                // covers every subfolder, unlike GetAllRecordFilePath.
                string workFolderPath =
                    ResourceManager.GetValue("PathManager", "RemoteExaminationFolder", @"d:\RemoteExamination");
                if (!Directory.Exists(workFolderPath))
                {
                    return;
                }

                DirectoryInfo workDir = new DirectoryInfo(workFolderPath);
                // The extension check uses EndsWith with default string comparison, so an
                // upper-case extension such as .VID is not matched.
                var allFiles = workDir.GetFiles("*", SearchOption.AllDirectories)
                    .Where((c) => c.Name.EndsWith(".vid") || c.Name.EndsWith(".tmp") || c.Name.EndsWith(".ced"))
                    .ToList();
                int fileCout = allFiles.Count;
                for (int i = 0; i < fileCout; i++)
                {
                    var toBeDeleteFile = allFiles[i];
                    // Expiry is judged by last write time. After a file is removed, its folder is
                    // deleted too if no files remain anywhere under it. Any exception stops the
                    // rest of the scan and is logged.
                    if (IsFileExpired(toBeDeleteFile.LastWriteTime))
                    {
                        toBeDeleteFile.Delete();

                        var parentFolder = toBeDeleteFile.Directory;
                        var subFiles = parentFolder?.GetFiles("*", SearchOption.AllDirectories);
                        if (subFiles != null && !subFiles.Any())
                        {
                            parentFolder.Delete();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError(String.Format("Delete Remote Examination vid file error:{0}", e));
            }
        }

        /// <summary>
        /// The age is now minus the given time. A file last written 50 hours ago has an age of 50,
        /// which is at least 48, so it counts as expired, while one written 47 hours ago does not.
        /// </summary>
        private bool IsFileExpired(DateTime createTime)
        {
            TimeSpan now = new TimeSpan(DateTime.Now.Ticks);
            TimeSpan created = new TimeSpan(createTime.Ticks);
            TimeSpan age = now.Subtract(created);
            if (age.TotalHours >= 48)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Player

        /// <summary>
        /// Only one player can exist. If one is already running, the call does nothing and
        /// hasCamera keeps the value the caller passed in.
        /// </summary>
        public void StartPlayer(string filePath, ref bool hasCamera)
        {
            lock (this._playerLocker)
            {
                if (_vidPlayer == null)
                {
                    _vidPlayer = new VidPlayer(filePath);
                    hasCamera = _vidPlayer.HasCameraData;
                    _vidPlayer.CameraDatasReceived += this.OnCameraDatasReceived;
                    _vidPlayer.ScreenDatasReceived += this.OnScreenDataReceived;
                    // The frame handlers are attached before Start, so no early frames are missed.
                    _vidPlayer.Start();
                }
            }
        }

        public void StopPlayer()
        {
            lock (this._playerLocker)
            {
                if (_vidPlayer != null)
                {
                    _vidPlayer.CameraDatasReceived -= this.OnCameraDatasReceived;
                    _vidPlayer.ScreenDatasReceived -= this.OnScreenDataReceived;
                    _vidPlayer.Dispose();
                    _vidPlayer = null;
                    // VidPlayerClosed is raised inside the lock and after disposal, so a handler
                    // that calls StartPlayer waits until this method releases the lock.
                    VidPlayerClosed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnScreenDataReceived(object sender, CaptureData e)
        {
            // Re-raises the frame with the player as sender rather than this service.
            ScreenDatasReceived?.Invoke(sender, e);
        }

        private void OnCameraDatasReceived(object sender, CaptureData e)
        {
            CameraDatasReceived?.Invoke(sender, e);
        }

        #endregion
    }
}
