// Stands in for the tutorial (teaching) server, in-process: accounts, sessions, course-data rights
// and received uploads; files go to ServerStore/Rt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Alsaren.Infrastructure;
using Alsaren.vCloud.SDK;
using Alsaren.vCloud.SDK.Teaching.SDKResults;
using Alsaren.vCloud.SDK.Teaching.Terminal;

namespace Alsaren.Stubs.Servers
{
    public class RtServerUpload
    {
        public string StudentId { get; set; }
        public string ApplicationId { get; set; }
        public string Application { get; set; }
        public bool IsVsd { get; set; }
        public string DataPath { get; set; }
        public string PreviewPath { get; set; }
    }

    public static class RtServer
    {
        private static readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();
        private static readonly Dictionary<string, SDKTeachingTerminal> Sessions = new Dictionary<string, SDKTeachingTerminal>();
        private static readonly Dictionary<string, SDKTeachingTerminal> Students = new Dictionary<string, SDKTeachingTerminal>();
        private static readonly HashSet<string> Rights = new HashSet<string>();
        private static readonly List<RtServerUpload> ReceivedUploads = new List<RtServerUpload>();
        private static int _port;

        public static bool FailUploads { get; set; }

        public static RtServerUpload[] Uploads
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return ReceivedUploads.ToArray(); }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Listen(int port)
        {
            _port = port;
        }

        public static void Stop()
        {
            Listen(0);
            EndSessions();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Reset()
        {
            Stop();
            Accounts.Clear();
            Rights.Clear();
            ReceivedUploads.Clear();
            FailUploads = false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddTerminalAccount(string account, string password)
        {
            Accounts[account] = password;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AllowCourseData(string studentId, string organId)
        {
            Rights.Add(studentId + "\n" + organId);
        }

        public static void DenyConnection()
        {
            EndSessions();
            SDKClient.RaiseConnectionDenied();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static bool IsListening(int port)
        {
            return port != 0 && port == _port;
        }

        internal static bool IsLocalHost(string host)
        {
            return host == "127.0.0.1" || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static SDKLoginResult TerminalLogin(SDKTeachingTerminal terminal, string account, string password)
        {
            if (!IsValid(account, password))
            {
                return SDKLoginResult.Failed;
            }
            if (Sessions.ContainsKey(account))
            {
                return SDKLoginResult.Terminal_AlreadyLogined;
            }
            Sessions[account] = terminal;
            return SDKLoginResult.Success;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static SDKLoginResult TerminalLogOff(string account, string password)
        {
            if (!IsValid(account, password))
            {
                return SDKLoginResult.Failed;
            }
            SDKTeachingTerminal terminal;
            if (Sessions.TryGetValue(account, out terminal))
            {
                Drop(terminal);
            }
            return SDKLoginResult.LogOffSuccess;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static bool IsLoggedIn(SDKTeachingTerminal terminal)
        {
            return Sessions.ContainsValue(terminal);
        }

        // Any student password is accepted; a terminal holds one student at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static SDKLoginResult StudentLogin(SDKTeachingTerminal terminal, string studentId)
        {
            if (Students.ContainsKey(studentId))
            {
                return SDKLoginResult.Student_AlreadyLogined;
            }
            StudentLogOff(terminal);
            Students[studentId] = terminal;
            return SDKLoginResult.Success;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static bool StudentLogOff(SDKTeachingTerminal terminal)
        {
            return Students.Where(x => x.Value == terminal).Select(x => x.Key).ToList().Count(x => Students.Remove(x)) > 0;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static bool IsAllowed(string studentId, string organId)
        {
            return Rights.Contains(studentId + "\n" + organId);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void Drop(SDKTeachingTerminal terminal)
        {
            Sessions.Where(x => x.Value == terminal).Select(x => x.Key).ToList().ForEach(x => Sessions.Remove(x));
            StudentLogOff(terminal);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static bool Receive(string previewPath, string dataPath, bool isVsd, string studentId, string applicationId, string application)
        {
            if (FailUploads)
            {
                return false;
            }
            var folder = Path.Combine(ServiceManager.GetPath("ServerStore"), "Rt", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var upload = new RtServerUpload
            {
                StudentId = studentId,
                ApplicationId = applicationId,
                Application = application,
                IsVsd = isVsd,
                DataPath = Path.Combine(folder, Path.GetFileName(dataPath)),
                PreviewPath = Path.Combine(folder, Path.GetFileName(previewPath)),
            };
            File.Copy(dataPath, upload.DataPath);
            File.Copy(previewPath, upload.PreviewPath);
            ReceivedUploads.Add(upload);
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void EndSessions()
        {
            Sessions.Clear();
            Students.Clear();
        }

        private static bool IsValid(string account, string password)
        {
            string stored;
            return account != null && Accounts.TryGetValue(account, out stored) && stored == password;
        }
    }
}
