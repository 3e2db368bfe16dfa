using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.Infrastructure;
using Alsaren.RemoteMaintaince;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;

namespace Alsaren.Modules.IO.Remote.Maintaince.RequestCommand
{
    public enum RequestCommandStatus
    {
        Waiting,
        InProgress,
        Succeeded,
        Failed,
        Canceled
    }

    /// <summary>
    /// One request of the engineer. It does its work through the after-sales feature once the
    /// service holds it as its command, follows the progress reported back to Succeeded, and ends
    /// Failed on a failure message or Canceled on a cancel. A finished command stays as it ended.
    /// </summary>
    public abstract class RemoteRequestCommand
    {
        public RequestCommandStatus CommandStatus { get; private set; }

        public int Percent { get; private set; }

        /// <summary>
        /// The text key a screen shows for the command's state.
        /// </summary>
        public string Prompt { get; private set; }

        public bool IsFinished => CommandStatus == RequestCommandStatus.Succeeded || CommandStatus == RequestCommandStatus.Failed || CommandStatus == RequestCommandStatus.Canceled;

        protected static IRemoteMaintainceService Service => ServiceManager.Instance.GetService<IRemoteMaintainceService>();

        protected static IAfterSales AfterSales => Service?.AfterSales;

        private const string CloudDisconnectedPrompt = "CloudDisconnected";

        public void SetCloudDisconnectPrompt()
        {
            SetState(CommandStatus, CloudDisconnectedPrompt);
        }

        /// <summary>
        /// A cloud-disconnect prompt set before the cancel stays, so holders can see why it ended.
        /// </summary>
        public void Cancel(bool byRemote)
        {
            if (!IsFinished)
            {
                SetState(RequestCommandStatus.Canceled, Prompt == CloudDisconnectedPrompt ? Prompt : byRemote ? "RemoteRequestInterrupted" : "RemoteRequestCanceled");
            }
        }

        public void OnRequestFailed(string message)
        {
            if (!IsFinished)
            {
                SetState(RequestCommandStatus.Failed, message);
            }
        }

        public void UpdateProgressInfo(int percent, ProgressDetailType detailType, ProgressStatus status)
        {
            if (IsFinished)
            {
                return;
            }

            Percent = percent;
            if (status == ProgressStatus.Finished)
            {
                Percent = 100;
                SetState(RequestCommandStatus.Succeeded, SucceededPrompt);
            }
            else
            {
                SetState(RequestCommandStatus.InProgress, Prompt);
            }
        }

        protected virtual string SucceededPrompt => "RemoteRequestSucceeded";

        protected void SetState(RequestCommandStatus status, string prompt)
        {
            CommandStatus = status;
            Prompt = prompt;
        }

        /// <summary>
        /// Runs the work off the caller's thread once the service holds this command, so that the
        /// progress the feature reports reaches it.
        /// </summary>
        protected void StartWork(Action work)
        {
            Task.Run(() =>
            {
                SpinWait.SpinUntil(() => Service?.RemoteCommand == this, 5000);
                if (IsFinished)
                {
                    return;
                }

                try
                {
                    SetState(RequestCommandStatus.InProgress, Prompt);
                    work();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Remote request {0} failed: {1}", GetType().Name, ex);
                    OnRequestFailed(ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// An engineer asks to connect; it waits for the device's user to reply.
    /// </summary>
    public class RequestConnectCommand : RemoteRequestCommand
    {
        public RequestConnectCommand(string userName, string userId)
        {
            UserName = userName;
            UserId = userId;
        }

        public string UserName { get; }

        public string UserId { get; }

        public void Reply(bool accepted)
        {
            if (IsFinished)
            {
                return;
            }

            AfterSales?.ReplyConnect(accepted);
            SetState(accepted ? RequestCommandStatus.Succeeded : RequestCommandStatus.Canceled, accepted ? "RemoteConnectAccepted" : "RemoteConnectRefused");
        }
    }

    /// <summary>
    /// The engineer asks for the logs of a time range: the log files written in it are packed into
    /// one zip and uploaded.
    /// </summary>
    public class RequestLogCommand : RemoteRequestCommand
    {
        public RequestLogCommand(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
            StartWork(UploadLogs);
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }

        public string PackagePath { get; private set; }

        private void UploadLogs()
        {
            var logFolder = ServiceManager.GetPath("LogFolder");
            var files = Directory.Exists(logFolder) ? Directory.GetFiles(logFolder, "*.log") : new string[0];
            var inRange = files.Where(f => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyyMMdd", null, DateTimeStyles.None, out var day)
                                           && day >= StartTime.Date && day <= EndTime.Date).ToList();
            var folder = Path.Combine(ServiceManager.GetPath("UploadRepository"), "RemoteMaintaince");
            Directory.CreateDirectory(folder);
            PackagePath = Path.Combine(folder, string.Format("Logs_{0:yyyyMMddHHmmss}_{1:yyyyMMddHHmmss}.zip", StartTime, EndTime));
            using (var archive = new ZipArchive(File.Create(PackagePath), ZipArchiveMode.Create))
            {
                foreach (var file in inRange)
                {
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                    {
                        source.CopyTo(entry);
                    }
                }
            }

            // A command finished meanwhile (interrupted or failed) hands nothing to the feature.
            if (!IsFinished)
            {
                AfterSales.UploadLog(PackagePath);
            }
        }
    }

    /// <summary>
    /// The engineer pushes a patch: it is downloaded into the remote upgrade folder and then
    /// offered for the upgrade.
    /// </summary>
    public class RequestPatchCommand : RemoteRequestCommand
    {
        public RequestPatchCommand(string patchName)
        {
            PatchName = patchName;
            StartWork(() => AfterSales.DownloadPatch(PatchName));
        }

        public string PatchName { get; }

        protected override string SucceededPrompt => "RemotePatchReady";
    }
}
