// Stand-in for the device's licence dongle and host: the ids are derived from the machine.
using System;
using System.Linq;
using Alsaren.Infrastructure.Environment;
using Alsaren.Infrastructure.Interfaces;

namespace Alsaren.Stubs.Screens
{
    public class LicenseManager : ILicenseManager
    {
        public string DongleId { get; set; } = "D" + MachineHash("dongle");

        internal static string MachineHash(string salt)
        {
            return ((uint)(System.Environment.MachineName + salt).Aggregate(17, (h, c) => h * 31 + c)).ToString("X8");
        }
    }

    public class HostManager : IHostManager
    {
        public string GetCpuId()
        {
            return "CPU" + LicenseManager.MachineHash("cpu" + System.Environment.ProcessorCount);
        }
    }
}
