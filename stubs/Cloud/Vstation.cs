// Stands in for the Vstation (local image station) client and its server; the server is in-process
// and stores files under ServerStore/Vstation.
using System.Collections.Generic;
using System.IO;
using Alsaren.Infrastructure;

namespace Alsaren.Stubs.Servers
{
    public static class VstationServer
    {
        private static int _port;

        public static List<string> Files { get; } = new List<string>();

        public static void Listen(int port) => _port = port;

        public static void Stop() => _port = 0;

        internal static bool IsListening(int port) => port > 0 && port == _port;

        internal static bool Receive(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var folder = Path.Combine(ServiceManager.GetPath("ServerStore"), "Vstation");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Path.GetFileName(path));
            File.Copy(path, target, true);
            lock (Files)
            {
                Files.Add(target);
            }

            return true;
        }
    }
}

namespace Alsaren.vCloud.Terminal.vStation
{
    using Alsaren.Stubs.Servers;

    public interface IvStation
    {
        bool Connect();
        void DisConnect();
        bool UploadFile(string path);
    }

    public class vStation : IvStation
    {
        private readonly string _ip;
        private readonly int _port;
        private bool _connected;

        public vStation(string ip, string port, int timeoutSeconds)
        {
            _ip = ip;
            int.TryParse(port, out _port);
        }

        public bool Connect() => _connected = CloudServer.IsLocal(_ip) && VstationServer.IsListening(_port);

        public void DisConnect() => _connected = false;

        public bool UploadFile(string path) => _connected && VstationServer.IsListening(_port) && VstationServer.Receive(path);
    }
}
