using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Modules.IO.Remote.Maintaince;
using Alsaren.Modules.IO.Remote.Maintaince.RequestCommand;
using Alsaren.RemoteMaintaince;
using Alsaren.Services.StorageVolumeService;
using Alsaren.Services.SystemServices;
using Alsaren.Stubs.Servers;
using Xunit;

namespace Alsaren.Tests
{
    [Collection("Booted")]
    public class RemoteMaintenanceTests
    {
        private static IRemoteMaintainceService Service => Env.Get<IRemoteMaintainceService>();

        private static bool Logged(string text) => Env.WaitFor(() => Service.RemoteLogMessages.Any(m => m.Message.Contains(text)));

        /// <summary>
        /// ClearRemoteCommand drops any command left over from an earlier test, so the engineer
        /// connect below creates a fresh RequestConnectCommand.
        /// </summary>
        private static void Connect(bool accept = true)
        {
            Env.ConnectCloud();
            Env.Set("EnableRemoteMaintaince", true);
            Service.ClearRemoteCommand();
            CloudServer.EngineerConnect("Eng", "E1");
            if (accept)
            {
                ((RequestConnectCommand)Service.RemoteCommand).Reply(true);
            }
        }

        private static RequestCommandStatus Finished(RemoteRequestCommand command)
        {
            Assert.True(Env.WaitFor(() => command.IsFinished));
            return command.CommandStatus;
        }

        [Fact]
        public void EngineerSessionStartsOnAcceptAndEndsOnDisconnectOrIdle()
        {
            Connect(false);
            Assert.Equal("Eng", Service.CustomerServer.Name);
            Assert.True(Logged("Connected"));
            // Sent to the cloud as soon as the engineer connects, before the request is accepted.
            Assert.Equal(new[] { ";1.7.0|1", "Alsaren", "" }, CloudServer.TerminalInfo);
            Assert.True(CloudServer.RemoteServiceEnabled);
            // Sent before acceptance, so it must produce no script result.
            CloudServer.RunScript("early", ScriptPackageTests.Package(("run.sh", "echo hi")));
            // While one request is pending, another engineer must not replace it.
            CloudServer.EngineerConnect("Other", "E2");
            Assert.Equal("Eng", Service.CustomerServer.Name);

            ((RequestConnectCommand)Service.RemoteCommand).Reply(true);
            Assert.Equal(RequestCommandStatus.Succeeded, Service.RemoteCommand.CommandStatus);
            Assert.Equal(new[] { true }, CloudServer.ConnectReplies.ToArray());
            Assert.Empty(CloudServer.ScriptResults);

            Service.ForceDisconnect();
            Assert.Null(Service.CustomerServer);
            Assert.Equal(1, CloudServer.ForceDisconnects);
            Assert.True(Logged("Disconnected"));

            // Shortens the idle disconnect timer so the test does not wait the full timeout;
            // restored in finally so later tests in the collection get the normal interval.
            var timer = (IDispatcherTimer)typeof(RemoteMaintainceServiceImpl).GetField("_disconnectTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service);
            timer.Interval = TimeSpan.FromMilliseconds(300);
            try
            {
                Connect();
                CloudServer.FailUploads = true;
                CloudServer.RequestLogs(DateTime.Today, DateTime.Today);
                Assert.Equal(RequestCommandStatus.Failed, Finished(Service.RemoteCommand));
                // A finished but uncleared command counts as activity, so the session must still
                // be open after a second.
                Assert.False(Env.WaitFor(() => Service.CustomerServer == null, 1000));

                Service.ClearRemoteCommand();
                // Once the command is cleared the idle timer ends the session.
                Assert.True(Env.WaitFor(() => Service.CustomerServer == null, 3000));
            }
            finally
            {
                timer.Interval = TimeSpan.FromSeconds(600);
            }

            Connect(false);
            var pending = Service.RemoteCommand;
            // A cloud drop cancels the pending request, tells it why and clears all session state.
            Env.Cloud.DisconnectVCloudServer();
            Assert.Null(Service.CustomerServer);
            Assert.Null(Service.RemoteCommand);
            Assert.Null(Service.AfterSales);
            Assert.Equal(RequestCommandStatus.Canceled, pending.CommandStatus);
            Assert.Equal("CloudDisconnected", pending.Prompt);
        }

        [Fact]
        public void RefusedEngineerCannotAct()
        {
            Connect(false);
            ((RequestConnectCommand)Service.RemoteCommand).Reply(false);
            Service.ClearRemoteCommand();
            CloudServer.RunScript("refused", ScriptPackageTests.Package(("run.sh", "echo hi")));
            CloudServer.CallApi("Settings/VstationPort", "1", 1);
            // A refused engineer's script and API calls must be ignored; a second's wait gives
            // them time to arrive.
            Assert.False(Env.WaitFor(() => CloudServer.ScriptResults.Any() || CloudServer.TerminalApiXml != null, 1000));
            Assert.Null(Service.CustomerServer);
            Assert.Equal(new[] { false }, CloudServer.ConnectReplies.ToArray());
        }

        [Fact]
        public void DisablingMaintenanceIsReportedAndEndsTheSession()
        {
            Connect();
            // Disabling is reported to the cloud and ends the session; afterwards connects, API
            // calls and log requests are all ignored.
            Env.Set("EnableRemoteMaintaince", false);
            Assert.False(CloudServer.RemoteServiceEnabled);
            Assert.Null(Service.CustomerServer);
            Assert.Null(Service.RemoteCommand);
            CloudServer.CallApi("Settings/VstationPort", "1", 1);
            Assert.Null(CloudServer.TerminalApiXml);
            CloudServer.EngineerConnect("Eng", "E1");
            Assert.Null(Service.CustomerServer);
            Assert.Null(Service.RemoteCommand);
            CloudServer.RequestLogs(DateTime.Today, DateTime.Today);
            Assert.Null(Service.RemoteCommand);
            Assert.Empty(CloudServer.StoredFiles("Logs"));
            // Turned back on so later tests start with maintenance enabled.
            Env.Set("EnableRemoteMaintaince", true);
            Assert.True(CloudServer.RemoteServiceEnabled);
        }

        [Fact]
        public void LogRequestUploadsThePackageAndInterruptOrFailureEndIt()
        {
            Connect();
            // Pushing a patch the server does not have fails, and the command has to be cleared
            // before the next one can start.
            CloudServer.PushPatch("none.zip");
            Assert.Equal(RequestCommandStatus.Failed, Finished(Service.RemoteCommand));
            Service.ClearRemoteCommand();

            // The range covers yesterday to tomorrow so the current log file falls inside it.
            CloudServer.RequestLogs(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
            Assert.Equal(RequestCommandStatus.Succeeded, Finished(Service.RemoteCommand));
            Assert.Equal(100, Service.RemoteCommand.Percent);
            using (var package = ZipFile.OpenRead(CloudServer.StoredFiles("Logs").Single()))
            {
                Assert.Contains(package.Entries, e => e.Name == Path.GetFileName(Logger.FileName));
            }

            CloudServer.EngineerLeave();
            CloudServer.EngineerConnect("Eng", "E1");
            // The engineer reconnects without being accepted, so the interrupt cancels the pending
            // connect request.
            CloudServer.InterruptCommand();
            Assert.Equal(RequestCommandStatus.Canceled, Service.RemoteCommand.CommandStatus);
        }

        [Fact]
        public void PushedPatchLandsInTheRemoteUpgradeFolder()
        {
            Connect();
            CloudServer.AddPatch("patch1.zip", new byte[] { 1, 2, 3 });
            CloudServer.PushPatch("patch1.zip");
            Assert.Equal(RequestCommandStatus.Succeeded, Finished(Service.RemoteCommand));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(UpgradeHelper.RemoteUpgradeFolder, "patch1.zip")));
        }

