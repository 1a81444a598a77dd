/*
 * Contract for a host that owns a set of modules, initializes them, and drives start, stop and
 * restart while raising lifecycle events. It also exposes the host's identity, environment,
 * command-line arguments, configuration and built service provider.
 */
#region Using Directives

using Microsoft.Extensions.Configuration;

using System;

#endregion

namespace Platform.Modules.Abstract
{
    /// <summary>
    /// Service Host Interface
    /// </summary>
    public interface IModuleHost
    {
        string Id { get; }
        string Name { get; }

        string EnvironmentName { get; }

        string[] Arguments { get; }

        string Instance { get; }
        string Folder { get; }

        IConfigurationRoot Configuration { get; }

        IServiceProvider Provider { get; }

        bool IsRunningInteractive { get; set; }

        void AddModule(IModule module);

        void Initialize();

        event EventHandler Initialized;

        event EventHandler Starting;
        event EventHandler Started;
        event EventHandler Stopping;
        event EventHandler Stopped;

        void Start();

        void Stop();

        void Restart();
    }
}
