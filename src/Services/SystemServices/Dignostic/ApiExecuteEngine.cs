using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Alsaren.Models.Base.Parameters;

namespace Alsaren.Services.SystemServices.Dignostic
{
    public interface IApiExecuteEngine
    {
        ApiInfo RootApiInfo { get; }

        void Execute(string path, string args, int loops);
    }

    /// <summary>
    /// A node of the API tree the device offers to remote control; leaves carry a current value.
    /// </summary>
    public class ApiInfo
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string Value { get; set; }

        public List<ApiInfo> Children { get; set; } = new List<ApiInfo>();

        [XmlIgnore]
        internal Func<string> Read { get; set; }

        [XmlIgnore]
        internal Action<string> Write { get; set; }

        /// <summary>
        /// Refreshes the values of this node and the nodes below it.
        /// </summary>
        public void Update()
        {
            if (Read != null)
            {
                Value = Read();
            }

            Children.ForEach(child => child.Update());
        }

        internal IEnumerable<ApiInfo> Descendants()
        {
            return Children.SelectMany(child => new[] { child }.Concat(child.Descendants()));
        }
    }

    /// <summary>
    /// The API tree over the system settings: "Settings/&lt;name&gt;" reads a setting, and executing it
    /// with args sets it.
    /// </summary>
    public class ApiExecuteEngine : IApiExecuteEngine
    {
        public ApiExecuteEngine(ISystemSettingManager systemSettingManager)
        {
            var settings = new ApiInfo { Name = "Settings", Path = "Settings" };
            foreach (var parameter in systemSettingManager.Parameters.Where(p => !p.IsRuntime))
            {
                settings.Children.Add(new ApiInfo
                {
                    Name = parameter.Name,
                    Path = "Settings/" + parameter.Name,
                    Read = () => parameter.Text,
                    Write = value => parameter.Text = value
                });
            }

            RootApiInfo = new ApiInfo { Name = "Root", Path = string.Empty, Children = { settings } };
            RootApiInfo.Update();
        }

        public ApiInfo RootApiInfo { get; }

        public void Execute(string path, string args, int loops)
        {
            var api = RootApiInfo.Descendants().FirstOrDefault(node => node.Path == path && node.Write != null);
            if (api == null)
            {
                throw new ArgumentException("Unknown API: " + path);
            }

            for (var i = 0; i < Math.Max(1, loops); i++)
            {
                api.Write(args);
            }
        }
    }
}