        [Fact]
        public void RemoteScriptsRunOnTheDeviceAndReportBack()
        {
            Connect();
            CloudServer.RunScript("sum", ScriptPackageTests.Package(("run.sh", "echo sum $((1+2)) && cat data/a.txt && exit 3"), ("data/a.txt", "A")));
            // Bytes that are not a valid package are still answered, with exit code -1.
            CloudServer.RunScript("bad", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.True(Env.WaitFor(() => CloudServer.ScriptResults.Count == 2, 10000));

            var sum = CloudServer.ScriptResults.Single(r => r.ScriptId == "sum");
            Assert.Equal(3, sum.ExitCode);
            // The script's exit code is passed back as is, and output lines are joined with a
            // newline.
            Assert.Equal("sum 3\nA", sum.Output);
            Assert.Equal(-1, CloudServer.ScriptResults.Single(r => r.ScriptId == "bad").ExitCode);
            Assert.True(Logged("Remote script sum: exit code 3"));
        }

        [Fact]
        public void RemoteApiChangesSettingsAndSendsTheApiTree()
        {
            Connect();
            var settings = Env.Get<ISystemSettingManager>();
            CloudServer.CallApi("Settings/RtPort", "9300", 2);
            Assert.True(Logged("Settings/RtPort~9300 - Succeed"));
            Assert.Equal("9300", settings.GetParameterValue("RtPort", ""));
            Assert.True(Env.WaitFor(() => CloudServer.TerminalApiXml != null && XDocument.Parse(CloudServer.TerminalApiXml).Descendants("ApiInfo")
                .Any(api => (string)api.Element("Path") == "Settings/RtPort" && (string)api.Element("Value") == "9300")));

            CloudServer.CallApi("Settings/Nothing", "1", 1);
            // An unknown settings path is logged as Failed rather than thrown.
            Assert.True(Logged("Settings/Nothing~1 - Failed"));
            CloudServer.CallApi(string.Empty, null, 0);
            Assert.True(Logged("Start remote control!!!"));
            // Puts RtPort back to 9200 so later tests do not see 9300.
            Env.Set("RtPort", "9200");
        }

        [Fact]
        public void RemoteLogTakesEntriesFromAnyThread()
        {
            var changes = 0;
            Service.RemoteLogMessageCollectionChanged += (s, e) => changes++;
            // The entry is added from a worker thread and must still reach the log and raise the
            // change event.
            System.Threading.Tasks.Task.Run(() => Service.AddRemoteLogWithName("Someone", "from a worker")).Wait();
            Assert.True(Logged("from a worker"));
            Assert.Equal("Someone", Service.RemoteLogMessages.Last(m => m.Message == "from a worker").ServerName);
            Assert.True(changes > 0);
        }
    }
}
