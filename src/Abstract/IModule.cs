/*
 * Contract for a pluggable module that adds its services to the host's service collection during
 * Initialize and is then started and stopped.
 */
#region Using Directives

using Microsoft.Extensions.DependencyInjection;

#endregion

namespace Platform.Modules.Abstract
{
    /// <summary>
    /// Service Interface
    /// </summary>
    public interface IModule
    {
        string Name { get; }
        string Folder { get; }

        void Initialize(IModuleHost host, IServiceCollection servicesBuilder);

        void Start();

        void Stop();
    }
}
