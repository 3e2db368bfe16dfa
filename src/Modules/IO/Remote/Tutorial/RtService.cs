/*
 * Connects image storing to a remote teaching server, in three steps. First, CheckStorer approves
 * a JPG store to the cloud teaching destination only after the current patient's id logs in on the
 * server as a student and the selected organ may take course data. Second, OnImageFilesCreated
 * copies each stored image into a dated uploading folder as an .rd file with .png and .xml
 * companions. Third, a low-priority thread polls that folder, reuses one shared terminal and
 * uploads files through one RtUploader per exam. Settings parameters drive Enable, and Enable
 * starts or stops that thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UtilityService;
using Alsaren.DataManager;
using Alsaren.DataManager.Suids;
using Alsaren.DataManager.Threads;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Enums;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Media;
using Alsaren.Infrastructure.Utilities;
using Alsaren.Mode.Interfaces.Tutorials;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Models.Base.Parameters;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Models.IO;
using Alsaren.Modules.ArchiveModule;
using Alsaren.Modules.ClipboardModule;
using Alsaren.Modules.ClipboardModule.CustomEventArgs;
using Alsaren.Modules.ClipboardModule.Models;
using Alsaren.Modules.ExamInfoModule;
using Alsaren.Modules.PrintModule.KeyAction;
using Alsaren.Modules.RemoteDiagnosis;
using Alsaren.Services.MessageService;
using Alsaren.Services.SystemServices;
using Alsaren.vCloud.Initializer.Windows;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.SDK;
using Alsaren.vCloud.SDK.Teaching.SDKResults;
using Alsaren.vCloud.SDK.Teaching.Terminal;
using Alsaren.vCloud.SDK.Teaching.Terminal.Windows;

namespace Alsaren.Modules.IO.Remote.Tutorial
{
    public class RtService : IRemoteTutorialsService, IPostInitialize
    {
        /// <summary>
        /// The setter acts only when the value changes, so repeated UpdateTutorialState calls with
        /// the same outcome never restart the thread. Enabling turns the status manager on before
        /// the thread starts. Disabling stops the thread and releases the terminal before the
        /// status manager is turned off.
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
                    _enable = value;
                    if (_enable)
                    {
                        _rtUploadStatusManager.Enable = true;
                        StartUpload();
                    }
                    else
                    {
                        StopUpload();
                        _rtUploadStatusManager.Enable = false;
                    }
                }
            }
        }

        /// <summary>
        /// Prepares the teaching SDK, with its cache folder placed under the application base
        /// directory. It also hooks ConnectionDenied, so a refused connection later drops all
        /// uploaders and the terminal. Other services are not touched until PostInitialize.
        /// </summary>
        public RtService()
        {
            _setConnectionLockLevel = 0;
            SDKClient.ConnectionDenied += OnConnectionDenied;
            string cacheStoragePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Cache");
            SDKTeachingInitializer.Initialize();
            Initializer.InitializeIo(cacheStoragePath);
            Initializer.InitializeNetwork();
            Initializer.InitializeLog();
            Initializer.InitializeXmlEngine();
        }

        public void PostInitialize()
        {
            // Services are fetched here rather than in the constructor. This method is where the
            // other services are expected to be available.
            _productManager = ServiceManager.Instance.GetService<ILicenseManager>();
            _tutorialsService = ServiceManager.Instance.GetService<ITutorialsService>();
            _clipboardService = ServiceManager.Instance.GetService<IClipboardService>();
            _clipboardService.ImageFilesCreated += OnImageFilesCreated;
            _systemSettingService = ServiceManager.Instance.GetService<ISystemSettingManager>();
            // The five test parameters are added to the settings collection. Only the enable-test
            // parameter gets a handler, and that handler runs a connection test with the other
            // four values.
            _systemSettingService.Parameters.Add(_rtEnableTestParameter);
            _systemSettingService.Parameters.Add(_rtHostTestParameter);
            _systemSettingService.Parameters.Add(_rtPortTestParameter);
            _systemSettingService.Parameters.Add(_rtAccountTestParameter);
            _systemSettingService.Parameters.Add(_rtPasswordTestParameter);
            _rtEnableTestParameter.ValueChanged += OnRtEnableTestParameterValueChanged;
            // GetItem is used without a null check, so the five real connection parameters must
            // already be registered before this runs.
            var rtEnableParameter = _systemSettingService.Parameters.GetItem<BoolParameter>("RtEnable");
            var rtHostParameter = _systemSettingService.Parameters.GetItem<StringParameter>("RtHost");
            var rtPortParameter = _systemSettingService.Parameters.GetItem<StringParameter>("RtPort");
            var rtAccount = _systemSettingService.Parameters.GetItem<StringParameter>("RtAccount");
            var rtPassword = _systemSettingService.Parameters.GetItem<StringParameter>("RtPassword");
            // Any change to enable, host, port, account or password goes through one handler,
            // which applies it unless a connection lock is open.
            rtEnableParameter.ValueChanged += OnRtParameterValueChanged;
            rtHostParameter.ValueChanged += OnRtParameterValueChanged;
            rtPortParameter.ValueChanged += OnRtParameterValueChanged;
            rtAccount.ValueChanged += OnRtParameterValueChanged;
            rtPassword.ValueChanged += OnRtParameterValueChanged;

            // Applies the settings as they stand at start-up, exactly as a change would. The
            // handler ignores its sender.
            OnRtParameterValueChanged(rtEnableParameter, EventArgs.Empty);

            //Find "ShowTutorialControlPanel" parameter to control if display "Tutorials" tab.
            _showTutorialPanelParameter =
                _systemSettingService.Parameters.TryGetItem("ShowTutorialControlPanel") as BoolParameter;
            // This parameter is optional. When it is missing, UpdateTutorialState treats it as
            // false and Enable stays false.
            if (_showTutorialPanelParameter != null)
            {
                _showTutorialPanelParameter.ValueChanged += OnShowTutorialPanelParameterValueChanged;
                OnShowTutorialPanelParameterValueChanged(null, EventArgs.Empty);
            }

            // This is the same RtEnable parameter fetched above. A change to it therefore reaches
            // both OnRtParameterValueChanged and this handler, and both end in
            // UpdateTutorialState.
            _enableTutorialsParameter = _systemSettingService.Parameters.TryGetItem("RtEnable") as BoolParameter;
            if (_enableTutorialsParameter != null)
            {
                _enableTutorialsParameter.ValueChanged += OnEnableTutorialsParameterValueChanged;
                OnEnableTutorialsParameterValueChanged(null, EventArgs.Empty);
            }

            // From here on, stores handled by ToRtServerStorer are gated by CheckStorer.
            StoreAction.RegisterStoreChecker(new KeyValuePair<Type, Func<StoreFileFormat, StoreDestinationEnum, bool>>(typeof(ToRtServerStorer), CheckStorer));
        }

        /// <summary>
        /// Returns _checkStorerPass, which is reset to false first. Any other format or destination
        /// returns false at once. For a JPG to the cloud teaching service, true comes only from
        /// RequestRtServer, which runs inside PreStore.
        /// </summary>
        private bool CheckStorer(StoreFileFormat fileFormat, StoreDestinationEnum destination)
        {
            _checkStorerPass = false;
            if (fileFormat == StoreFileFormat.JPG && destination == StoreDestinationEnum.CloudDemonstratingService)
            {
                Logger.ForceWriteLine(Enable ? "Begin to execute RtService CheckStorer." : "RtService is disable.");
                var messageBoxService = ServiceManager.Instance.GetService<IMessageBoxService>();
                if (Enable)
                {
                    var runningExam = ServiceManager.Instance.GetService<IRunningExam>();
                    // With no running exam, or only the default patient, there is no student id to
                    // log in with. The user may choose to register a patient, but this call still
                    // returns false.
                    if ((runningExam == null) || (runningExam.CurrentPatient == null) || runningExam.CurrentPatient.IsDefault)
                    {
                        var result =
                            messageBoxService.ShowMessageBox(
                                                             "Warning", "RemoteTutorialNotRegisterTestId",
                                                             MessageBoxButtonEnum.YesNo, true);

                        if (result == MessageBoxResultExtend.Yes)
                        {
                            // The new-patient window opens only when HandleUnsavedExam(false,
                            // null) returns false.
                            if (!
                                 ServiceManager.Instance.GetService<IPatientManager>().HandleUnsavedExam(
                                                                                                          false, null))
                            {
                                var uiService =
                                    ServiceManager.Instance.GetService<IUiService>();
                                var window =
                                    uiService.CreateWindow("NewPatientForm", null);

                                uiService.ShowUi(window);
                            }
                        }
                        return _checkStorerPass;
                    }
                    // The patient id serves as the student login id in RequestRtServer.
                    _studentId = runningExam.CurrentPatient.PatientId;

                    var selectedOrgan = _tutorialsService.SelectedOrgan;
                    if (selectedOrgan != null)
                    {
                        // The organ id and category stay in fields and are reused by
                        // SaveToUploadingFolder for the images created after this check.
                        _organId = selectedOrgan.Id;
                        _organCategoryId = selectedOrgan.CategoryId;
                        // PreStore runs behind an action message box. _checkStorerPass is read
                        // right after this call, so the code relies on PreStore having finished by
                        // then.
                        messageBoxService.ShowActionMessageBox(new RemoteActionMessageBoxController(PreStore, "RequestRtServer"));
                        if (!_checkStorerPass)
                        {
                            // _preStoreResult is a translation key or an exception message, and it
                            // is shown as the warning text.
                            ShowMessage(_preStoreResult);
                        }

                    }
                    else
                    {
                        messageBoxService.ShowMessageBox("Warning", "TutorialCourseNull", MessageBoxButtonEnum.OK, true);
                    }
                }
                else
                {
                    // A disabled service shows only a status line, and the method returns false.
                    ServiceManager.Instance.GetService<IStatusInfoDisplay>().StatusText =
                        TranslateHelper.Translate("StoreTeachingImageNotAvailable");
                }
            }
            return _checkStorerPass;
        }

        /// <summary>
        /// Empty after a successful pre-store check. Otherwise it holds the message shown to the
        /// user.
        /// </summary>
        private string _preStoreResult;

        /// <summary>
        /// Makes sure the shared terminal exists, then asks the server whether the student may add
        /// data. It then keeps polling in 100 ms sleeps until one second after its start has
        /// passed. For example, a request that takes 300 ms is followed by about 700 ms of
        /// sleeping, and one that takes longer than a second gets no wait.
        /// </summary>
        private void PreStore()
        {
            try
            {
                var endTime = DateTime.Now + TimeSpan.FromSeconds(1);

                //Create teachingTerminal for next step(Save Image) to store.
                EnsureTeachingTerminal();

                // Null means CreateTeachingTerminal failed to connect or log in. _checkStorerPass
                // stays false.
                if (_teachingTerminal == null)
                {
                    Logger.ForceWriteLine("Mark debug:Error when RequestRtServer:Can't create TeachingTerminal success.");
                    _preStoreResult = "CreateTeachingTerminalFailed";
                    return;
                }

                RequestRtServer();
                while (DateTime.Now < endTime)
                {
                    Thread.Sleep(100);
                }

            }
            catch (TimeoutException tEx)
            {
                // A timeout here maps to the RtServerTimeout message key. Any other exception maps
                // to RtServerPreStoreFailed.
                Logger.ForceWriteLine("Mark debug:Error1 when PreStore:{0}", tEx.Message);
                _preStoreResult = "RtServerTimeout";
               
            }
            catch (Exception ex)
            {
                Logger.ForceWriteLine("Mark debug:Error when PreStore:{0}", ex.Message);
                _preStoreResult = "RtServerPreStoreFailed";
            }
        }

        /// <summary>
        /// A student login counts as working when it returns Success or Student_AlreadyLogined.
        /// Only then does CanAddCourseData decide the pass. Any other login result is logged and
        /// leaves the pass false.
        /// </summary>
        private void RequestRtServer()
        {
            try
            {
                var result = _teachingTerminal.StudentLogin(_studentId, "<STUDENT_PASSWORD>");
                if (result == SDKLoginResult.Success || result == SDKLoginResult.Student_AlreadyLogined)
                {
                    _checkStorerPass = _teachingTerminal.CanAddCourseData(_studentId, _organId);
                }
                else
                {
                    Logger.ForceWriteLine("Mark debug:Student {0} LoginResult:{1}", _studentId, result);
                }
                // Success gives an empty result. Failure gives the generic key, unless an
                // exception below overrides it.
                _preStoreResult = _checkStorerPass ? string.Empty : "RtServerPreStoreFailed";
            }
            catch (StudentIdEmptyException ex)
            {
                Logger.ForceWriteLine("Mark debug:Error1 when RequestRtServer:{0}", ex);
                // StudentIdEmptyException and InvalidOperationException put their own message into
                // the result. That message is later shown as the warning text.
                _preStoreResult = ex.Message;
            }
            catch (InvalidOperationException ex)
            {
                Logger.ForceWriteLine("Mark debug:Error2 when RequestRtServer:{0}", ex);
                _preStoreResult = ex.Message;
            }
            catch (TimeoutException ex)
            {
                Logger.ForceWriteLine("Mark debug:Error3 when RequestRtServer:{0}", ex);
                _preStoreResult = "RtServerTimeout";
            }
            catch (Exception ex)
            {
                Logger.ForceWriteLine("Mark debug:Error when RequestRtServer:{0}", ex);
                _preStoreResult = "RtServerPreStoreFailed";
                // ForceReleaseTeachingSdks builds a delegate, which is invoked at once with the
                // exception. This drops all uploaders and releases the terminal, so the next
                // request creates a fresh one.
                ForceReleaseTeachingSdks()(ex);
            }
        }

        /// <summary>
        /// Takes a message key and shows it with a Warning title. The upload thread calls it
        /// through the main dispatcher.
        /// </summary>
        private void ShowMessage(string message)
        {
            ServiceManager.Instance.GetService<IMessageBoxService>().ShowMessageBox("Warning", message, MessageBoxButtonEnum.OK, true);
        }

        /// <summary>
        /// Raised by the SDK client when the server refuses the connection. After this,
        /// EnsureTeachingTerminal builds a new terminal the next time one is needed.
        /// </summary>
        private void OnConnectionDenied(object sender, EventArgs eventArgs)
        {
            _uploaderManager.DisableAllUploaders();
            ReleaseTeachingTerminal();
        }

        /// <summary>
        /// Returned as a delegate so the same cleanup can be handed to each RtUploader as its error
        /// callback and can also be called directly from RequestRtServer.
        /// </summary>
        private Action<Exception> ForceReleaseTeachingSdks()
        {
            return exception =>
            {
                _uploaderManager.DisableAllUploaders();
                ReleaseTeachingTerminal();
                Logger.ForceWriteLine("Mark debug:Upload CourseData file to RtServer error: {0}. Force release TeachingTerminal.", exception);
            };
        }

        private void OnShowTutorialPanelParameterValueChanged(object sender, EventArgs e)
        {
            UpdateTutorialState();
        }

        private void OnEnableTutorialsParameterValueChanged(object sender, EventArgs e)
        {
            UpdateTutorialState();
        }

        /// <summary>
        /// Enable becomes true only when both parameters exist and are true. For example, a shown
        /// tutorial panel with RtEnable false sets Enable to false, which stops the upload thread.
        /// </summary>
        private void UpdateTutorialState()
        {
            var showTutorialPanel = _showTutorialPanelParameter != null && _showTutorialPanelParameter.Value;
            var enableTutorials = _enableTutorialsParameter != null && _enableTutorialsParameter.Value;
            Enable = showTutorialPanel && enableTutorials;
        }

        /// <summary>
        /// Opens a separate, temporary terminal and never touches the shared one. By default it
        /// uses the test parameters; with isManualCheck it uses the saved settings. It returns true
        /// only after a successful login, which is followed at once by a logoff. Every other
        /// outcome is logged and returns false, and the terminal is disposed in every case.
        /// </summary>
        public bool Test(bool isManualCheck = false)
        {
            SDKTeachingTerminal terminalTmp = new SDKTeachingTerminal();
            try
            {
                string host = string.Empty;
                string account = string.Empty;
                string password = string.Empty;
                int port = 0;

                if (!isManualCheck)
                {
                    host = _rtHostTestParameter.Value;
                    account = _rtAccountTestParameter.Value;
                    password = _rtPasswordTestParameter.Value;
                    // When the port text does not parse, for example "abc", TryParse leaves port
                    // at 0 and the connect is attempted with 0.
                    int.TryParse(_rtPortTestParameter.Value, out port);
                }
                else
                {
                    StringParameter rtHostTmp = _systemSettingService.Parameters.TryGetItem("RtHost") as StringParameter;
                    if (rtHostTmp != null)
                    {
                        host = rtHostTmp.Value;
                    }

                    StringParameter rtAccountTmp = _systemSettingService.Parameters.TryGetItem("RtAccount") as StringParameter;
                    if (rtAccountTmp != null)
                    {
                        account = rtAccountTmp.Value;
                    }

                    StringParameter rtPasswordTmp = _systemSettingService.Parameters.TryGetItem("RtPassword") as StringParameter;
                    if (rtPasswordTmp != null)
                    {
                        password = rtPasswordTmp.Value;
                    }

                    StringParameter rtPortTmp = _systemSettingService.Parameters.TryGetItem("RtPort") as StringParameter;
                    if (rtPortTmp != null)
                    {
                        int.TryParse(rtPortTmp.Value, out port);
                    }
                }

                Logger.ForceWriteLine("TeachingTerminal connect to {0}:{1}", host, port);
                terminalTmp.Connect(host, port);
                var result = terminalTmp.TerminalLogin(account, password);
                // A terminal already logged in elsewhere is logged off and then logged in again
                // once.
                if (result == SDKLoginResult.Terminal_AlreadyLogined)
                {
                    //重新登入
                    result = terminalTmp.TerminalLogOff(account, password);
                    if (result == SDKLoginResult.LogOffSuccess)
                    {
                        result = terminalTmp.TerminalLogin(account, password);
                    }

                }

                // Any result other than Success here, including a failed relogin, becomes an
                // exception and makes the method return false.
                if (result == SDKLoginResult.Success)
                {
                    terminalTmp.TerminalLogOff(account, password);
                }
                else
                {
                    throw new InvalidOperationException("Login failed.");
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Error when test RtServer:{0}", ex);
            }
            finally
            {
                if (terminalTmp != null)
                {
                    terminalTmp.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// Identical values return without doing anything, so repeated change events that carry the
        /// same settings do not restart the upload thread.
        /// </summary>
        private void SetConnection(string host, int port, string account, string password)
        {
            if (_rtHost != host || _rtPort != port || _rtAccount != account || _rtPassword != password)
            {
                _rtHost = host;
                _rtPort = port;
                _rtAccount = account;
                _rtPassword = password;
                // A disabled service only keeps the values; enabling it starts the upload.
                if (_enable)
                {
                    StartUpload();
                }
            }
        }

        /// <summary>
        /// Returns a token that defers connection updates. While any token is undisposed, parameter
        /// changes are ignored. Disposing the last one runs a single UpdateConnection. For example,
        /// two nested locks raise the level to 2; the first dispose lowers it to 1 and does
        /// nothing, and the second lowers it to 0 and applies the settings.
        /// </summary>
        public IDisposable LockConnectionChange()
        {
            return new SetConnectionLocker(this);
        }

        /// <summary>
        /// Handles only images stored to the cloud teaching destination while the service is
        /// enabled. The source file is deleted afterwards unless KeepInLocalMachine is set, even
        /// when copying it into the uploading folder failed.
        /// </summary>
        private void OnImageFilesCreated(object sender, ImageFilesCreatedEventArgs e)
        {
            if (e.StoreDestination == StoreDestinationEnum.CloudDemonstratingService && Enable)
            {
                string filePath = e.FilePath;
                try
                {
                    if (string.IsNullOrEmpty(filePath))
                    {
                        Logger.WriteLineError("OnImageFilesCreated file path is empty!");
                        return;
                    }

                    SaveToUploadingFolder(filePath, e.ClipImage);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("RtService OnImageFilesCreated error: {0}", ex);
                }
                finally
                {
                    if (!e.KeepInLocalMachine)
                    {
                        try
                        {
                            // The attributes are set to Normal before the delete so that a
                            // read-only source file can be removed.
                            AlsarenFile.SetAttributes(filePath, FileAttributes.Normal);
                            AlsarenFile.Delete(filePath);
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLineError("Delete file error :{0}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a queue entry under Uploading/yyyyMMdd: the image as "&lt;name&gt;.rd", a preview
        /// as "&lt;name&gt;.rd.png", and upload info as "&lt;name&gt;.rd.xml". The .rd file is
        /// written last, under a .temp name, and then moved. Because the upload thread lists only
        /// *.rd files, it never sees a half-copied image or one whose preview is still being
        /// written.
        /// </summary>
        private void SaveToUploadingFolder(string filePath, IClipImageSource clipImage)
        {
            // The date folder uses local time. Images stored on different days go into different
            // subfolders, and the upload thread walks all of them.
            string folderPath = Path.Combine(RtUploadingFolder, DateTime.Now.ToString("yyyyMMdd"));
            AlsarenDirectory.CreateDirectory(folderPath);

            var sourcePreviewFilePath = filePath + ".preview";
            var pureDestFilePathWithoutExtension = GetDestFilePathWithoutExtension(folderPath, clipImage);
            var destFilePathWithoutExtension = pureDestFilePathWithoutExtension + ".rd";
            var tempFilePathWithoutExtension = pureDestFilePathWithoutExtension + ".temp";
            var previewFilePath = destFilePathWithoutExtension + ".png";
            var uploadInfoFilePath = destFilePathWithoutExtension + ".xml";
            //Create Image file
            if (!AlsarenFile.Exists(sourcePreviewFilePath))
            {
                // When no ".preview" file sits next to the source, the first frame of the DICOM
                // file is rendered to PNG with the display manager's encoder. If rendering fails,
                // the method returns before any .rd file exists, so nothing is queued.
                DicomEncoder encoder = (DicomEncoder)ServiceManager.Instance.GetService<IDisplayManager>().DicomEncoder;
                try
                {
                    var dicomImage = new Dicom.Imaging.DicomImage(filePath, 0);
                    using (var stream = new AlsarenFileStream(previewFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        encoder.SaveBitmapSource(dicomImage, stream);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Open dicom file by RtService failed:{0}", ex);
                    return;
                }
            }
            else
            {
                // The overwrite flag is false. A clash is not expected because each destination
                // name carries a new GUID.
                AlsarenFile.Copy(sourcePreviewFilePath, previewFilePath, false);
            }

            //Create Upload Info file.
            if (clipImage.ScanInfo != null)
            {
                // The organ id and category come from the last successful CheckStorer, not from
                // the clip image.
                var application = new ApplicationInfo() { Id = _organId, CategoryName = _organCategoryId, ProbeName = clipImage.ScanInfo.ProbeName };
                var uploadInfo = UploadInfoHelper.Create(clipImage.ScanInfo.Exam as ExamInfo, application, clipImage.ImageId,
                    clipImage.IsCine);
                RtUploadInfoUtility.Save(uploadInfo, uploadInfoFilePath);
            }

            //Create .rd file.
            AlsarenFile.Copy(filePath, tempFilePathWithoutExtension, false);
            // The copy is given Normal attributes and then renamed to .rd in one move. From that
            // point the upload thread can pick it up.
            AlsarenFile.SetAttributes(tempFilePathWithoutExtension, FileAttributes.Normal);
            AlsarenFile.Move(tempFilePathWithoutExtension, destFilePathWithoutExtension);
        }

        /// <summary>
        /// Produces "[name]-" followed by 32 upper-case hex characters, since format "N" drops the
        /// dashes. The name is empty whenever the clip image, its scan info, the exam or the
        /// patient is null, and it passes through GetValidPatientName before use.
        /// </summary>
        private string GetDestFilePathWithoutExtension(string folderPath, IClipImageSource clipImage)
        {
            string patientName = string.Empty;
            if ((clipImage != null) && (clipImage.ScanInfo != null) && (clipImage.ScanInfo.Exam != null))
            {
                var patient = clipImage.ScanInfo.Exam.Patient;
                if (patient != null)
                {
                    patientName = patient.FullName;
                }
            }

            var uniqueName = Guid.NewGuid().ToString("N").ToUpper();
            return Path.Combine(folderPath, string.Format("[{0}]-{1}", PatientUtilities.GetValidPatientName(patientName), uniqueName));
        }

        /// <summary>
        /// Reads the saved settings into the shared connection fields and falls back to the dongle
        /// id when the account or password is empty. It then connects and logs in. An already
        /// logged-in terminal gets one logoff and relogin. Only a final Success returns the
        /// terminal.
        /// </summary>
        private SDKTeachingTerminal CreateTeachingTerminal()
        {
            SDKTeachingTerminal terminalTmp = null;
            try
            {
                terminalTmp = new SDKTeachingTerminal();

                StringParameter rtHostTmp = _systemSettingService.Parameters.TryGetItem("RtHost") as StringParameter;
                if (rtHostTmp != null)
                {
                    _rtHost = rtHostTmp.Value;
                }

                StringParameter rtPortTmp = _systemSettingService.Parameters.TryGetItem("RtPort") as StringParameter;
                if (rtPortTmp != null)
                {
                    // On a parse failure, TryParse writes 0 into _rtPort.
                    int.TryParse(rtPortTmp.Value, out _rtPort);
                }

                StringParameter rtAccountTmp = _systemSettingService.Parameters.TryGetItem("RtAccount") as StringParameter;
                if (rtAccountTmp != null)
                {
                    _rtAccount = rtAccountTmp.Value;
                }


                StringParameter rtPasswordTmp = _systemSettingService.Parameters.TryGetItem("RtPassword") as StringParameter;
                if (rtPasswordTmp != null)
                {
                    _rtPassword = rtPasswordTmp.Value;
                }

                // The fallback is skipped without a license manager, and an empty account is then
                // sent as it is.
                if (string.IsNullOrEmpty(_rtAccount) && (_productManager != null))
                {
                    _rtAccount = _productManager.DongleId;
                }

                if (string.IsNullOrEmpty(_rtPassword) && (_productManager != null))
                {
                    _rtPassword = _productManager.DongleId;
                }

                terminalTmp.Connect(_rtHost, _rtPort);
                var result = terminalTmp.TerminalLogin(_rtAccount, _rtPassword);
                if (result == SDKLoginResult.Terminal_AlreadyLogined)
                {
                    result = terminalTmp.TerminalLogOff(_rtAccount, _rtPassword);
                    if (result == SDKLoginResult.LogOffSuccess)
                    {
                        result = terminalTmp.TerminalLogin(_rtAccount, _rtPassword);
                        if (result == SDKLoginResult.Success)
                        {
                            return terminalTmp;
                        }
                    }
                }
                else if (result == SDKLoginResult.Success)
                {
                    return terminalTmp;
                }


            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Create TeachingTerminal error:{0}", ex);
            }
            // Null means connecting or logging in failed. Callers treat null as the terminal being
            // unavailable; the terminal made for the try is released.
            terminalTmp?.Dispose();
            return null;
        }

        /// <summary>
        /// Creates the shared terminal when there is none. The store check and the upload thread
        /// may both ask at the same time, so the check and the creation share one lock.
        /// </summary>
        private void EnsureTeachingTerminal()
        {
            lock (_terminalLocker)
            {
                if (_teachingTerminal == null)
                {
                    _teachingTerminal = CreateTeachingTerminal();
                }
            }
        }

        /// <summary>
        /// Logs off the student first and then the terminal, using whatever account and password
        /// the fields hold at that moment. Errors are only logged, because this runs during
        /// cleanup.
        /// </summary>
        private void TryExecuteLogoff()
        {
            try
            {
                if (_teachingTerminal != null)
                {
                    var studentResult = _teachingTerminal.StudentLogOff();
                    Logger.ForceWriteLine("StudentLogOff result:{0}", studentResult);
                    var terminalResult = _teachingTerminal.TerminalLogOff(_rtAccount, _rtPassword);
                    Logger.ForceWriteLine("TerminalLogOff result:{0}", terminalResult);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("RtService TryExecuteLogoff error:{0}", ex);
            }
        }

        /// <summary>
        /// The logoff gets up to 1500 ms through the executor, so a hanging server cannot block
        /// release for longer. Whether it finishes, times out or throws, the terminal is disposed
        /// and the field is cleared.
        /// </summary>
        private void ReleaseTeachingTerminal()
        {
            var executor = new TimeoutableExecutor("ReleaseTeachingSdk", TryExecuteLogoff);
            try
            {
                executor.ExecuteAction(1500);
            }
            catch (TimeoutException ex)
            {
                Logger.ForceWriteLine("Mark debug:Error1 when ReleaseTeachingTerminal:{0}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.ForceWriteLine("Mark debug:Error when ReleaseTeachingTerminal:{0}", ex.Message);
            }
            finally
            {
                if (_teachingTerminal != null)
                {
                    _teachingTerminal.Dispose();
                }
                _teachingTerminal = null;
            }
        }

        /// <summary>
        /// Any running thread is stopped first, so at most one upload thread exists. Both events
        /// are reset before the new thread starts. Otherwise its loop would exit at once, and
        /// StopUpload would not wait for it.
        /// </summary>
        private void StartUpload()
        {
            StopUpload();

            _waitEvent.Reset();
            _stopEvent.Reset();
            _tutorialUploadThread = ThreadManager.Create("RtUploadThread", RtUpload, null, ThreadPriority.Lowest);
        }

        /// <summary>
        /// Setting _waitEvent ends the thread's loop. The thread then sets _stopEvent, which is
        /// awaited for up to 2 seconds before the thread is aborted. All entries still tracked by
        /// the status manager are then marked failed. It is also safe to call when no thread runs,
        /// because StartUpload calls it every time.
        /// </summary>
        private void StopUpload()
        {
            Logger.ForceWriteLine("Mark debug:Begin StopRtUpload");
            _uploaderManager.DisableAllUploaders();
            ReleaseTeachingTerminal();
            _waitEvent.Set();
            if (_tutorialUploadThread != null)
            {
                if (!_stopEvent.WaitOne(2000))
                {
                    try
                    {
                        _tutorialUploadThread.Abort();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError("Error when stop RtUpload thread: {0}", ex.Message);
                    }
                }
                _tutorialUploadThread = null;
            }
            _stopEvent.Set();
            // A terminal the thread made again before it stopped is released too.
            ReleaseTeachingTerminal();
            Logger.ForceWriteLine("Releasing RtUploadBuffer by stop...");
            _rtUploadStatusManager.FailAll();
            Logger.ForceWriteLine("Mark debug:Finish StopRtUpload");
        }

        /// <summary>
        /// The number of SetConnectionLocker tokens not yet disposed. Parameter changes are applied
        /// only while it is 0.
        /// </summary>
        private int _setConnectionLockLevel;
        /// <summary>
        /// Connection values are written by SetConnection and by CreateTeachingTerminal.
        /// TryExecuteLogoff reads the account and password from here.
        /// </summary>
        private string _rtHost;
        private int _rtPort;
        private string _rtAccount;
        private string _rtPassword;
        private ISystemSettingManager _systemSettingService;
        private ILicenseManager _productManager;
        /// <summary>
        /// Runtime-only parameters that hold values for the connection test. They are kept apart
        /// from the saved RtHost, RtPort, RtAccount and RtPassword settings.
        /// </summary>
        private readonly StringParameter _rtHostTestParameter = RuntimeParameters.CreateStringParameter("RtHostTest", string.Empty);
        private readonly StringParameter _rtPortTestParameter = RuntimeParameters.CreateStringParameter("RtPortTest", string.Empty);
        private readonly StringParameter _rtAccountTestParameter = RuntimeParameters.CreateStringParameter("RtAccountTest", string.Empty);
        private readonly StringParameter _rtPasswordTestParameter = RuntimeParameters.CreateStringParameter("RtPasswordTest", string.Empty);
        private readonly BoolParameter _rtEnableTestParameter = RuntimeParameters.CreateBoolParameter("RtEnableTest", false);
        /// <summary>
        /// Set to stop the upload thread. Its timed WaitOne also serves as the thread's one-second
        /// polling delay and its five-second back-off.
        /// </summary>
        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set by the upload thread when its loop ends, and awaited by StopUpload.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// The date subfolders of RtUploadingFolder form the upload queue.
        /// </summary>
        private static readonly string RtUploadFolder = Path.Combine(ServiceManager.GetPath(@"UploadRepository"), @"RemoteTutorials");
        private static readonly string RtUploadingFolder = Path.Combine(RtUploadFolder, @"Uploading");
        private IClipboardService _clipboardService;
        private ITutorialsService _tutorialsService;
        private BoolParameter _enableTutorialsParameter;
        private BoolParameter _showTutorialPanelParameter;
        private bool _enable = false;
        /// <summary>
        /// Tracks each queued .rd path as waiting, uploading, done or failed.
        /// </summary>
        private readonly RemoteTeachingUploaderStatusManager _rtUploadStatusManager = new RemoteTeachingUploaderStatusManager();
        /// <summary>
        /// Holds one RtUploader per exam id. Disabling it stops all of them when the terminal goes
        /// away.
        /// </summary>
        private readonly RemoteTeachingUploaderManager _uploaderManager = new RemoteTeachingUploaderManager();
        /// <summary>
        /// The shared terminal. It is created lazily under _terminalLocker and cleared by
        /// ReleaseTeachingTerminal.
        /// </summary>
        private SDKTeachingTerminal _teachingTerminal;
        private readonly object _terminalLocker = new object();
        /// <summary>
        /// Set by the last CheckStorer and used by the calls that follow it.
        /// </summary>
        private string _studentId;
        private string _organId;
        private string _organCategoryId;
        private Thread _tutorialUploadThread;

        private bool _checkStorerPass = false;

        /// <summary>
        /// Each instance raises the owner's lock level on creation and lowers it on Dispose. A
        /// nested Dispose that does not reach 0 applies nothing.
        /// </summary>
        private class SetConnectionLocker : IDisposable
        {
            public SetConnectionLocker(RtService remoteTutorialsService)
            {
                _remoteTutorialsService = remoteTutorialsService;
                _remoteTutorialsService._setConnectionLockLevel++;
            }

            public void Dispose()
            {
                _remoteTutorialsService._setConnectionLockLevel--;
                if (_remoteTutorialsService._setConnectionLockLevel == 0)
                {
                    _remoteTutorialsService.UpdateConnection();
                }
            }

            private readonly RtService _remoteTutorialsService;
        }

        /// <summary>
        /// Only switching the test parameter on runs the test. A failed test switches it back off,
        /// so the setting shows the result.
        /// </summary>
        private void OnRtEnableTestParameterValueChanged(object sender, EventArgs e)
        {
            if (_rtEnableTestParameter.Value == true)
            {
                RunTest();
            }
        }


        private void OnRtParameterValueChanged(object sender, EventArgs eventArgs)
        {
            if (_setConnectionLockLevel == 0)
            {
                UpdateConnection();
            }
        }

        private void RunTest()
        {
            if (Test() == false)
            {
                _rtEnableTestParameter.Value = false;
            }
        }

        /// <summary>
        /// A false RtEnable disables the service. Otherwise it reads the four settings, substitutes
        /// the dongle id for an empty account or password, and parses the port, with 0 on failure.
        /// It stores them, then recomputes Enable. Any exception disables the service instead.
        /// </summary>
        private void UpdateConnection()
        {
            var enableParameter = _systemSettingService.Parameters.GetItem<BoolParameter>("RtEnable");
            if (enableParameter.Value)
            {
                try
                {
                    var hostParameter = _systemSettingService.Parameters.GetItem<StringParameter>("RtHost");
                    var portParameter = _systemSettingService.Parameters.GetItem<StringParameter>("RtPort");
                    var accountParameter = _systemSettingService.Parameters.GetItem<StringParameter>("RtAccount");
                    var passwordParameter = _systemSettingService.Parameters.GetItem<StringParameter>("RtPassword");
                    string account = accountParameter.Value;
                    string password = passwordParameter.Value;
                    if (string.IsNullOrEmpty(account) && (_productManager != null))
                    {
                        account = _productManager.DongleId;
                    }

                    if (string.IsNullOrEmpty(password) && (_productManager != null))
                    {
                        password = _productManager.DongleId;
                    }

                    int port;
                    int.TryParse(portParameter.Value, out port);

                    // SetConnection runs before UpdateTutorialState. A change in values restarts
                    // an already running upload, and only then can Enable switch on for a service
                    // that was off.
                    SetConnection(hostParameter.Value, port, account, password);
                    UpdateTutorialState();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Enable RtService error:{0}", ex);
                    Enable = false;
                }
            }
            else
            {
                Enable = false;
            }
        }

        /// <summary>
        /// Each pass starts after a one-second timeout of _waitEvent. It goes through each date
        /// folder, lists the .rd files oldest first and marks them waiting. It then uploads them
        /// over the shared terminal. An exception ends only the current pass, after marking
        /// everything failed. The loop ends only when _waitEvent is set.
        /// </summary>
        private uint RtUpload(object obj)
        {
            var failureShown = false;
            while (!_waitEvent.WaitOne(1000))
            {
                try
                {
                    AlsarenDirectory.CreateDirectory(RtUploadingFolder);
                    var dateFolders = AlsarenDirectory.GetDirectories(RtUploadingFolder, "*", SearchOption.TopDirectoryOnly);
                    foreach (string dateFolder in dateFolders)
                    {
                        // Oldest first, by creation time, so images are uploaded in the order they
                        // were queued. Date folders with no .rd files are skipped before any
                        // terminal is made.
                        var filePaths = new AlsarenDirectoryInfo(dateFolder).GetFiles("*.rd", SearchOption.TopDirectoryOnly).OrderBy(x => x.CreationTimeUtc).Select(x => x.FullName).ToArray();
                        if (filePaths.Length == 0)
                        {
                            continue;
                        }
                        foreach (string filePathWithoutExtension in filePaths)
                        {
                            _rtUploadStatusManager.Waiting(filePathWithoutExtension);
                        }
                        EnsureTeachingTerminal();
                        
                        // With no terminal, or a disconnected one, every entry is failed and all
                        // uploaders are dropped. The thread then waits up to 5 more seconds before
                        // continuing, which ends sooner if a stop is requested.
                        if ((_teachingTerminal == null)||(!_teachingTerminal.Connected))
                        {
                            _uploaderManager.DisableAllUploaders();
                            _rtUploadStatusManager.FailAll();
                            // The warning is shown once until a terminal connects again.
                            if (!failureShown)
                            {
                                failureShown = true;
                                // The message box is shown on the main dispatcher because this
                                // code runs on the upload thread.
                                ServiceManager.MainDispatcher.Invoke<string>(ShowMessage, "CreateTeachingTerminalFailed");
                            }
                            _waitEvent.WaitOne(5000); 
                        }
                        else
                        {
                            // A connected terminal resets the flag, so a later failure shows the
                            // warning again.
                            failureShown = false;
                            foreach (string filePathWithoutExtension in filePaths)
                            {
                                var fileInfoFilePath = filePathWithoutExtension + ".xml";
                                var previewFilePath = filePathWithoutExtension + ".png";
                                // An entry needs its .rd, .xml and .png files. Any missing file
                                // fails that entry alone, and the rest of the folder continues.
                                if (!AlsarenFile.Exists(filePathWithoutExtension) ||
                                    !AlsarenFile.Exists(fileInfoFilePath) ||
                                    !AlsarenFile.Exists(previewFilePath))
                                {
                                    Logger.WriteLineError("Missing rd related files.");
                                    _rtUploadStatusManager.Fail(filePathWithoutExtension);
                                    continue;
                                }
                                var uploadInfo = RtUploadInfoUtility.Load(fileInfoFilePath);
                                if (uploadInfo == null)
                                {
                                    Logger.WriteLineError("Can not get uploadInfo from file.");
                                    _rtUploadStatusManager.Fail(filePathWithoutExtension);
                                    continue;
                                }
                                RtUploader uploader = null;
                                // Uploaders are reused per exam id. An entry whose upload info has
                                // an empty ExamId gets no uploader and is failed.
                                if (!string.IsNullOrEmpty(uploadInfo.ExamId))
                                {
                                    uploader = _uploaderManager.GetUploader(uploadInfo.ExamId);
                                    if (uploader == null)
                                    {
                                        uploader = new RtUploader(uploadInfo.ExamId, ForceReleaseTeachingSdks());
                                        _uploaderManager.AddUploader(uploader);
                                    }
                                }
                                if (uploader == null)
                                {
                                    Logger.WriteLineError("Can not get uploader.");
                                    _rtUploadStatusManager.Fail(filePathWithoutExtension);
                                    continue;
                                }
                                _rtUploadStatusManager.Uploading(filePathWithoutExtension);
                                // The current terminal is handed over on each upload, since it may
                                // have been released and recreated since the uploader was made.
                                uploader.TeachingTerminal = _teachingTerminal;
                                try
                                {
                                    // The cine flag is true when the data type is VSD. The .rd
                                    // path is passed as a Uri, together with the preview, the
                                    // patient id and the application details saved at store time.
                                    if (uploader.UploadCourseData(previewFilePath, new Uri(filePathWithoutExtension),
                                        uploadInfo.DataType == VidType.VSD, uploadInfo.PatientInfo.PatientId,
                                        uploadInfo.ApplicationId, uploadInfo.Application))
                                    {
                                        Logger.ForceWriteLine("Releasing UploadBuffer by upload success...");
                                        Logger.ForceWriteLine("Upload Success.");
                                        _rtUploadStatusManager.Done(filePathWithoutExtension);
                                        var clipboardService = ServiceManager.Instance.GetService<IClipboardService>();
                                        if (clipboardService != null)
                                        {
                                            // Finds the clip image by the id saved in the upload
                                            // info. Its state is updated on the main dispatcher
                                            // because it belongs to the UI.
                                            var clipImage =
                                                clipboardService.ClipImages.FirstOrDefault(
                                                                                           x =>
                                                                                           x.ImageId == uploadInfo.
                                                                                                                   ClipImageId);
                                            if (clipImage != null)
                                            {
                                                ServiceManager.MainDispatcher.Invoke(() =>
                                                {
                                                    clipImage.State = ClipImageState.Succeed;

                                                    clipImage.StateDescription =
                                                        TranslateHelper.Translate("UploadOk");
                                                });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.ForceWriteLine("Releasing UploadBuffer by upload fail...");
                                        Logger.WriteLineError("Upload fail.");
                                        _rtUploadStatusManager.Fail(filePathWithoutExtension);
                                    }
                                }
                                finally
                                {
                                    Logger.ForceWriteLine("Releasing UploadBuffer by finally...");
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Rt Upload Thread error: {0}", ex);
                    _rtUploadStatusManager.FailAll();
                }
            }
            // Signals StopUpload that the loop has ended. A thread that gets here within 2 seconds
            // is not aborted.
            _stopEvent.Set();
            return 0;
        }
    }
}
