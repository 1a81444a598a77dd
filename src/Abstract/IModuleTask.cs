/*
 * Contract for a background task with asynchronous start, stop and restart, and a flag that
 * reports whether it is running.
 */
#region Using Directives

using System.Threading.Tasks;

#endregion

namespace Platform.Modules.Abstract
{
    /// <summary>
    /// Task Interface
    /// </summary>
    public interface IModuleTask
    {
        Task StartAsync();
        Task StopAsync();

        Task RestartAsync();

        bool IsStarted { get; }
    }
}
