namespace LyncWrapper
{
    /// <summary>
    /// Enumeration for Lync observation work actions.
    /// </summary>
    public enum LyncObserverAction
    {
        /// <summary>
        /// Call request has been detected.
        /// </summary>
        Call,

        /// <summary>
        /// Logging action.
        /// </summary>
        Log
    }
}
