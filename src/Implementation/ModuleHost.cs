/*
 * Hosts a list of modules. It layers configuration sources, builds the dependency-injection
 * container with logging plus each module's registrations, and then starts and stops the modules
 * and the IModuleTask services. Callers add modules with AddModule, call Initialize, then Start
 * and Stop. Start and Stop fetch their logger through ServiceProvider, which Initialize sets, so
 * Initialize has to run first. Callback properties let callers extend configuration, services and
 * logging after the built-in steps, and events mark each lifecycle stage.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using Platform.Modules.Configuration;
using Platform.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Extensions;

namespace Platform.Modules.Implementation
{
    public class ModuleHost: IModuleHost, IInteractiveSettingsService
    {
        #region PRIVATE DATA MEMBERS

        /// <summary>
        /// Modules are initialized, started and stopped in the order they were added; a module
        /// added after Initialize gets no registrations in the container but is still started and
        /// stopped.
        /// </summary>
        protected readonly List<IModule> _Modules = new List<IModule>();
        /// <summary>
        /// This is the last in-memory source Initialize finds, so values set in it through
        /// IInteractiveSettingsService override every earlier built-in source.
        /// </summary>
        private IConfigurationProvider _InteractiveConfiguration;
        /// <summary>
        /// Replaced on every Start with the tasks resolved from the container, so Stop stops the
        /// set from the latest Start, and none if Start never ran.
        /// </summary>
        private List<IModuleTask> _Tasks = new List<IModuleTask>();

        #endregion


        #region PUBLIC PROPERTIES

        /// <summary>
        /// Fed as the first and lowest-priority configuration source, so any JSON file, database
        /// value, environment variable or command-line value with the same key wins.
        /// </summary>
        public Dictionary<string, string> DefaultSettings { get; } = new Dictionary<string, string>
        {
            { $"Logging:IncludeScopes", "false" },
            { $"Logging:LogLevel:Default", "Information" },
            { $"Logging:Path", "c:\\logging" },
            { $"Logging:Http:IsEnabled", "false" },
            { $"Logging:Database:IsEnabled", "false" },
            { $"Logging:Database:RetentionInDays", "0" },
            { $"Logging:Debug:IsEnabled", "true" },
            { $"Logging:Console:IsEnabled", "true" },
            { $"Logging:Interactive:IsEnabled", "false" },
            { $"Logging:File:IsEnabled", "true" }
        };

        public string Id { get; }
        public string Name { get; }
        public string EnvironmentName { get; }
        public string[] Arguments { get; }
        /// <summary>
        /// Base path for the JSON files; it is settable so a runner can point it elsewhere before
        /// Initialize.
        /// </summary>
        public string Folder { get; set; }
        public string Instance { get; protected set; }

        public IConfigurationRoot Configuration { get; protected set; }
        public IServiceCollection Services { get; protected set; }
        public IServiceProvider Provider { get; protected set; }

        public bool IsRunningInteractive { get; set; }


        #endregion


        #region EVENTS

        public event EventHandler Initialized;
        public event EventHandler Starting;
        public event EventHandler Started;
        public event EventHandler Stopping;
        public event EventHandler Stopped;

        #endregion


        #region IInteractiveSettingsService IMPLEMENTATION

        IConfigurationProvider IInteractiveSettingsService.GetProvider()
        {
            return _InteractiveConfiguration;
        }

        #endregion


        #region PROTECTED METHODS - BUILDING

        public Action<IConfigurationBuilder> BuildConfigurationCallback { get; set; }

        protected virtual void BuildConfiguration(IConfigurationBuilder builder)
        {
            // Later sources override earlier ones. For example, Logging:LogLevel:Default set in
            // the JSON file and as an environment variable takes the environment value. Arguments
            // starting with "-" or "/", such as the runner's "-service", are kept out of the
            // command-line source. The final empty in-memory source is the one Initialize picks as
            // the interactive provider.
            builder
                .SetBasePath(Folder)
                .AddInMemoryCollection(DefaultSettings)
                .AddJsonFile((Name + ".json").MakeValidFilePath('_'), true, true)
                .AddJsonFile(
                    $"{Name}.{EnvironmentName}.json",
                    optional: true,
                    reloadOnChange: true)
                .AddDatabaseConfiguration()
                .AddEnvironmentVariables()
                .AddCommandLine(Arguments.Where(a => !a.StartsWith("-") && !a.StartsWith("/")).ToArray())
                .AddInMemoryCollection();
            // Runs after the built-in sources, so whatever it adds has the highest priority. Any
            // in-memory source it adds becomes the last one, which Initialize would then pick as
            // the interactive provider.
            BuildConfigurationCallback?.Invoke(builder);
        }

        public Action<IServiceCollection> BuildServicesCallback { get; set; }

        protected virtual void BuildServices(IServiceCollection builder)
        {
            builder.AddOptions();
            // AddLogging runs BuildLogging during this call, and BuildLogging reads Configuration,
            // so Configuration must already be built.
            builder.AddLogging(BuildLogging);
            // Registered as instances, so resolving either interface returns this same host
            // object.
            builder.AddSingleton((IModuleHost)this);
            builder.AddSingleton((IInteractiveSettingsService)this);

            foreach (IModule module in _Modules)
            {
                // Modules read host.Configuration here, which Initialize has already set.
                module.Initialize(this, builder);
            }

            // Runs after the modules, so its registrations are added last.
            BuildServicesCallback?.Invoke(builder);
        }


        public Action<ILoggingBuilder> BuildLoggingCallback { get; set; }

        protected virtual void BuildLogging(ILoggingBuilder builder)
        {
            // This section includes the Logging keys from DefaultSettings, unless a later source
            // overrides them.
            IConfigurationSection configuration = Configuration.GetSection("Logging");
            builder.AddConfiguration(configuration);
            builder.AddPlatformConsoleLogger(configuration);
            builder.AddPlatformFileLogger(configuration);
            builder.AddPlatformDatabaseLogger(configuration);
            builder.AddPlatformHttpLogger(configuration);
            builder.AddPlatformInteractiveLogger(configuration);
            builder.AddDebug();

            // Providers added by the callback come after the built-in ones.
            BuildLoggingCallback?.Invoke(builder);
        }

        #endregion


        #region CONSTRUCTORS

        public ModuleHost(string name, params string[] args)
        {
            // A GUID without dashes in upper case: 32 hexadecimal characters.
            this.Id = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
            this.Folder = System.IO.Directory.GetCurrentDirectory();
            this.Name = name;
            this.Arguments = args;

            // Both keys are derived from the host name and placed in the defaults, so any
            // configuration source can still override them.
            DefaultSettings["Logging:File:Path"] = System.IO.Path.Combine("c:\\logging\\", name.MakeValidFilePath('_'));
            DefaultSettings["Logging:File:Filename"] = name.MakeValidFileName('_');

            //
            // Environment changes don't trigger a configuration reload, so it cannot be used.
            this.EnvironmentName = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        }

        #endregion


        #region PUBLIC METHODS - CONFIGURATION

        public virtual void Initialize()
        {
            ConfigurationBuilder builder = new ConfigurationBuilder();
            BuildConfiguration(builder);
            // Configuration has to be set before BuildServices, because both the logging setup and
            // each module's Initialize read it.
            Configuration = builder.Build();
            
            //
            // The last in-memory configuration provider is the empty one holding interactive settings
            _InteractiveConfiguration = Configuration.Providers.OfType<Microsoft.Extensions.Configuration.Memory.MemoryConfigurationProvider>().Last();

            //
            // Instance name
            Instance = Configuration["InstanceName"] ?? Environment.MachineName;


            //
            // Configure services for dependency injection
            ServiceCollection serviceCollection = new ServiceCollection();
            BuildServices(serviceCollection);
            // The container is built once; services registered after this point are not seen by
            // Start, Stop or the modules.
            Provider = serviceCollection.BuildServiceProvider();


            //
            // Make the service provider available trough a static property
            LoggingProvider.Initialize(Provider);
            // LoggingProvider keeps only its first provider, so if Initialize runs a second time,
            // LoggingProvider still uses the provider from the first run.
            ServiceProvider.Initialize(Provider);


            //
            // Inform module that it is created
            Initialized?.Invoke(this, EventArgs.Empty);
        }

        #endregion


        #region PUBLIC METHODS - CONTROLLING

        public void AddModule(IModule module)
        {
            _Modules.Add(module);
        }

        public IModule GetModule(string name)
        {
            // Uses ordinal, case-sensitive comparison and returns the first match, or null when no
            // module has that name.
            return _Modules.FirstOrDefault(m => m.Name == name);
        }

        public void Restart()
        {
            // Stop and then start the modules again
            Stop();
            // Reuses the same container, so Start resolves the tasks again from the same provider.
            Start();
        }

        public virtual void Start()
        {
            // Depends on the static ServiceProvider that Initialize sets.
            ILogger logger = ServiceProvider.GetProvider().GetService<ILogger<ModuleHost>>();

            logger.LogInformation(new EventId(1, "Start"), "          *** STARTING MODULE HOST {0} ***", Name);

            try
            {
                //
                // Inform module that it is about to be started
                Starting?.Invoke(this, EventArgs.Empty);

                //
                // Start all modules
                foreach (IModule module in _Modules)
                {
                    // If one module throws, the modules after it are not started and no tasks are
                    // started.
                    module.Start();
                }

                //
                // Start all tasks
                _Tasks = Provider.GetServices<IModuleTask>().ToList();
                foreach(IModuleTask task in _Tasks)
                {
                    // The returned task is not awaited, so Start moves on while each task keeps
                    // running on its own.
                    task.StartAsync();
                }

                Started?.Invoke(this, EventArgs.Empty);

                logger.LogInformation(new EventId(2, "Start"), "          *** STARTED MODULE HOST {0} ***", Name);
            }
            catch (ModuleExitException)
            {
                // Rethrown without being logged as an error, so the runner can treat it as a
                // request to exit.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(new EventId(3, "Start"), ex, "Failed to start module host");
                throw;
            }
        }

        public virtual void Stop()
        {
            ILogger logger = ServiceProvider.GetProvider().GetService<ILogger<ModuleHost>>();

            logger.LogInformation(new EventId(1, "Stop"), "          *** STOPPING MODULE HOST {0} ***", Name);


            try
            {
                //
                // Inform module that it is about to be stoppeds
                Stopping?.Invoke(this, EventArgs.Empty);


                //
                // Stop all tasks
                foreach(IModuleTask task in _Tasks)
                {
                    // Tasks are stopped one after another, each waited for synchronously, and all
                    // before any module is stopped: the reverse of the start order at group level.
                    task.StopAsync().GetAwaiter().GetResult();
                }
                

                //
                // Stop all modules
                foreach (IModule module in _Modules)
                {
                    // Modules stop in the order they were added, not in reverse.
                    module.Stop();
                }


                Stopped?.Invoke(this, System.EventArgs.Empty);

                logger.LogInformation(new EventId(2, "Stop"), "          *** STOPPED MODULE HOST {0} ***", Name);
            }
            catch (Exception ex)
            {
                // A failure from any task or module skips everything after it and reaches the
                // caller after it is logged.
                logger.LogError(new EventId(3, "Stop"), ex, "Failed to stop module host");
                throw;
            }
        }

        #endregion
    }
}
