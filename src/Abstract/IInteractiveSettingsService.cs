/*
 * Contract that exposes a configuration provider for settings.
 */
#region Using Directives

using Microsoft.Extensions.Configuration;

#endregion

namespace Platform.Modules.Abstract
{
    public interface IInteractiveSettingsService
    {
        IConfigurationProvider GetProvider();
    }
}
