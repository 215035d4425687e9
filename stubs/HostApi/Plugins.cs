// Stand-in for the Mirus host API (ELBELIA.Plugins, ELBELIA.Plugins.Services): the plugin contract and its configuration.
// Host side: ServiceRegistry holds the host's services and the services a plugin registers, by type.
using System;
using System.Collections.Generic;
using ELBELIA.Alta;
using ELBELIA.Devices;
using ELBELIA.Plugins.Services;

namespace ELBELIA.Plugins
{
    public class PluginConfiguration
    {
        public IDeviceLogger Logger { get; set; }
        public IApplicationServiceProvider ApplicationServiceProvider { get; set; }
        public string ConfigurationRoot { get; set; }
        public string PluginRoot { get; set; }
        public IList<string> ResourceRoots { get; set; } = new List<string>();
    }

    public interface IPluginCreator
    {
        IEnableable CreatePlugin(PluginConfiguration configuration);
        void DestroyPlugin();
        void RegisterServices(IPluginServiceRegistrar serviceRegistrar);
        IReadOnlyDictionary<string, object> ConfigurationData { get; }
    }
}

namespace ELBELIA.Plugins.Services
{
    public interface IPluginServiceRegistrar
    {
        void RegisterService<T>(T service);
    }

    /// <summary>Host side: services by type.</summary>
    public class ServiceRegistry : IApplicationServiceProvider, IPluginServiceRegistrar
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void RegisterService<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            object service;
            return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}
