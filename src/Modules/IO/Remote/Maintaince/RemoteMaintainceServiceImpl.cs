/*
 * Runs a remote maintenance session between this device and the cloud after-sales feature. When
 * the cloud service reports Connected, it fetches that feature, subscribes to its events, reports
 * terminal and enable status, and creates or updates the script engine. Incoming events either
 * start a request command paired with the engineer (the CustomerServer), or run scripts and API
 * calls once the session is active. Only one request command is held at a time. An idle timer
 * force-disconnects the engineer, and log messages are added only on the main dispatcher thread.
 * PostInitialize must run after construction before any of this is wired.
 */
using System;
using System.IO;
using System.Windows.Threading;
using System.Xml.Serialization;
using Dicom;

using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Utilities;
using Alsaren.Models.Base.Parameters;
using Alsaren.Modules.IO.Remote.Maintaince.Script;
using Alsaren.RemoteMaintaince;
using Alsaren.Services.SystemServices;
using Alsaren.Services.SystemServices.Dignostic;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;
using Alsaren.Modules.IO.Remote.Maintaince.RequestCommand;

namespace Alsaren.Modules.IO.Remote.Maintaince
{
    public class RemoteMaintainceServiceImpl : IRemoteMaintainceService, IPostInitialize
    {
        private const string OsImageFile = @"C:\Windows\ALSAREN WES version.txt";

        /// <summary>
        /// The attached engineer; null when nobody is connected. Change it only through the
        /// CustomerServer setter so logging, the idle timer and the change event stay in step.
        /// </summary>
        private CustomerServer _customerServer;
        /// <summary>
        /// The single current request. A new one is created only when this is null or has reached
        /// Succeeded (see CanCreateConnectCommand).
        /// </summary>
        private RemoteRequestCommand _remoteCommand;

        /// <summary>
        /// Raises RemoteLogMessageCollectionChanged on every change. Entries are appended only on
        /// the main dispatcher thread via AddRemoteLog and AddRemoteLogWithName.
        /// </summary>
        private readonly NotificationList<RemoteLogMessage> _remoteLogMessages;

        private ISystemSettingManager _systemSettingManager;
        /// <summary>
        /// Stays null until PostInitialize. IsRemoteSessionActive checks for null, but
        /// SetAfterSalesStatus and OnEnableRemoteMaintainceChanged read it directly.
        /// </summary>
        private BoolParameter _enableRemoteMaintaince;
        /// <summary>
        /// Idle countdown. Its tick calls ForceDisconnect, so it must be stopped whenever a request
        /// is pending or an API call is running.
        /// </summary>
        private readonly IDispatcherTimer _disconnectTimer;
        /// <summary>
        /// Name of the boolean system setting looked up in PostInitialize.
        /// </summary>
        public static string ParameterEnableRemoteMaintaince = "EnableRemoteMaintaince";
        /// <summary>
        /// Created on the first cloud connection and afterwards only given the new or null
        /// AfterSales, so it outlives cloud reconnects.
        /// </summary>
        public IScriptEngine ScriptEngine { get; private set; }

        public event EventHandler <CollectionChangedArgs <RemoteLogMessage>> RemoteLogMessageCollectionChanged;

        public IReadableList <RemoteLogMessage> RemoteLogMessages
        {
            get { return _remoteLogMessages; }
        }

        public event EventHandler CustomerServerChanged;
        public event EventHandler RemoteCommandChanged;

        /// <summary>
        /// Null while the cloud is not connected or the terminal offers no after-sales feature;
        /// handlers that run later use null-conditional calls for this reason.
        /// </summary>
        public IAfterSales AfterSales { get; private set; }

        public CustomerServer CustomerServer
        {
            get { return _customerServer; }

            private set
            {
                // Assigning a different server logs "Disconnected" for the old engineer before
                // "Connected" for the new one. The idle timer runs only while an engineer is
                // attached and no request is pending.
                if (_customerServer != value)
                {
                    if (_customerServer != null)
                    {
                        AddRemoteLogWithName(_customerServer.Name, TranslateHelper.Translate("Disconnected"));
                        _disconnectTimer.Stop();
                    }
                    _customerServer = value;
                    if (_customerServer != null)
                    {
                        AddRemoteLogWithName(_customerServer.Name, TranslateHelper.Translate("Connected"));
                        if (_remoteCommand == null)
                            _disconnectTimer.Start();
                    }

                    OnCustomerServerChanged();
                }
            }
        }

