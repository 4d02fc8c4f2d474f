namespace LyncWrapper
{
    /// <summary>
    /// Api for returning events from the Lync proxy.
    /// </summary>
    public interface LyncListener
    {
        /// <summary>
        /// Method for signaling connection to Lync client.
        /// </summary>
        /// <param name="connected">Connected</param>
        void LyncConnected(bool connected);

        /// <summary>
        /// Method for signaling presence change.
        /// </summary>
        /// <param name="presenceState">Presence value</param>
        void PresenceChanged(Availability presenceState);

        /// <summary>
        /// Method for signaling call request.
        /// </summary>
        /// <param name="participant">Participant(s) in call</param>
        void CallRequest(ref MParticipant[] participant);

        /// <summary>
        /// Method for delivering log messages.
        /// </summary>
        /// <param name="origin">Origin of the message</param>
        /// <param name="message">Message</param>
        /// <param name="type">Type of message</param>
        void Message(string origin, string message, MessageType type);
    }
}
