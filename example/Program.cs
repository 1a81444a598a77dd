/*
 * Builds a host named Example from the arguments, adds one ExampleModule to it, and passes the
 * host to a runner that gets a display name and a description before it runs. ExampleModule
 * registers an ExampleTask as a singleton IModuleTask, built from the container's logger factory
 * and the module's Configuration. The task logs the Message setting each time it runs.
 * GetIdleAction gives the base class a logging action and the wait that goes with it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using System;
using System.Threading.Tasks;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new ModuleHost("Example", args);
            host.AddModule(new ExampleModule());
            new ModuleRunner(host)
            {
                ServiceDisplayName = "Platform.Modules Example",
                ServiceDescription = "Logs a message from its settings on each run"
            }.Run(args);
        }
    }

    public class ExampleModule : ModuleBase
    {
        public override string Name => "Example";

        public override void Initialize(IModuleHost host, IServiceCollection servicesBuilder)
        {
            base.Initialize(host, servicesBuilder);
            // The lambda reads Configuration when the container first resolves the task, not at
            // registration, because it captures the module rather than the section's current
            // value.
            servicesBuilder.AddSingleton<IModuleTask>(provider => new ExampleTask(provider.GetService<ILoggerFactory>(), Configuration));
        }
    }

    /// <summary>
    /// Logs the module's Message on each run, and an idle line each IdleSeconds without a run.
    /// </summary>
    public class ExampleTask : ModuleTaskRunOnCommandOrTimeout
    {
        private readonly ILogger _Logger;
        private readonly IConfigurationSection _Configuration;

        public ExampleTask(ILoggerFactory loggerFactory, IConfigurationSection configuration)
            : base(loggerFactory)
        {
            _Logger = loggerFactory.CreateLogger<ExampleTask>();
            _Configuration = configuration;
        }

        protected override string ServiceName => "ExampleTask";

        protected override TimeSpan? GetIdleAction(ref Action action)
        {
            // The action is handed back through the ref parameter, while the wait comes back as
            // the return value.
            action = () => _Logger.LogInformation("Idle, nothing to run");
            // IdleSeconds is read from the module's section on every call, and a missing key gives
            // the default of 10. For example, IdleSeconds=3 returns 00:00:03.
            return TimeSpan.FromSeconds(_Configuration.GetValue("IdleSeconds", 10));
        }

        protected override Task WorkerRunAsync()
        {
            // Message is looked up on each run instead of being kept in a field.
            _Logger.LogInformation("Run: {0}", _Configuration["Message"]);
            return Task.CompletedTask;
        }
    }
}
