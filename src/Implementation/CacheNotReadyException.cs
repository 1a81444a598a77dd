namespace Platform.Modules.Implementation
{
    /// <summary>
    /// Thrown when the cache is not ready yet
    /// </summary>
    public class CacheNotReadyException: System.Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CacheNotReadyException() : base("Cache is not ready") { }
    }
}
