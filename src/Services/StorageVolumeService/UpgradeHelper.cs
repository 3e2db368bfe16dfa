using Alsaren.Infrastructure;

namespace Alsaren.Services.StorageVolumeService
{
    /// <summary>
    /// The folders that remote upgrades (patches) are downloaded into.
    /// </summary>
    public static class UpgradeHelper
    {
        public static string RemoteUpgradeFolder => ServiceManager.GetPath("RemoteUpgradeFolder");

        public static string RemoteUpgradeExtraFolder => ServiceManager.GetPath("RemoteUpgradeExtraFolder");
    }
}
