using System;
using Alsaren.Infrastructure.Collections;
using Alsaren.Modules.IO.Remote.Maintaince.RequestCommand;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;

namespace Alsaren.RemoteMaintaince
{
    /// <summary>
    /// Remote maintenance: the session of a service engineer with this device.
    /// </summary>
    public interface IRemoteMaintainceService
    {
        event EventHandler<CollectionChangedArgs<RemoteLogMessage>> RemoteLogMessageCollectionChanged;

        event EventHandler CustomerServerChanged;

        event EventHandler RemoteCommandChanged;

        IScriptEngine ScriptEngine { get; }

        IReadableList<RemoteLogMessage> RemoteLogMessages { get; }

        IAfterSales AfterSales { get; }

        CustomerServer CustomerServer { get; }

        RemoteRequestCommand RemoteCommand { get; set; }

        void ForceDisconnect();

        void ClearRemoteCommand();

        void AddRemoteLog(string message);

        void AddRemoteLogWithName(string name, string message);
    }

    /// <summary>
    /// The engineer connected to this device.
    /// </summary>
    public class CustomerServer
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class RemoteLogMessage
    {
        public RemoteLogMessage(DateTime time, string serverName, string message)
        {
            Time = time;
            ServerName = serverName;
            Message = message;
        }

        public DateTime Time { get; }

        public string ServerName { get; }

        public string Message { get; }
    }

    public interface IScriptEngine
    {
        /// <summary>
        /// Points the engine at the after-sales feature of the current connection; null detaches it.
        /// </summary>
        void UpdateAfterSales(IAfterSales afterSales);

        void RunScript(RunScriptInfo scriptInfo);
    }
}
