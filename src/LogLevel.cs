namespace VelveTix
{
    #region Logger Level
    /// <summary>
    /// A list of flags that govern what is allowed in network logging
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// This setting will allow verbose messages, and errors.  This will print all information.
        /// </summary>
        Verbose = 3,
        /// <summary>
        /// This setting will suppress all verbose messages, but will pass warnings and errors.
        /// </summary>
        Info = 2,
        /// <summary>
        /// This setting will suppress all verbose and informational messages, but will pass warnings and errors.
        /// </summary>
        Warning = 1,
        /// <summary>
        /// This setting will suppress everything but critical errors.
        /// </summary>
        Error = 0,
        /// <summary>
        /// This setting will suppress everything.  Do not report anything.
        /// </summary>
        None = -1
    }
    #endregion
}
