namespace LyncWrapper
{
    /// <summary>
    /// Message type options for Lync proxy used to limit logging.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Declared order sets severity. logMessage drops types below the configured level.
        /// </summary>
        MESSAGE_TRACE,
        MESSAGE_DEBUG,
        MESSAGE_INFO,
        MESSAGE_WARNING,
        MESSAGE_ERROR,
        MESSAGE_FATAL,
    }
}
