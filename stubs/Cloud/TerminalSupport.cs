// Stands in for the cloud SDK's start-up helpers (machine id, initialiser, platform terminal) and
// its log hub, which hands each line to the registered engines.
using System;
using System.Collections.Generic;
using Alsaren.Stubs.Servers;

namespace Alsaren.vCloud.Terminal
{
    public static class CpuInfo
    {
        public static string MachineId { get; private set; }

        public static void Initialize()
        {
            MachineId = CloudServer.Hash("machine:" + Environment.MachineName);
        }
    }

    public static class vCloudTerminalInitializer
    {
        public static void Initialize(bool flag)
        {
            IUS.Common.Log.Logger.WriteLine("Cloud terminal initialized ({0})", flag);
        }
    }

    public interface ICrossPlatformTerminal
    {
    }

    public class TerminalForWindows : ICrossPlatformTerminal
    {
    }

    public class CrossPlatformHelper
    {
        public static CrossPlatformHelper Instance { get; } = new CrossPlatformHelper();

        public ICrossPlatformTerminal CrossPlatformTerminal { get; set; }
    }
}

namespace Alsaren.IUS.Common.Log
{
    public interface ILogEngine
    {
        void Write(string message);
    }

    public static class Logger
    {
        private static readonly List<ILogEngine> Engines = new List<ILogEngine>();

        public static void RegisterEngine(ILogEngine engine)
        {
            lock (Engines)
            {
                Engines.Add(engine);
            }
        }

        public static void WriteLine(string format, params object[] args)
        {
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (Engines)
            {
                Engines.ForEach(e => e.Write(message));
            }
        }
    }
}

namespace Alsaren.IUS.Common.Network
{
}

namespace Alsaren.IUS.Common.Utilities
{
}
