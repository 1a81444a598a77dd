namespace Platform.Modules.Implementation
{
    /// <summary>
    /// If the module thrown this exception, the application will be stop
    /// </summary>
    public class ModuleExitException: System.Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ModuleExitException() : base() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message to Exit the application</param>
        public ModuleExitException(string message) : base(message) { }

    }
}
