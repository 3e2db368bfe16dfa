using Alsaren.Modules.RemoteDiagnosis;

namespace Alsaren.Services.MessageService
{
    public enum MessageBoxButtonEnum
    {
        OK,
        YesNo
    }

    public enum MessageBoxResultExtend
    {
        None,
        OK,
        Yes,
        No
    }

    public interface IMessageBoxService
    {
        MessageBoxResultExtend ShowMessageBox(string titleKey, string messageKey, MessageBoxButtonEnum buttons, bool modal);

        /// <summary>
        /// Shows the controller's message while its action runs, and returns when the action has
        /// finished.
        /// </summary>
        void ShowActionMessageBox(RemoteActionMessageBoxController controller);
    }
}
