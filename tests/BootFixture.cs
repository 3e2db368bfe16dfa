using System.IO;
using Alsaren.Infrastructure;
using Xunit;

namespace Alsaren.Tests
{
    /// <summary>
    /// Boots the program once, from a clean data folder, for every test in the collection.
    /// </summary>
    public class BootFixture
    {
        public BootFixture()
        {
            if (Directory.Exists(ResourceManager.DataFolder))
            {
                Directory.Delete(ResourceManager.DataFolder, true);
            }

            Program.Boot();
        }
    }

    [CollectionDefinition("Booted")]
    public class BootedCollection : ICollectionFixture<BootFixture>
    {
    }
}

namespace Alsaren.Tests
{
    using System;
    using System.Threading;
    using Alsaren.Modules.IO.Remote;
    using Alsaren.Modules.IO.Remote.vCloud;
    using Alsaren.Services.SystemServices;
    using Alsaren.Stubs.Servers;

    /// <summary>
    /// The booted program's services and settings, as the screens reach them.
    /// </summary>
    internal static class Env
    {
        public static T Get<T>() where T : class => ServiceManager.Instance.GetService<T>();

        public static VCloudService_Win Cloud => (VCloudService_Win)Get<IVCloudService>();

        public static void Set(string name, object value)
        {
            Get<ISystemSettingManager>().Parameters.GetItem(name).Text = Convert.ToString(value);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000) => SpinWait.SpinUntil(condition, milliseconds);

        /// <summary>
        /// A fresh cloud server, the cloud service enabled and connected.
        /// </summary>
        public static void ConnectCloud()
        {
            CloudServer.Reset();
            Set("VCloudEnable", true);
            Set("VCloudConnected", true);
            Cloud.Reset();
            Cloud.EnableRemedical = true;
            Cloud.EnableWorkOrder = true;
            Cloud.ConnectVCloudServer();
            Xunit.Assert.Equal(VCloudStatus.Connected, Cloud.Status);
        }
    }
}
