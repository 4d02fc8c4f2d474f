namespace LyncWrapper
{
    /// <summary>
    /// Enumeration of Lync client presences translated for us.
    /// </summary>
    public enum Availability
    {
        Invalid = -1,
        None = 0,
        Free = 3500,
        FreeIdle = 5000,
        Busy = 6500,
        BusyIdle = 7500,
        DoNotDisturb = 9500,
        TemporarilyAway = 12500,
        Away = 15500,
        Offline = 18500,
        /// <summary>
        /// InCall and InMeeting are never published as these numbers; setPresence sends Busy plus
        /// an activity id.
        /// </summary>
        InCall = 20000,
        InMeeting = 23500,
        AutomaticAway = 25000
    }
}
