using System.Linq;
using Alsaren.Infrastructure;
using Alsaren.Models.Base.Parameters;
using Alsaren.Services.SystemServices;

namespace Alsaren.Modules.IO.Remote.vCloud
{
    /// <summary>
    /// Brings a server list of the legacy configuration to the current form: every entry gets the
    /// seven fields "name,ip,port,account,pwd,isDefault,isSelected", the first entry being the
    /// default; the default server entry likewise.
    /// </summary>
    public class vCloudConfigUpgrader
    {
        private readonly ISystemSettingManager _systemSettingManager;

        public vCloudConfigUpgrader(ISystemSettingManager systemSettingManager)
        {
            _systemSettingManager = systemSettingManager;
        }

        public void Upgrade()
        {
            // Both settings come from the shipped defaults, because the user file only overrides
            // names that are already defined there.
            var servers = _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudServers");
            var defaultServer = _systemSettingManager.Parameters.GetItem<StringParameter>("VCloudDefaultServer");
            // Empty and blank entries are dropped, so "a;;b;" becomes two entries.
            var entries = servers.Value.Split(';').Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
            // Only the first entry falls back to isDefault True; every other entry falls back to
            // False.
            servers.Value = string.Join(";", entries.Select((e, i) => Normalize(e, i == 0)));
            if (defaultServer != null && !string.IsNullOrWhiteSpace(defaultServer.Value))
            {
                // The trailing ';' is trimmed because it would otherwise stick to the last field.
                defaultServer.Value = Normalize(defaultServer.Value.TrimEnd(';'), true);
            }

            _systemSettingManager.SaveModifiedParameters();
            Logger.ForceWriteLine("vCloud server configuration upgraded: {0}", servers.Value);
        }

        private static string Normalize(string entry, bool isDefault)
        {
            var fields = entry.Split(',').Select(f => f.Trim()).ToList();
            while (fields.Count < 5)
            {
                fields.Add(string.Empty);
            }

            bool flag;
            // An existing field 5 or 6 is kept only if bool.TryParse accepts it. Anything past the
            // seventh field is dropped.
            var isDefaultField = fields.Count > 5 && bool.TryParse(fields[5], out flag) ? fields[5] : isDefault.ToString();
            var isSelectedField = fields.Count > 6 && bool.TryParse(fields[6], out flag) ? fields[6] : false.ToString();
            return string.Join(",", fields.Take(5).Concat(new[] { isDefaultField, isSelectedField }));
        }
    }
}
