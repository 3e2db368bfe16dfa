using System.IO;
using Alsaren.Infrastructure;
using Alsaren.Services.SystemServices;
using UtilityService;
using Xunit;

namespace Alsaren.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which these tests need because
    /// they share ServiceManager.Instance and its settings.
    /// </summary>
    [Collection("Booted")]
    public class BootTests
    {
        [Fact]
        public void BootRegistersServicesAndLogs()
        {
            var settings = ServiceManager.Instance.GetService<ISystemSettingManager>();
            Assert.NotNull(settings);
            // One instance must answer for both setting interfaces, so a value set through either
            // is seen by both.
            Assert.Same(settings, ServiceManager.Instance.GetService<IVCloudSettingManager>());
            Assert.NotNull(ServiceManager.Instance.GetService<ITaskManager>());
            Assert.Equal("127.0.0.1", settings.GetParameterValue("VCloudHost", string.Empty));
            Assert.Contains("Boot finished", File.ReadAllText(Logger.FileName));
        }
    }
}
