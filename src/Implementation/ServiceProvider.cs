/*
 * Static holder for one IServiceProvider; GetProvider returns whatever Initialize last stored, or
 * null if it was never called.
 */
#region Using Directives

using Microsoft.Extensions.DependencyInjection;

using System;

#endregion

namespace Platform.Modules.Implementation
{
    public class ServiceProvider
    {
        public static void Initialize(IServiceProvider provider)
        {
            _Provider = provider;
        }

        public static IServiceProvider GetProvider()
        {
            return _Provider;
        }

        private static IServiceProvider _Provider;
    }
}