        public RemoteRequestCommand RemoteCommand
        {
            get { return _remoteCommand; }

            // Public setter. A non-null command stops the idle countdown, and clearing it restarts
            // the countdown.
            set
            {
                if (_remoteCommand != value)
                {
                    _remoteCommand = value;
                    if (_remoteCommand != null)
                        _disconnectTimer.Stop();
                    else
                        _disconnectTimer.Start();
                    OnRemoteCommandChanged();
                }
            }
        }

        /// <summary>
        /// The timer is created on the main dispatcher at Background priority, so ticks run on the
        /// main thread. It is not started here; it first starts when an engineer attaches. The
        /// interval comes from the resource "RemoteMaintaince"/"AutoDisconnectSeconds" and defaults
        /// to 600 seconds, i.e. ten minutes.
        /// </summary>
        public RemoteMaintainceServiceImpl()
        {
            _remoteLogMessages = new NotificationList <RemoteLogMessage>(OnRemoteLogMessageCollectionChanged);
            _disconnectTimer = ServiceManager.MainDispatcher.CreateTimer(VDispatcherPriority.Background);
            _disconnectTimer.Interval = TimeSpan.FromSeconds(ResourceManager.GetValue("RemoteMaintaince", "AutoDisconnectSeconds", 600));
            _disconnectTimer.Tick += OnDisconnectTimerTick;
        }

        /// <summary>
        /// ForceDisconnect clears CustomerServer, and that setter stops this timer when an engineer
        /// was attached.
        /// </summary>
        private void OnDisconnectTimerTick(object sender, EventArgs e)
        {
            Logger.ForceWriteLine("Auto disconnect by timer");
            ForceDisconnect();
        }

