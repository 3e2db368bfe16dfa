// Stands in for the cloud SDK's connection tester and service self-test, checked against the
// in-process CloudServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal.Test
{
    public enum TerminalTestResult { Successful, ConnectFailed, AccountInvalid }

    public enum VCloudServiceTestStatus { Waiting, Testing, Successful, Failed, Skipped }

    public static class vCloudTerminalTester
    {
        public static TerminalTestResult Test(string host, int port, string account, string password)
        {
            return !CloudServer.IsReachable(host, port) ? TerminalTestResult.ConnectFailed
                : CloudServer.Accepts(account, password) ? TerminalTestResult.Successful : TerminalTestResult.AccountInvalid;
        }
    }

    public class VCloudServiceTestItem
    {
        public VCloudServiceTestItem(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class VCloudServiceTestResult
    {
        public VCloudServiceTestResult(string testItemId, VCloudServiceTestStatus status, string errorMessage = null, object messageParam = null)
        {
            TestItemId = testItemId;
            Status = status;
            ErrorMessage = errorMessage;
            MessageParam = messageParam;
        }

        public string TestItemId { get; }
        public VCloudServiceTestStatus Status { get; }
        public string ErrorMessage { get; }
        public object MessageParam { get; }
    }

    public class VCloudServiceTest
    {
        private const string Connection = "ServerConnection", Account = "TerminalAccount", Upload = "RemedicalUpload", Live = "LiveVideo";
        private readonly string _version, _uploadFolder;
        private readonly Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, RtcPusher> _createPusher;
        private volatile bool _skip, _closed;

        public VCloudServiceTest(string version, string uploadFolder, Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, RtcPusher> createPusher)
        {
            _version = version;
            _uploadFolder = uploadFolder;
            _createPusher = createPusher;
        }

        public event EventHandler<VCloudServiceTestResult> TestStatusChanged;

        public IEnumerable<VCloudServiceTestItem> Items { get; } = new[] { Connection, Account, Upload, Live }.Select(id => new VCloudServiceTestItem(id)).ToList();

        public void Skip(CancellationTokenSource cancellationTokenSource)
        {
            _skip = true;
            cancellationTokenSource?.Cancel();
        }

        public void Execute(CancellationTokenSource cancellationTokenSource, string host, int port, bool enableRemedical, bool enableLiveUs,
            bool flag, ILiveVideo liveVideo, string terminalName)
        {
            _skip = false;
            new Thread(() => Run(cancellationTokenSource, host, port, enableRemedical, enableLiveUs, terminalName)) { IsBackground = true, Name = "VCloudServiceTest" }.Start();
        }

        public void Close()
        {
            _closed = true;
        }

        /// <summary>
        /// Items run in order; a cancelled run or a disabled item reports Skipped, and once the
        /// connection fails every later item fails with the connection error.
        /// </summary>
        private void Run(CancellationTokenSource cts, string host, int port, bool enableRemedical, bool enableLiveUs, string terminalName)
        {
            var reachable = CloudServer.IsReachable(host, port);
            foreach (var item in Items)
            {
                if (item.Id == Upload && !enableRemedical || item.Id == Live && !enableLiveUs || cts != null && cts.IsCancellationRequested)
                {
                    Report(item.Id, VCloudServiceTestStatus.Skipped);
                    continue;
                }

                Report(item.Id, VCloudServiceTestStatus.Testing);
                object param = host + ":" + port;
                var error = !reachable ? "VCloudTestConnectFailed" : RunItem(item.Id, terminalName, ref param);
                var status = _skip ? VCloudServiceTestStatus.Skipped : error == null ? VCloudServiceTestStatus.Successful : VCloudServiceTestStatus.Failed;
                _skip = false;
                Report(item.Id, status, status == VCloudServiceTestStatus.Failed ? error : null, status == VCloudServiceTestStatus.Failed ? param : null);
            }
        }

        private string RunItem(string id, string terminalName, ref object param)
        {
            try
            {
                switch (id)
                {
                    case Account:
                        param = terminalName;
                        return CloudServer.KnowsTerminal(terminalName) ? null : "VCloudTestAccountInvalid";
                    case Upload:
                        var file = Path.Combine(_uploadFolder, "VCloudServiceTest.txt");
                        param = file;
                        Directory.CreateDirectory(_uploadFolder);
                        File.WriteAllText(file, $"{terminalName} {_version} {DateTime.Now:O}");
                        return CloudServer.Receive("Test", file) != null ? null : "VCloudTestUploadFailed";
                    case Live:
                        var states = new List<LiveStates>();
                        var pusher = _createPusher(0, terminalName, CloudServer.Hash("test:" + terminalName), ResolutionMode.SD360P, PushDataSourceType.Screen, states.Add);
                        pusher.Start();
                        pusher.Stop();
                        return states.Contains(LiveStates.Pushing) && states.Contains(LiveStates.Stopped) ? null : "VCloudTestLiveFailed";
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                param = ex.Message;
                return "VCloudTestFailed";
            }
        }

        private void Report(string id, VCloudServiceTestStatus status, string error = null, object param = null)
        {
            if (!_closed)
            {
                TestStatusChanged?.Invoke(this, new VCloudServiceTestResult(id, status, error, param));
            }
        }
    }
}
