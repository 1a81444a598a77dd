/*
 * Chooses from the command-line flags how a ModuleHost runs: relaunched elevated, as a Windows
 * service, as a service-management command, as help text, or interactively in a console. Run
 * checks the flags in a fixed order and acts only on the first match, while -silent combines with
 * any mode. As an IWin32Service it forwards the service's start and stop calls to the host, which
 * RunAsService has already initialized. Errors that escape a mode are caught in Run and printed
 * unless the run is silent.
 */
using Platform.Extensions;
using Platform.Logging;
using Platform.Win32Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Platform.Modules.Implementation
{
    public class ModuleRunner: IWin32Service
    {
        #region PRIVATE FIELDS

        /// <summary>
        /// Each flag matches only a whole argument with exact, case-sensitive text.
        /// </summary>
        private const string RunAsServiceFlag = "-service";
        private const string RegisterServiceFlag = "-register";
        private const string UnregisterServiceFlag = "-unregister";
        private const string StartServiceFlag = "-start";
        private const string StopServiceFlag = "-stop";
        private const string HelpFlag = "-help";
        private const string SilentFlag = "-silent";
        private const string ElevateFlag = "-elevate";

        /// <summary>
        /// Set only in interactive mode after the host is initialized, and null in every other
        /// mode, which is why every use goes through ?.
        /// </summary>
        ILogger Logger;
        private ModuleHost _Host;
        private bool IsSilent;

        #endregion


        #region PUBLIC PROPERTIES

        public string ServiceDisplayName { get; set; }
        public string ServiceDescription { get; set; }
        /// <summary>
        /// Used as the service key by every service-management call.
        /// </summary>
        public string ServiceName => _Host.Name;

        #endregion


        #region CONSTRUCTORS

        /// <summary>
        /// Escapes backslashes that come before a quote and the quote itself, doubles trailing
        /// backslashes, then wraps the result in quotes. For example, a"b becomes "a\"b", and
        /// C:\dir\ becomes "C:\dir\\", so the closing quote is not escaped.
        /// </summary>
        private static string EscapeCommandLineArgument(string arg)
        {
            arg = Regex.Replace(arg, @"(\\*)" + "\"", @"$1$1\" + "\"");
            arg = "\"" + Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";
            return arg;
        }

        public ModuleRunner(ModuleHost host)
        {
            _Host = host;
        }

        #endregion


        #region IWin32Service IMPLEMENTATION

        /// <summary>
        /// The startup arguments and the stopped callback are not used; the host was initialized in
        /// RunAsService before the service host runs.
        /// </summary>
        void IWin32Service.Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
        {
            _Host.Start();
        }

        void IWin32Service.Stop()
        {
            _Host.Stop();
        }

        #endregion


        #region PUBLIC METHOS - RUNNING

        public void Run(params string[] args)
        {
            try
            {
                // Checked before any mode, so it applies whichever mode runs.
                if (args.Contains(SilentFlag))
                {
                    this.IsSilent = true;
                }

                // The branch order sets precedence: for example, "-register -start" only
                // registers.
                if (args.Contains(ElevateFlag))
                {
                    RunElevated(args);
                }
                else if (args.Contains(RunAsServiceFlag))
                {
                    RunAsService(args);
                }
                else if (args.Contains(RegisterServiceFlag))
                {
                    RegisterService();
                }
                else if (args.Contains(UnregisterServiceFlag))
                {
                    UnregisterService();
                }
                else if (args.Contains(StartServiceFlag))
                {
                    StartService();
                }
                else if (args.Contains(StopServiceFlag))
                {
                    StopService();
                }
                else if (args.Contains(HelpFlag))
                {
                    DisplayHelp();
                }
                else
                {
                    RunInteractive(args);
                }
            }
            catch (Exception e)
            {
                // With -silent, errors are swallowed without any output.
                if (!this.IsSilent)
                {
                    Logger?.Flush();
                    Console.WriteLine($"ERROR: {e.Message}");
                    Console.WriteLine(e.StackTrace);
                }
            }
        }

        private void RunElevated(string[] args)
        {
            // When the entry assembly is a .dll, the extension is swapped, so the relaunch starts
            // an .exe of the same name: for example, C:\app\Svc.dll becomes C:\app\Svc.exe.
            var name = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
            if (name.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                name = name.Substring(0, name.Length - 3) + "exe";
            }

            Console.WriteLine("Startin application elevated: ");
            Console.WriteLine(name);
            Console.WriteLine();

            var psi = new ProcessStartInfo(name);
            // The remaining arguments are quoted, so an argument containing spaces stays whole in
            // the new process.
            psi.Arguments = string.Join(" ", args.Where(a => a != ModuleRunner.ElevateFlag).Select(EscapeCommandLineArgument));
            // The shell verb "runas" asks for elevation. The new process runs with the other
            // arguments, without -elevate so it doesn't relaunch again, and this process does not
            // wait for it.
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            try
            {
                Process.Start(psi);
            }
            catch (Win32Exception e)
            {
                // Cancelled by user
                if (e.NativeErrorCode == 1223)
                {
                    // Do nothing...
                }
                else
                {
                    // Any other Win32 error reaches the catch in Run.
                    throw;
                }
            }
        }


        private void RunAsService(string[] args)
        {
            // Replaces the current directory set by the host constructor, so the JSON
            // configuration files are read from the application's base directory.
            _Host.Folder = AppDomain.CurrentDomain.BaseDirectory;
            _Host.IsRunningInteractive = false;
            // The host has to be initialized before the service host runs, because the service
            // start calls _Host.Start, which needs the provider.
            _Host.Initialize();

            new Win32ServiceHost(this)
                .Run();
        }


        private void RunInteractive(string[] args)
        {
            AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
            string dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            Console.Title = $"{_Host.Name} v{assemblyName.Version}";
            Console.WriteLine("{0} v{1}", _Host.Name, assemblyName.Version);
            Console.WriteLine("Data Path={0}", dataPath);
            Console.WriteLine("press DEL to clear screen ...");
            Console.WriteLine("press ENTER or ESC to exit ...");

            Console.WriteLine();

            try
            {
                _Host.IsRunningInteractive = true;
                _Host.Initialize();
                // Used only to flush logs before console output.
                Logger = _Host.Provider?.GetService<ILogger<ModuleRunner>>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error ocurred: {ex.Message}");
                Console.WriteLine(ex.StackTrace);
                // Waits for Enter so the error stays visible before returning.
                Console.ReadLine();
                return;
            }
            
            try
            {
                _Host.Start();
            }
            catch(ModuleExitException)
            {
                // An exit request ends the run without calling Stop.
                Logger?.Flush();
                Console.WriteLine();
                Console.WriteLine("Bye !");
                return;
            }
            catch (Exception ex)
            {
                // After any other start failure, Stop is not called and the method returns after
                // Enter.
                Logger?.Flush();
                Console.WriteLine($"ERROR: {ex.Message}");
                Console.WriteLine(ex.StackTrace);
                Console.ReadLine();
                return;
            }

            // Enter or Escape leaves the loop, Delete, Clear and OemClear clear the screen, and
            // all other keys are ignored; ReadKey(true) hides the key that was pressed.
            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);

                if (key.Key == ConsoleKey.Escape || key.Key == ConsoleKey.Enter)
                {
                    break;
                }

                if (key.Key == ConsoleKey.Delete)
                {
                    Console.Clear();
                }

                if (key.Key == ConsoleKey.OemClear)
                {
                    Console.Clear();
                }

                if (key.Key == ConsoleKey.Clear)
                {
                    Console.Clear();
                }
            }

            Logger?.Flush();
            Console.WriteLine();
            Console.WriteLine("Shutdown started ...");
            Console.WriteLine();
            // An exception thrown from Stop propagates to the catch in Run.
            _Host.Stop();

            Logger?.Flush();
            Console.WriteLine();
            Console.WriteLine("Bye !");
        }

        #endregion


        #region PRIVATE METHODS - SERVICE MANAGEMENT

        private void RegisterService()
        {
            // Rebuilds this process's own command line without -register, quoting each argument,
            // then appends -service so that a launch by the service manager goes into
            // RunAsService.
            List<string> arguments = (
                from arg in Environment.GetCommandLineArgs()
                where arg != RegisterServiceFlag
                select EscapeCommandLineArgument(arg)
            ).ToList();
            arguments.Add(ModuleRunner.RunAsServiceFlag);

            // If the first argument is the EXE it can be removed
            var fullPath = Process.GetCurrentProcess().MainModule.FileName;
            // Outside dotnet.exe, the first element names the program, which fullPath already
            // holds, so it is removed; under dotnet.exe it is kept as the argument passed to
            // dotnet.exe.
            if (!fullPath.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
                arguments.RemoveAt(0);
            }

            string commandLine = fullPath + " " + string.Join(" ", arguments);

            Win32ServiceManager controller = new Win32ServiceManager(null, null);
            controller.CreateOrUpdateService(
                this.ServiceName,
                this.ServiceDisplayName,
                this.ServiceDescription,
                commandLine,
                Win32ServiceCredentials.LocalSystem,
                true,
                true,
                ErrorSeverity.Normal);

            Console.WriteLine($"Successfully registered and started service \"{this.ServiceDisplayName}\" (\"{this.ServiceDescription}\")");
        }

        private void UnregisterService()
        {
            Win32ServiceManager controller = new Win32ServiceManager(null, null);
            // Each management command addresses the service by ServiceName, while its message
            // shows the display name and description.
            controller.DeleteService(this.ServiceName);
            Console.WriteLine($"Successfully unregistered service \"{this.ServiceDisplayName}\" (\"{this.ServiceDescription}\")");
        }

        private void StartService()
        {
            Win32ServiceManager controller = new Win32ServiceManager(null, null);
            controller.StartService(this.ServiceName);
            Console.WriteLine($"Successfully started service \"{this.ServiceDisplayName}\" (\"{this.ServiceDescription}\")");
        }

        private void StopService()
        {
            Win32ServiceManager controller = new Win32ServiceManager(null, null);
            controller.StopService(this.ServiceName);
            Console.WriteLine($"Successfully stopped service \"{this.ServiceDisplayName}\" (\"{this.ServiceDescription}\")");
        }

        private void DisplayHelp()
        {
            Console.WriteLine(ServiceDescription);
            Console.WriteLine();
            Console.WriteLine("Use one of the following options:");
            Console.WriteLine("  " + ModuleRunner.RegisterServiceFlag + "     Registers and starts this program as a windows service named \"" + ServiceDisplayName + "\"");
            Console.WriteLine("  " + ModuleRunner.UnregisterServiceFlag + "   Removes the windows service");
            Console.WriteLine("  " + ModuleRunner.StartServiceFlag + "        Start the windows service");
            Console.WriteLine("  " + ModuleRunner.StopServiceFlag + "         Stop the windows service");
        }

        #endregion
    }
}
