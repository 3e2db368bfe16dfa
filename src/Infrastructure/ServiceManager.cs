using System;
using System.Collections.Generic;
using System.IO;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// The program's service locator and its main dispatcher.
    /// </summary>
    public class ServiceManager
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static ServiceManager Instance { get; } = new ServiceManager();

        public static VDispatcher MainDispatcher { get; } = new VDispatcher("MainDispatcher");

        public static VDispatcher CurrentDispatcher => MainDispatcher;

        public void Register<T>(T service) where T : class
        {
            lock (_services)
            {
                // There is one service per exact type T: registering again replaces it, and
                // lookups must use the same T.
                _services[typeof(T)] = service;
            }
        }

        public T GetService<T>() where T : class
        {
            lock (_services)
            {
                // This is null when nothing is registered for T.
                return _services.TryGetValue(typeof(T), out var service) ? (T)service : null;
            }
        }

        public static string AppSettings(string key, string defaultValue)
        {
            return ResourceManager.AppSettings("AppSettings", key, defaultValue);
        }

        /// <summary>
        /// A PathManager folder; an entry that is missing or relative lies under the data folder.
        /// </summary>
        public static string GetPath(string key)
        {
            // The key is its own default, so a missing LogFolder entry gives the Data folder's
            // LogFolder.
            var path = ResourceManager.GetValue("PathManager", key, key);
            return Path.IsPathRooted(path) ? path : Path.Combine(ResourceManager.DataFolder, path);
        }
    }
}
