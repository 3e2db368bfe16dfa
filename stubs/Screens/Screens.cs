// Stand-in for the device's screens: message boxes, the wizard, the status bar and windows. Boxes
// print their message and answer with a preset result; action boxes run their action at once.
using System;
using System.Collections.Generic;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.CustomEventArgs;
using Alsaren.Infrastructure.Enums;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Modules.RemoteDiagnosis;
using Alsaren.Services.MessageService;

namespace Alsaren.Stubs.Screens
{
    public class MessageBoxService : IMessageBoxService
    {
        public MessageBoxResultExtend Answer { get; set; } = MessageBoxResultExtend.No;

        public List<string> Messages { get; } = new List<string>();

        public MessageBoxResultExtend ShowMessageBox(string titleKey, string messageKey, MessageBoxButtonEnum buttons, bool modal)
        {
            Show(titleKey + ": " + messageKey);
            return buttons == MessageBoxButtonEnum.OK ? MessageBoxResultExtend.OK : Answer;
        }

        public void ShowActionMessageBox(RemoteActionMessageBoxController controller)
        {
            Show(controller.MessageKey);
            controller.Execute();
        }

        private void Show(string message)
        {
            lock (Messages)
            {
                Messages.Add(message);
            }

            Logger.ForceWriteLine("[MessageBox] {0}", message);
        }
    }

    public class WizardManager : IWizardManager
    {
        public event EventHandler<WizardMessageResultEventArgs> ButtonClicked;

        public bool IsOpen { get; private set; }

        public string Progress { get; private set; }

        public WizardButtonEnum Operations { get; private set; }

        public void Startup(string titleKey, string messageKey, Action start)
        {
            IsOpen = true;
            Progress = messageKey;
            Operations = WizardButtonEnum.Cancel;
            Logger.ForceWriteLine("[Wizard] {0}: {1}", titleKey, messageKey);
            start();
        }

        public void UpdateProgress(string messageKey)
        {
            Progress = messageKey;
        }

        public void UpdateOperations(WizardButtonEnum buttons)
        {
            Operations = buttons;
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// The user presses a button of the wizard.
        /// </summary>
        public void Click(WizardButtonEnum button)
        {
            ButtonClicked?.Invoke(this, new WizardMessageResultEventArgs(button));
        }
    }

    public class StatusInfoDisplay : IStatusInfoDisplay
    {
        private string _statusText;

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                Logger.ForceWriteLine("[Status] {0}", value);
            }
        }
    }

    public class UiService : IUiService
    {
        public List<object> ShownWindows { get; } = new List<object>();

        public object CreateWindow(string name, object parameter)
        {
            return name;
        }

        public void ShowUi(object window)
        {
            ShownWindows.Add(window);
            Logger.ForceWriteLine("[Window] {0}", window);
        }
    }
}
