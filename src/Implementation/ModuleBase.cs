/*
 * Supplies the plumbing the host expects from every module. The constructor records the folder of
 * the derived type's own assembly. The host calls Initialize while it builds its services;
 * Initialize stores the host, binds the configuration section named after Name and registers this
 * instance as an IModule singleton. Start and Stop do nothing unless a derived module overrides
 * them.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using System.Reflection;
using Platform.Extensions;

namespace Platform.Modules.Implementation
{
    public abstract class ModuleBase: IModule
    {
        #region PRIVATE DATA MEMBERS

        private IModuleHost _Host = null;
        protected ILogger _Logger;

        #endregion


        #region PUBLIC PROPERTIES

        public abstract string Name { get; }


        public string Folder { get; }


        public IConfigurationSection Configuration { get; private set; }

        #endregion


        #region CONSTRUCTORS

        /// <summary>
        /// Folder is the folder of the derived module's own assembly.
        /// </summary>
        public ModuleBase()
        {
            //
            // ServiceHost debug hint:
            // Have to ensure Debug.CurrentDirectory is set to equal Debug.ExecutionTargetLib
            //
            this.Folder = GetType().Assembly.GetFolder();
        }

        #endregion


        #region PUBLIC METHODS

        public virtual void Initialize(IModuleHost host, IServiceCollection servicesBuilder)
        {
            _Host = host;

            // The abstract Name is read here, so a derived module must already return its name
            // during Initialize; a missing section yields an empty section, not null.
            Configuration = host.Configuration.GetSection(Name);
            
            servicesBuilder.AddSingleton<IModule>(this);
        }

        public virtual void Start() {  }

        public virtual void Stop() {  }

        #endregion
    }
}
