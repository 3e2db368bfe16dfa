// Stands in for the cloud SDK's after-sales (remote maintenance) feature: the engineer's requests
// come from the in-process CloudServer; replies, logs and patches go to and from its store.
using System;
using System.IO;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    public enum ProgressStatus { Started, Progressing, Finished, Interrupt }

    public enum ProgressDetailType { Connect, Log, Patch }

    public class MasterInfo
    {
        public string UserName { get; set; }
        public string UserId { get; set; }
    }

    public class GetLogInfo
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class PatchInfo
    {
        public string PatchName { get; set; }
    }

    public class ProcessInfo
    {
        public ProgressStatus Status { get; set; }
        public int Percent { get; set; }
        public ProgressDetailType DetailType { get; set; }
    }

    public class ApiCommandInfo
    {
        public string Path { get; set; }
        public string Args { get; set; }
        public int Loops { get; set; }
    }

    public class RunScriptInfo
    {
        public string ScriptId { get; set; }
        public byte[] Package { get; set; }
    }

    public class PushPatchSetting
    {
        public PushPatchSetting(string remoteUpgradeFolder, string remoteUpgradeExtraFolder)
        {
            RemoteUpgradeFolder = remoteUpgradeFolder;
            RemoteUpgradeExtraFolder = remoteUpgradeExtraFolder;
        }

        public string RemoteUpgradeFolder { get; }
        public string RemoteUpgradeExtraFolder { get; }
    }
}

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses
{
    public interface IAfterSales
    {
        event EventHandler<MasterInfo> MasterChanged;
        event EventHandler<PatchInfo> PushPatchEvent;
        event EventHandler<GetLogInfo> GetLogEvent;
        event EventHandler<ProcessInfo> ProcessChanged;
        event EventHandler<string> CommandFailed;
        event EventHandler<ApiCommandInfo> ExcuteApiEvent;
        event EventHandler<RunScriptInfo> RunScriptEvent;
        void UpdateAfterSalesInfo(string id, string name);
        void SetRemoteServicStatus(bool enabled, PushPatchSetting setting);
        void ForceDisconnect();
        void UpdateTerminalApi(string apiXml, bool flag);
        void UpdateTerminalInfo(string osImageAndVersion, string productModel, string extra);
        void ReplyConnect(bool accepted);
        void UploadLog(string packagePath);
        void DownloadPatch(string patchName);
        void ReportScriptResult(string scriptId, int exitCode, string output);
    }

    internal class AfterSalesFeature : IAfterSales
    {
        private PushPatchSetting _setting;

        public event EventHandler<MasterInfo> MasterChanged;
        public event EventHandler<PatchInfo> PushPatchEvent;
        public event EventHandler<GetLogInfo> GetLogEvent;
        public event EventHandler<ProcessInfo> ProcessChanged;
        public event EventHandler<string> CommandFailed;
        public event EventHandler<ApiCommandInfo> ExcuteApiEvent;
        public event EventHandler<RunScriptInfo> RunScriptEvent;

        public void UpdateAfterSalesInfo(string id, string name) => CloudServer.AfterSalesInfo = new[] { id, name };

        public void SetRemoteServicStatus(bool enabled, PushPatchSetting setting)
        {
            _setting = setting;
            CloudServer.RemoteServiceEnabled = enabled;
        }

        public void ForceDisconnect()
        {
            CloudServer.ForceDisconnects++;
            CloudServer.Engineer = null;
        }

        public void UpdateTerminalApi(string apiXml, bool flag) => CloudServer.TerminalApiXml = apiXml;

        public void UpdateTerminalInfo(string osImageAndVersion, string productModel, string extra)
        {
            CloudServer.TerminalInfo = new[] { osImageAndVersion, productModel, extra };
        }

        public void ReplyConnect(bool accepted)
        {
            lock (CloudServer.Lock)
            {
                CloudServer.ConnectReplies.Add(accepted);
            }

            // A refused engineer's session ends on the cloud side, which the device sees as no master.
            if (!accepted)
            {
                CloudServer.EngineerLeave();
            }
        }

        public void UploadLog(string packagePath)
        {
            Transfer(packagePath, CloudServer.StorePath("Logs"), ProgressDetailType.Log, "LogUploadFailed");
        }

        public void DownloadPatch(string patchName)
        {
            Transfer(Path.Combine(CloudServer.StorePath("Patches"), patchName), _setting?.RemoteUpgradeFolder, ProgressDetailType.Patch, "PatchNotFound");
        }

        public void ReportScriptResult(string scriptId, int exitCode, string output)
        {
            lock (CloudServer.Lock)
            {
                CloudServer.ScriptResults.Add(new ScriptResult { ScriptId = scriptId, ExitCode = exitCode, Output = output });
            }
        }

        internal void Raise(object message)
        {
            switch (message)
            {
                case null: MasterChanged?.Invoke(this, null); break;
                case MasterInfo m: MasterChanged?.Invoke(this, m); break;
                case GetLogInfo g: GetLogEvent?.Invoke(this, g); break;
                case PatchInfo p: PushPatchEvent?.Invoke(this, p); break;
                case ProcessInfo p: ProcessChanged?.Invoke(this, p); break;
                case ApiCommandInfo a: ExcuteApiEvent?.Invoke(this, a); break;
                case RunScriptInfo r: RunScriptEvent?.Invoke(this, r); break;
                case string s: CommandFailed?.Invoke(this, s); break;
            }
        }

        /// <summary>
        /// Copies in chunks, reporting Started, Progressing (percent of bytes) and Finished.
        /// </summary>
        private void Transfer(string source, string targetFolder, ProgressDetailType detail, string missingKey)
        {
            if (!File.Exists(source) || detail == ProgressDetailType.Log && CloudServer.FailUploads)
            {
                CommandFailed?.Invoke(this, missingKey);
                return;
            }

            try
            {
                Directory.CreateDirectory(targetFolder);
                ProcessChanged?.Invoke(this, new ProcessInfo { Status = ProgressStatus.Started, DetailType = detail });
                using (var input = File.OpenRead(source))
                using (var output = File.Create(Path.Combine(targetFolder, Path.GetFileName(source))))
                {
                    var buffer = new byte[65536];
                    long done = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        ProcessChanged?.Invoke(this, new ProcessInfo { Status = ProgressStatus.Progressing, Percent = (int)(done * 100 / input.Length), DetailType = detail });
                    }
                }

                ProcessChanged?.Invoke(this, new ProcessInfo { Status = ProgressStatus.Finished, Percent = 100, DetailType = detail });
            }
            catch (Exception ex)
            {
                IUS.Common.Log.Logger.WriteLine("After-sales transfer of {0} failed: {1}", source, ex.Message);
                CommandFailed?.Invoke(this, detail == ProgressDetailType.Log ? "LogUploadFailed" : "PatchDownloadFailed");
            }
        }
    }
}
