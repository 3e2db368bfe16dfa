using System;
using Alsaren.Infrastructure.CustomEventArgs;
using Alsaren.Infrastructure.Enums;

namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>
    /// The wizard box that shows a long operation with its buttons; callable from any thread.
    /// </summary>
    public interface IWizardManager
    {
        event EventHandler<WizardMessageResultEventArgs> ButtonClicked;

        void Startup(string titleKey, string messageKey, Action start);

        void UpdateProgress(string messageKey);

        void UpdateOperations(WizardButtonEnum buttons);

        void Close();
    }

    public interface IStatusInfoDisplay
    {
        string StatusText { get; set; }
    }

    public interface ILicenseManager
    {
        string DongleId { get; }
    }

    public interface IUiService
    {
        object CreateWindow(string name, object parameter);

        void ShowUi(object window);
    }
}

namespace Alsaren.Infrastructure.Enums
{
    /// <summary>
    /// These are flags, so UpdateOperations takes combinations: Cancel | Close is 3. None is zero
    /// and adds nothing when combined.
    /// </summary>
    [Flags]
    public enum WizardButtonEnum
    {
        None = 0,
        Cancel = 1,
        Close = 2
    }
}

namespace Alsaren.Infrastructure.CustomEventArgs
{
    public class WizardMessageResultEventArgs : EventArgs
    {
        public WizardMessageResultEventArgs(WizardButtonEnum result)
        {
            Resut = result;
        }

        public WizardButtonEnum Resut { get; }
    }
}

namespace Alsaren.Infrastructure.Environment
{
    public interface IHostManager
    {
        string GetCpuId();
    }
}
