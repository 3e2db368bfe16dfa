// Stands in for the cloud server behind the cloud SDK: in-process state, files under
// ServerStore/Cloud, with setup and observe methods for tests and callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alsaren.Infrastructure;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.Stubs.Servers
{
    public class ScriptResult
    {
        public string ScriptId { get; set; }
        public int ExitCode { get; set; }
        public string Output { get; set; }
    }

    public static class CloudServer
    {
        internal static readonly object Lock = new object();
        internal static readonly List<CloudTerminal> Terminals = new List<CloudTerminal>();
        private static readonly HashSet<string> TerminalNames = new HashSet<string>();
        private static readonly List<string[]> Students = new List<string[]>();
        private static readonly List<KeyValuePair<string, byte[]>> Reports = new List<KeyValuePair<string, byte[]>>();
        private static Func<string, string, bool> _accept;
        private static ProgressDetailType _lastDetail;

        static CloudServer()
        {
            Defaults();
        }

        public static bool Running { get; set; }
        public static string OrganizationName { get; set; }
        public static bool FailUploads { get; set; }
        public static List<string> Organizations { get; } = new List<string>();
        public static List<DiagnosisPackage> Packages { get; } = new List<DiagnosisPackage>();
        public static List<WorkOrderRecord> WorkOrders { get; } = new List<WorkOrderRecord>();
        public static List<bool> ConnectReplies { get; } = new List<bool>();
        public static List<ScriptResult> ScriptResults { get; } = new List<ScriptResult>();
        public static MasterInfo Engineer { get; internal set; }
        public static string[] TerminalInfo { get; internal set; }
        public static string TerminalApiXml { get; internal set; }
        public static bool RemoteServiceEnabled { get; internal set; }
        public static string[] AfterSalesInfo { get; internal set; }
        public static int ForceDisconnects { get; internal set; }
        public static int SpeedTests { get; internal set; }
        public static LiveStates LiveState { get; internal set; }

        public static void Reset()
        {
            Defaults();
            var store = StorePath("");
            if (Directory.Exists(store))
            {
                Directory.Delete(store, true);
            }
        }

        private static void Defaults()
        {
            lock (Lock)
            {
                Running = true;
                OrganizationName = "Local hospital";
                FailUploads = false;
                _accept = (a, p) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(p);
                Engineer = null;
                TerminalInfo = AfterSalesInfo = null;
                TerminalApiXml = null;
                RemoteServiceEnabled = false;
                ForceDisconnects = SpeedTests = 0;
                LiveState = LiveStates.Idle;
                Terminals.Clear();
                TerminalNames.Clear();
                Students.Clear();
                Reports.Clear();
                Organizations.Clear();
                Packages.Clear();
                WorkOrders.Clear();
                ConnectReplies.Clear();
                ScriptResults.Clear();
                UploadRecord.RemedicalCache.Clear();
                UploadRecord.TeachingCache.Clear();
            }
        }

        public static void AcceptAccount(Func<string, string, bool> accept)
        {
            _accept = accept;
        }

        public static void AddDiagnosisPackage(string id, string name, params string[] items)
        {
            lock (Lock)
            {
                Packages.Add(new DiagnosisPackage { Id = id, Name = name, DiagnosisItems = items.Select(i => new DiagnosisItem { Name = i }).ToList() });
            }
        }

        public static void AddReportImage(string patientId, byte[] image)
        {
            lock (Lock)
            {
                Reports.Add(new KeyValuePair<string, byte[]>(patientId, image));
            }
        }

        public static void AddStudent(string account, string password, string name, string id)
        {
            lock (Lock)
            {
                Students.Add(new[] { account, password, name, id });
            }
        }

        public static void AddPatch(string name, byte[] content)
        {
            Directory.CreateDirectory(StorePath("Patches"));
            File.WriteAllBytes(Path.Combine(StorePath("Patches"), name), content);
        }

        /// <summary>
        /// An engineer attaches to the device, unless it reported its remote service off.
        /// </summary>
        public static void EngineerConnect(string name, string id)
        {
            if (!RemoteServiceEnabled)
            {
                return;
            }

            Engineer = new MasterInfo { UserName = name, UserId = id };
            Send(Engineer, ProgressDetailType.Connect);
        }

        public static void EngineerLeave()
        {
            Engineer = null;
            Send(null, _lastDetail);
        }

        public static void RequestLogs(DateTime start, DateTime end) => Send(new GetLogInfo { StartTime = start, EndTime = end }, ProgressDetailType.Log);

        public static void PushPatch(string name) => Send(new PatchInfo { PatchName = name }, ProgressDetailType.Patch);

        public static void RunScript(string id, byte[] package) => Send(new RunScriptInfo { ScriptId = id, Package = package }, _lastDetail);

        public static void CallApi(string path, string args, int loops) => Send(new ApiCommandInfo { Path = path, Args = args, Loops = loops }, _lastDetail);

        public static void InterruptCommand() => Send(new ProcessInfo { Status = ProgressStatus.Interrupt, DetailType = _lastDetail }, _lastDetail);

        public static void FailCommand(string message) => Send(message, _lastDetail);

        public static void StartLive(bool rtc)
        {
            foreach (var terminal in Connected())
            {
                terminal.Live?.StartPush(rtc);
            }
        }

        public static void StopLive()
        {
            foreach (var terminal in Connected())
            {
                terminal.Live?.StopPush();
            }
        }

        public static string StorePath(string area) => Path.Combine(ServiceManager.GetPath("ServerStore"), "Cloud", area);

        public static string[] StoredFiles(string area)
        {
            var folder = StorePath(area);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
        }

        internal static bool IsLocal(string host)
        {
            return host == "127.0.0.1" || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsReachable(string host, int port) => Running && IsLocal(host) && port > 0 && port <= 65535;

        internal static bool Accepts(string account, string password) => _accept(account, password);

        /// <summary>
        /// The cloud stops the connected terminals (their status becomes Stopped).
        /// </summary>
        public static void StopTerminals()
        {
            List<CloudTerminal> terminals;
            lock (Lock)
            {
                terminals = Terminals.ToList();
            }

            terminals.ForEach(t => t.End(TerminalStatus.Stopped));
        }

        internal static bool KnowsTerminal(string name)
        {
            lock (Lock)
            {
                return name != null && TerminalNames.Contains(name);
            }
        }

        internal static void Add(CloudTerminal terminal)
        {
            lock (Lock)
            {
                Terminals.Add(terminal);
                TerminalNames.Add(terminal.TerminalName);
            }
        }

        internal static void Remove(CloudTerminal terminal)
        {
            lock (Lock)
            {
                Terminals.Remove(terminal);
            }
        }

        internal static List<byte[]> ReportImages(string patientId)
        {
            lock (Lock)
            {
                return Reports.Where(r => r.Key == patientId).Select(r => r.Value).ToList();
            }
        }

        internal static string[] FindStudent(string account)
        {
            lock (Lock)
            {
                return Students.FirstOrDefault(s => !string.IsNullOrEmpty(account) && s[0] == account);
            }
        }

        internal static bool UseOrganization(string name, bool create)
        {
            lock (Lock)
            {
                var known = name == OrganizationName || Organizations.Contains(name);
                if (!known && create)
                {
                    Organizations.Add(name);
                }

                return known || create;
            }
        }

        /// <summary>
        /// Copies a file into the store area; null when the file is missing or uploads are set to fail.
        /// </summary>
        internal static string Receive(string area, string source)
        {
            if (FailUploads || !File.Exists(source))
            {
                return null;
            }

            var folder = StorePath(area);
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Path.GetFileName(source));
            File.Copy(source, target, true);
            return target;
        }

        internal static string Hash(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").Substring(0, 16);
            }
        }

        private static List<CloudTerminal> Connected()
        {
            lock (Lock)
            {
                return Terminals.Where(t => t.Status == TerminalStatus.Connected).ToList();
            }
        }

        /// <summary>
        /// Hands the engineer's message to the connected devices; nothing is sent to a device that
        /// reported its remote service off.
        /// </summary>
        private static void Send(object message, ProgressDetailType detail)
        {
            if (!RemoteServiceEnabled)
            {
                return;
            }

            _lastDetail = detail;
            foreach (var terminal in Connected())
            {
                terminal.AfterSales.Raise(message);
            }
        }
    }
}
