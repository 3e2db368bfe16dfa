using System;

namespace Alsaren.Modules.RemoteDiagnosis
{
    /// <summary>
    /// A remote action that a message box runs while it shows its message.
    /// </summary>
    public class RemoteActionMessageBoxController
    {
        private readonly Action _action;

        public RemoteActionMessageBoxController(Action action, string messageKey)
        {
            _action = action;
            MessageKey = messageKey;
        }

        public string MessageKey { get; }

        public void Execute()
        {
            _action();
        }
    }
}
