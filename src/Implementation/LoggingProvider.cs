using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace Platform.Modules.Implementation
{
    /// <summary>
    /// Provides static logger interface
    /// </summary>
    public class LoggingProvider
    {
        #region PRIVATE FIELDS

        private static IServiceProvider _Provider;

        #endregion


        #region PUBLIC METHODS

        /// <summary>
        /// Sets the service provider to be used globally application wide
        /// </summary>
        /// <param name="provider"></param>
        public static void Initialize(IServiceProvider provider)
        {
            // Only the first call takes effect. Later calls, including the parameterless overload,
            // leave the existing provider in place.
            if (_Provider == null)
            {
                _Provider = provider;
            }
        }

        /// <summary>
        /// Initialize the provider
        /// </summary>
        public static void Initialize()
        {
            if (_Provider == null)
            {
                // Fallback provider with logging and no configured providers. It is used only if
                // nothing was set before.
                _Provider = new ServiceCollection().AddLogging().BuildServiceProvider();
            }
        }

        /// <summary>
        /// Creates a logger for a given type annotation
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static ILogger<T> Create<T>()
        {
            // Returns null until one of the Initialize overloads has run, so callers must cope
            // with a null logger.
            return _Provider?.GetService<ILogger<T>>();
        }

        /// <summary>
        /// Creates a logger for a given name
        /// </summary>
        /// <param name="name">The name to identify the logger with</param>
        public static ILogger Create(string name)
        {
            return _Provider?.GetService<ILoggerFactory>().CreateLogger(name);
        }

        /// <summary>
        /// Creates a new logger for a given type
        /// </summary>
        /// <param name="type">The type to identify the logger with</param>
        public static ILogger Create(Type type)
        {
            return _Provider?.GetService<ILoggerFactory>().CreateLogger(type);
        }

        #endregion
    }
}
