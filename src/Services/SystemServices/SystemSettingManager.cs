using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Alsaren.Infrastructure;
using Alsaren.Models.Base.Parameters;

namespace Alsaren.Services.SystemServices
{
    public interface ISystemSettingManager
    {
        ParameterCollection Parameters { get; }

        T GetParameterValue<T>(string name, T defaultValue);

        void SaveModifiedParameters();
    }

    /// <summary>
    /// The cloud account settings (VCloudAccount, VCloudPassword).
    /// </summary>
    public interface IVCloudSettingManager
    {
        ParameterCollection Parameters { get; }
    }

    /// <summary>
    /// The system settings: the defaults shipped in SystemSettings.xml beside the program, then
    /// the user's copy in the data folder, which SaveModifiedParameters writes.
    /// </summary>
    public class SystemSettingManager : ISystemSettingManager, IVCloudSettingManager
    {
        private const string FileName = "SystemSettings.xml";

        public SystemSettingManager()
        {
            // Only the shipped file defines parameters. The user file then overwrites values by
            // name, and names it alone contains are ignored.
            Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName), true);
            Load(UserFile, false);
        }

        public ParameterCollection Parameters { get; } = new ParameterCollection();

        private static string UserFile => Path.Combine(ResourceManager.DataFolder, FileName);

        public T GetParameterValue<T>(string name, T defaultValue)
        {
            var parameter = Parameters.GetItem(name);
            if (parameter == null)
            {
                return defaultValue;
            }

            try
            {
                // The text is converted with Convert.ChangeType. A parameter that cannot be
                // converted yields defaultValue, just as a missing one does.
                return (T)Convert.ChangeType(parameter.Text, typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public void SaveModifiedParameters()
        {
            var root = new XElement("Settings",
                Parameters.Where(p => !p.IsRuntime).Select(p =>
                    new XElement(p is BoolParameter ? "Bool" : "String", new XAttribute("Name", p.Name), new XAttribute("Value", p.Text ?? string.Empty))));
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
            root.Save(UserFile);
        }

        private void Load(string file, bool defineParameters)
        {
            if (!File.Exists(file))
            {
                // A missing file is skipped without a log entry.
                return;
            }

            try
            {
                foreach (var element in XElement.Load(file).Elements())
                {
                    var name = (string)element.Attribute("Name");
                    var value = (string)element.Attribute("Value") ?? string.Empty;
                    if (defineParameters)
                    {
                        // bool.Parse throws on any value other than true or false. The catch below
                        // then ends the loading of that file, so later entries keep their earlier
                        // values.
                        Parameters.Add(element.Name == "Bool" ? (Parameter)new BoolParameter(name, bool.Parse(value)) : new StringParameter(name, value));
                    }
                    else if (Parameters.GetItem(name) is Parameter parameter)
                    {
                        parameter.Text = value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Read settings {0} failed: {1}", file, ex);
            }
        }
    }
}
