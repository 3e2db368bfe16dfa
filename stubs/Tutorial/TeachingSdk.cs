// Stands in for the teaching-terminal SDK: its terminal talks to the in-process RtServer.
using System;
using System.IO;
using System.Net.Sockets;
using Alsaren.Stubs.Servers;
using Alsaren.vCloud.SDK.Teaching.SDKResults;

namespace Alsaren.vCloud.SDK
{
    public static class SDKClient
    {
        public static event EventHandler ConnectionDenied;

        internal static void RaiseConnectionDenied()
        {
            ConnectionDenied?.Invoke(null, EventArgs.Empty);
        }
    }
}

namespace Alsaren.vCloud.SDK.Teaching.SDKResults
{
    public enum SDKLoginResult
    {
        Success,
        Failed,
        Terminal_AlreadyLogined,
        Student_AlreadyLogined,
        LogOffSuccess
    }
}

namespace Alsaren.vCloud.SDK.Teaching.Terminal
{
    public class StudentIdEmptyException : Exception
    {
        public StudentIdEmptyException(string message) : base(message)
        {
        }
    }

    public class SDKTeachingTerminal : IDisposable
    {
        private int _port;

        public bool Connected => _port != 0 && RtServer.IsListening(_port);

        public void Connect(string host, int port)
        {
            if (!RtServer.IsLocalHost(host) || !RtServer.IsListening(port))
            {
                throw new SocketException(10061);
            }
            _port = port;
        }

        public SDKLoginResult TerminalLogin(string account, string pwd)
        {
            CheckConnected();
            return RtServer.TerminalLogin(this, account, pwd);
        }

        public SDKLoginResult TerminalLogOff(string account, string pwd)
        {
            CheckConnected();
            return RtServer.TerminalLogOff(account, pwd);
        }

        public SDKLoginResult StudentLogin(string studentId, string pwd)
        {
            if (string.IsNullOrEmpty(studentId))
            {
                throw new StudentIdEmptyException("StudentIdEmpty");
            }
            CheckLoggedIn();
            return RtServer.StudentLogin(this, studentId);
        }

        public SDKLoginResult StudentLogOff()
        {
            CheckConnected();
            return RtServer.StudentLogOff(this) ? SDKLoginResult.LogOffSuccess : SDKLoginResult.Failed;
        }

        public bool CanAddCourseData(string studentId, string organId)
        {
            CheckLoggedIn();
            return RtServer.IsAllowed(studentId, organId);
        }

        public bool UploadCourseData(string previewPngPath, string dataFilePath, bool isVsd, string studentId, string applicationId, string application)
        {
            if (!Connected || !RtServer.IsLoggedIn(this) || !File.Exists(previewPngPath) || !File.Exists(dataFilePath))
            {
                return false;
            }
            return RtServer.Receive(previewPngPath, dataFilePath, isVsd, studentId, applicationId, application);
        }

        public void Dispose()
        {
            RtServer.Drop(this);
            _port = 0;
        }

        private void CheckConnected()
        {
            if (!Connected)
            {
                throw new SocketException(10057);
            }
        }

        // The message is a text key that the program shows.
        private void CheckLoggedIn()
        {
            CheckConnected();
            if (!RtServer.IsLoggedIn(this))
            {
                throw new InvalidOperationException("CreateTeachingTerminalFailed");
            }
        }
    }
}

namespace Alsaren.vCloud.SDK.Teaching.Terminal.Windows
{
    public static class SDKTeachingInitializer
    {
        public static void Initialize()
        {
        }
    }
}

namespace Alsaren.vCloud.Initializer.Windows
{
    public static class Initializer
    {
        public static void InitializeIo(string cacheDir)
        {
            Directory.CreateDirectory(cacheDir);
        }

        public static void InitializeNetwork()
        {
        }

        public static void InitializeLog()
        {
        }

        public static void InitializeXmlEngine()
        {
        }
    }
}

namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum VidType
    {
        Image,
        Video,
        VSD
    }
}
