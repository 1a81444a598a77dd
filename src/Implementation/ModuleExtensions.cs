using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Reflection;

namespace Platform.Modules.Implementation
{
    public static class ModuleExtensions
    {
        #region PUBLIC METHODS

        /// <summary>
        /// Add as singleton all types inherited from TSource from given assembly and register as service of type TTarget
        /// </summary>
        public static IServiceCollection AddAllTypesFromAssemblyAsSingleton<TSource, TTarget>(this IServiceCollection collection, Assembly assembly = null)
        {
            // With no assembly given, only the assembly that declares TSource is scanned.
            assembly = assembly ?? typeof(TSource).Assembly;

            // Matches only concrete classes implementing TSource as an interface. If TSource is a
            // class, nothing is registered. Each match is a separate singleton under TTarget, and
            // resolving a single TTarget gets the last one added.
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.GetInterfaces().Contains(typeof(TSource))))
            {
                collection.AddSingleton(typeof(TTarget), type);
            }

            return collection;
        }

        /// <summary>
        /// Add as singleton all types inherited from TSource from given assembly
        /// </summary>
        public static IServiceCollection AddAllTypesFromAssemblyAsSingleton<TSource>(this IServiceCollection collection, Assembly assembly = null)
        {
            assembly = assembly ?? typeof(TSource).Assembly;

            // Same scan as above, registered under TSource itself.
            foreach (Type implmenter in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.GetInterfaces().Contains(typeof(TSource))))
            {
                collection.AddSingleton(typeof(TSource), implmenter);
            }

            return collection;
        }

        #endregion
    }
}
