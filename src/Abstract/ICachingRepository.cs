/*
 * Contract for a cache of T that reports whether it holds data and raises Reloaded when its
 * contents are replaced.
 */
namespace Platform.Modules.Abstract
{
    #region Using Directives

    using System;

    #endregion

    public interface ICachingRepository<T> where T : class
    {
        event EventHandler<EventArgs> Reloaded;

        bool IsLoaded { get; }

        T GetCache();

        void ReplaceCache(T cache = null, bool notify = false);
    }
}