        /// <summary>
        /// The setting parameter must exist, since its result is dereferenced at once. The status
        /// handler is invoked directly so a cloud that is already connected is picked up. Without a
        /// cloud service, AfterSales stays null and no remote request ever arrives.
        /// </summary>
        public void PostInitialize()
        {
            _systemSettingManager = ServiceManager.Instance.GetService <ISystemSettingManager>();
            _enableRemoteMaintaince = _systemSettingManager.Parameters.GetItem <BoolParameter>(ParameterEnableRemoteMaintaince);
            _enableRemoteMaintaince.ValueChanged += OnEnableRemoteMaintainceChanged;
            IVCloudService vCloudSrv = ServiceManager.Instance.GetService <IVCloudService>();
            if (vCloudSrv != null)
            {
                vCloudSrv.StatusChanged += OnVCloudServiceStatusChanged;
                OnVCloudServiceStatusChanged(vCloudSrv, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Connected rebuilds the after-sales link. Any other status is handled as a disconnect
        /// that tears down the command, the feature and the engineer.
        /// </summary>
        private void OnVCloudServiceStatusChanged(object sender, EventArgs eventArgs)
        {
            IVCloudService vCloudSrv = (IVCloudService) sender;
            if (vCloudSrv.Status == VCloudStatus.Connected)
            {
                // Unsubscribing from the old feature first keeps handlers from being attached
                // twice across reconnects.
                if (AfterSales != null)
                    UnRegistAfterSalesEvent();
                AfterSales = vCloudSrv.Terminal.GetFeature <IAfterSales>(TerminalFeatureType.AfterSales);
                if (AfterSales != null)
                {
                    RegistAfterSalesEvent();
                    UpdateTerminal();
                    SetAfterSalesStatus();
                    if (ScriptEngine == null)
                        ScriptEngine = new ScriptEngine(AfterSales);
                    else
                        ScriptEngine.UpdateAfterSales(AfterSales);
                    // An engineer that outlived a reconnect is re-announced to the new feature. A
                    // request that already Succeeded is dropped, which restarts the idle
                    // countdown.
                    if (CustomerServer != null)
                    {
                        AfterSales.UpdateAfterSalesInfo(CustomerServer.Id, CustomerServer.Name);
                        if (RemoteCommand != null && RemoteCommand.CommandStatus == RequestCommandStatus.Succeeded)
                        {
                            ClearRemoteCommand();
                        }
                    }
                }
                else
                    Logger.WriteLineError("Get after sales feature failed,remote maintenance cannot be used");
            }
            else
            {
                // The prompt is set while the command is still held, before it is cancelled and
                // cleared below.
                if (RemoteCommand != null)
                    RemoteCommand.SetCloudDisconnectPrompt();

                if (AfterSales != null)
                {
                    UnRegistAfterSalesEvent();
                    AfterSales = null;
                }

                if (ScriptEngine != null)
                    ScriptEngine.UpdateAfterSales(null);

                if (RemoteCommand != null)
                {
                    RemoteCommand.Cancel(false);
                    RemoteCommand = null;
                }

                // Clearing the engineer logs "Disconnected" and stops the idle timer through the
                // setter.
                if (CustomerServer != null)
                {
                    CustomerServer = null;
                }
            }
        }

        /// <summary>
        /// Both branches pass the same pair of remote upgrade folders; only the enabled flag
        /// differs. AfterSales must be non-null here.
        /// </summary>
        private void SetAfterSalesStatus()
        {
            if (_enableRemoteMaintaince.Value)
                AfterSales.SetRemoteServicStatus(true,
                                                 new PushPatchSetting(
                                                     Alsaren.Services.StorageVolumeService.UpgradeHelper.RemoteUpgradeFolder,
                                                     Alsaren.Services.StorageVolumeService.UpgradeHelper.RemoteUpgradeExtraFolder));
            else
                AfterSales.SetRemoteServicStatus(false,
                                                 new PushPatchSetting(
                                                     Alsaren.Services.StorageVolumeService.UpgradeHelper.RemoteUpgradeFolder,
                                                     Alsaren.Services.StorageVolumeService.UpgradeHelper.RemoteUpgradeExtraFolder));
        }

        /// <summary>
        /// Must remove exactly the handlers added in RegistAfterSalesEvent; both assume AfterSales
        /// is non-null.
        /// </summary>
        private void UnRegistAfterSalesEvent()
        {
            AfterSales.MasterChanged -= OnMasterChanged;
            AfterSales.PushPatchEvent -= OnPushPatch;
            AfterSales.GetLogEvent -= OnGetLog;
            AfterSales.ProcessChanged -= OnProcessChanged;
            AfterSales.CommandFailed -= OnCommandFailed;
            AfterSales.ExcuteApiEvent -= OnExcuteApiCommand;
            AfterSales.RunScriptEvent -= OnRunScriptEvent;
        }

        /// <summary>
        /// Scripts run only while IsRemoteSessionActive holds.
        /// </summary>
        private void OnRunScriptEvent(object sender, RunScriptInfo scriptInfo)
        {
            if (!IsRemoteSessionActive())
            {
                Logger.WriteLineError("Remote maintaince session is not active, run script request not handled");
                return;
            }
            if (ScriptEngine != null)
                ScriptEngine.RunScript(scriptInfo);
        }

        /// <summary>
        /// True only when the setting is loaded and enabled, an engineer is attached, and the
        /// current command is not a connect request still short of Succeeded. For example, right
        /// after OnMasterChanged creates a RequestConnectCommand, scripts and API calls are refused
        /// until that request reports Succeeded.
        /// </summary>
        private bool IsRemoteSessionActive()
        {
            return _enableRemoteMaintaince != null && _enableRemoteMaintaince.Value && CustomerServer != null
                   && !(RemoteCommand is RequestConnectCommand && RemoteCommand.CommandStatus != RequestCommandStatus.Succeeded);
        }

        private void RegistAfterSalesEvent()
        {
            AfterSales.MasterChanged += OnMasterChanged;
            AfterSales.PushPatchEvent += OnPushPatch;
            AfterSales.GetLogEvent += OnGetLog;
            AfterSales.ProcessChanged += OnProcessChanged;
            AfterSales.CommandFailed += OnCommandFailed;
            AfterSales.ExcuteApiEvent += OnExcuteApiCommand;
            AfterSales.RunScriptEvent += OnRunScriptEvent;
        }

        /// <summary>
        /// The call is queued onto the main dispatcher, so the caller returns before the API runs.
        /// The idle timer is paused for the whole call, and the finally block restarts it on every
        /// exit path.
        /// </summary>
        private void HandleExecuteApi(ApiCommandInfo executeApiMessage)
        {
            ServiceManager.MainDispatcher.BeginInvoke(VDispatcherPriority.Background, new Action(
                                                          () =>
                                                          {
                                                              try
                                                              {
                                                                  // 停止超时
                                                                  _disconnectTimer.Stop();
                                                                  IApiExecuteEngine executeEngine = ServiceManager.Instance.GetService <IApiExecuteEngine>();
                                                                  bool error = false;
                                                                  // An empty path only logs the start of remote
                                                                  // control. The API tree is still reported below.
                                                                  if (string.IsNullOrEmpty(executeApiMessage.Path))
                                                                  {
                                                                      AddRemoteLog("Start remote control!!!");
                                                                  }
                                                                  else
                                                                  {
                                                                      AddRemoteLog(string.Format("Remote control: execute API {0}",
                                                                          executeApiMessage.Path));
                                                                      // Catching here lets a failing API still log
                                                                      // "Failed" and send the current API tree back.
                                                                      try
                                                                       {
                                                                           executeEngine.Execute(executeApiMessage.Path, executeApiMessage.Args,executeApiMessage.Loops);
                                                                       }
                                                                      catch (Exception)
                                                                       {
                                                                           error = true;
                                                                       }                                                                      
                                                                      AddRemoteLog(string.Format("Remote control: execute API {0}~{1} - {2}", executeApiMessage.Path, executeApiMessage.Args,
                                                                          error ? "Failed" : "Succeed"));
                                                                  }

                                                                  // A failure to update or serialize the tree sends an
                                                                  // empty string instead, so the cloud still gets an
                                                                  // answer.
                                                                  try
                                                                  {
                                                                      // 调用前需要更新，否则提交的API信息皆为设置前
                                                                      executeEngine.RootApiInfo.Update();
                                                                      ApiInfo apiInfo = executeEngine.RootApiInfo;
                                                                      string strApiInfo;
                                                                      using (MemoryStream stream = new MemoryStream())
                                                                      {
                                                                          XmlSerializer xml = new XmlSerializer(apiInfo.GetType());
                                                                          xml.Serialize(stream, apiInfo);
                                                                          // Rewinding is required. Otherwise the reader starts
                                                                          // at the end of the written XML and ReadToEnd
                                                                          // returns nothing.
                                                                          stream.Position = 0;
                                                                          StreamReader streamReader = new StreamReader(stream);
                                                                          strApiInfo = streamReader.ReadToEnd();
                                                                          streamReader.Dispose();
                                                                      }
                                                                      // AfterSales may have become null while the call
                                                                      // waited on the dispatcher, hence the
                                                                      // null-conditional call.
                                                                      AfterSales?.UpdateTerminalApi(strApiInfo, false);
                                                                  }
                                                                  catch (Exception ex)
                                                                 {
                                                                     Logger.ForceWriteLine("HandleExecuteApiMessage Exception {0}", ex);
                                                                     AfterSales?.UpdateTerminalApi(string.Empty, false);
                                                                 }
                                                                  return;
                                                              }
                                                              catch (Exception ex)
                                                              {
                                                                  Logger.ForceWriteLine("HandleExecuteApi Exception {0}", ex);
                                                                  return;
                                                              }
                                                              finally
                                                              {
                                                                  _disconnectTimer.Start();
                                                              }                                                          
                                                          }));
        }

        /// <summary>
        /// Null payloads are ignored; everything else is gated like scripts.
        /// </summary>
        private void OnExcuteApiCommand(object sender, ApiCommandInfo e)
        {
            if (e == null)
                return;
            if (!IsRemoteSessionActive())
            {
                Logger.WriteLineError("Remote maintaince session is not active, execute API request not handled");
                return;
            }
            HandleExecuteApi(e);
        }

        /// <summary>
        /// Empty messages are ignored. A failure is passed only to a command that has not yet
        /// Succeeded, so a finished request cannot be marked failed afterwards.
        /// </summary>
        private void OnCommandFailed(object sender, string failedMsg)
        {
            if (!string.IsNullOrEmpty(failedMsg))
            {
                if (RemoteCommand != null && RemoteCommand.CommandStatus != RequestCommandStatus.Succeeded)
                {
                    RemoteCommand.OnRequestFailed(failedMsg);
                }
            }
        }

        /// <summary>
        /// Interrupt cancels the command with true. Any other status forwards percent, detail type
        /// and status to the command.
        /// </summary>
        private void OnProcessChanged(object sender, ProcessInfo e)
        {
            if (e != null)
            {
                ProgressStatus status = e.Status;
                if (RemoteCommand != null)
                {
                    if (status == ProgressStatus.Interrupt)
                    {
                        RemoteCommand.Cancel(true);
                    }
                    else
                        RemoteCommand.UpdateProgressInfo(e.Percent, e.DetailType, status);
                }
                else
                    Logger.WriteLineError("Remote maintaince command is null, progress message not handled");
            }
        }

        /// <summary>
        /// The new flag is pushed to the cloud first. Disabling then drops the current command and
        /// forces the engineer off.
        /// </summary>
        private void OnEnableRemoteMaintainceChanged(object sender, EventArgs e)
        {
            if (AfterSales != null)
                SetAfterSalesStatus();
            if (!_enableRemoteMaintaince.Value)
            {
                ClearRemoteCommand();
                ForceDisconnect();
            }
        }

        private void OnRemoteLogMessageCollectionChanged(object sender, CollectionChangedArgs <RemoteLogMessage> e)
        {
            EventHandler <CollectionChangedArgs <RemoteLogMessage>> handler = RemoteLogMessageCollectionChanged;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Public. The cancelled command stays in RemoteCommand; only ClearRemoteCommand or a new
        /// request replaces it. The cloud is told to disconnect only when an engineer is attached,
        /// and clearing CustomerServer then logs "Disconnected".
        /// </summary>
        public void ForceDisconnect()
        {
            if (RemoteCommand != null)
            {
                RemoteCommand.Cancel(false);
            }
            if (CustomerServer != null)
            {
                AfterSales?.ForceDisconnect();
            }
            CustomerServer = null;
        }

        /// <summary>
        /// Clearing goes through the setter, so the change event fires and the idle countdown
        /// restarts.
        /// </summary>
        public void ClearRemoteCommand()
        {
            RemoteCommand = null;
        }

        /// <summary>
        /// A non-null master is accepted only when no command is pending or the last one Succeeded;
        /// otherwise it is silently ignored.
        /// </summary>
        private void OnMasterChanged(object sender, MasterInfo e)
        {
            if (e != null)
            {
                if (CanCreateConnectCommand())
                {
                    // The command is assigned before the engineer, so the CustomerServer setter
                    // sees a pending request and does not start the idle timer.
                    RemoteCommand = new RequestConnectCommand(e.UserName, e.UserId);
                    CustomerServer = new CustomerServer()
                    {
                        Name = e.UserName,
                        Description = TranslateHelper.Translate("RemoteMaintainServer"),
                        Id = e.UserId
                    };
                }
            }
            else
            {
                // The engineer is cleared before the command, so "Disconnected" is logged and the
                // timer is stopped before the command change fires.
                CustomerServer = null;
                RemoteCommand = null;
            }
        }
        
        /// <summary>
        /// Tags the entry with the current engineer's name, or an empty name when none is attached.
        /// </summary>
        private void Log(string message)
        {
            string serverName = CustomerServer != null ? CustomerServer.Name : string.Empty;
            LogWithName(serverName, message);
        }

        /// <summary>
        /// Entries are stamped with local time. They must be added on the main thread, which the
        /// public wrappers ensure.
        /// </summary>
        private void LogWithName(string serverName, string message)
        {
            RemoteLogMessage rlm = new RemoteLogMessage(DateTime.Now, serverName, message);
            _remoteLogMessages.Add(rlm);
        }

        /// <summary>
        /// Off the main thread, the method re-posts itself at Background priority and returns at
        /// once, so the entry appears later and in dispatcher order.
        /// </summary>
        public void AddRemoteLog(string message)
        {
            if (ServiceManager.MainDispatcher.CheckAccess())
            {
                Log(message);
            }
            else
            {
                ServiceManager.MainDispatcher.BeginInvoke <string>(VDispatcherPriority.Background, AddRemoteLog, message);
            }
        }

        /// <summary>
        /// Same marshalling as AddRemoteLog. It is used by the CustomerServer setter to log under
        /// the old or new engineer's name explicitly.
        /// </summary>
        public void AddRemoteLogWithName(string name, string message)
        {
            if (ServiceManager.MainDispatcher.CheckAccess())
            {
                LogWithName(name, message);
            }
            else
            {
                ServiceManager.MainDispatcher.BeginInvoke <string, string>(VDispatcherPriority.Background, AddRemoteLogWithName, name, message);
            }
        }

        private void OnCustomerServerChanged()
        {
            EventHandler handler = CustomerServerChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnRemoteCommandChanged()
        {
            EventHandler handler = RemoteCommandChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends the terminal info as "osImage;revision|build". For example, image text "X",
        /// revision "1.2" and an empty build number give "X;1.2|". A read error is logged and the
        /// image part stays empty; AfterSales must be non-null.
        /// </summary>
        private void UpdateTerminal()
        {
            string softWareVersion = GetSoftwareVersion();
            string productModel = GetProductModel();
            string osImageInfo = string.Empty;
            if (AlsarenFile.Exists(OsImageFile))
            {
                try
                {
                    using (StreamReader sr = new AlsarenStreamReader(OsImageFile))
                    {
                        osImageInfo = sr.ReadToEnd();
                        osImageInfo = osImageInfo.TrimEnd('\r', '\n');
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(string.Format("Read OsImageFile failed:{0}", ex));
                }
            }
            if (string.Equals(osImageInfo, "TODO"))
                osImageInfo = string.Empty;
            AfterSales.UpdateTerminalInfo(osImageInfo + ";" + softWareVersion, productModel, string.Empty);
        }

        /// <summary>
        /// Log and patch requests additionally need an attached engineer, unlike a connect request.
        /// </summary>
        private bool CanCreateCommand()
        {
            return CustomerServer != null && CanCreateConnectCommand();
        }

        /// <summary>
        /// Any status other than Succeeded blocks new requests, so a pending or unfinished command
        /// must finish or be cleared first.
        /// </summary>
        private bool CanCreateConnectCommand()
        {
            return RemoteCommand == null || RemoteCommand != null && RemoteCommand.CommandStatus == RequestCommandStatus.Succeeded;
        }

        /// <summary>
        /// Requests that CanCreateCommand rejects are dropped without a log entry.
        /// </summary>
        private void OnGetLog(object sender, GetLogInfo e)
        {
            if (e != null && CanCreateCommand())
            {
                RemoteCommand = new RequestLogCommand(e.StartTime, e.EndTime);
            }
        }

        /// <summary>
        /// As with log requests, a blocked patch request is dropped silently.
        /// </summary>
        private void OnPushPatch(object sender, PatchInfo e)
        {
            if (e != null && CanCreateCommand())
            {
                RemoteCommand = new RequestPatchCommand(e.PatchName);
            }
        }

        private string GetSoftwareVersion()
        {
            string appVer = ServiceManager.AppSettings("Revision", string.Empty);
            string buildNumber = ServiceManager.AppSettings("BuildNumber", string.Empty);
            if (!string.IsNullOrEmpty(buildNumber) && string.Equals(buildNumber, "TODO"))
            {
                buildNumber = string.Empty;
            }

            return appVer + "|" + buildNumber;
        }

        /// <summary>
        /// "ProductRedefine"/"ProductName" overrides "Product"/"AlsarenProduct", and the fallback
        /// is "Unknown".
        /// </summary>
        private string GetProductModel()
        {
            string defProductName = ResourceManager.AppSettings("Product", "AlsarenProduct", "Unknown");
            return ResourceManager.AppSettings("ProductRedefine", "ProductName", defProductName);
        }
    }
}
