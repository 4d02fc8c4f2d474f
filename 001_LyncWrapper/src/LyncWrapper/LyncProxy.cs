namespace LyncWrapper
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    using Microsoft.Lync.Model;
    using Microsoft.Lync.Model.Conversation;

    /// <summary>
    /// Proxy build on top of Lync Model library to match the simple requirements for basic Lync operation.
    /// </summary>
    public class LyncProxy : IDisposable
    {
        /// <summary>
        /// How often do we need to check status when watching thread.
        /// </summary>
        private const int THREAD_SLEEP_INTERVAL = 1000;

        /// <summary>
        /// Version major digit.
        /// </summary>
        private const int _major = 21;

        /// <summary>
        /// Version minor digit.
        /// </summary>
        private const int _minor = 4;

        /// <summary>
        /// Version build digit.
        /// </summary>
        private const int _build = 0;

        /// <summary>
        /// Version experimental digit.
        /// </summary>
        private const int _experimental = 10;

        /// <summary>
        /// Indicate if grabbing for Lync client is permanently on.
        /// </summary>
        private bool _isLyncWatchThreadRunning;

        /// <summary>
        /// Indicate when closing application.
        /// </summary>
        private bool _isDisposing;

        /// <summary>
        /// Event for main thread signaling change in lync client state.
        /// </summary>
        private AutoResetEvent _mainSignal;

        /// <summary>
        /// Queue for observer to use when placing work out.
        /// </summary>
        private ConcurrentQueue<LyncObserverData> _sq;

        /// <summary>
        /// Observing thread.
        /// </summary>
        private LyncObserverThread _lobs;

        /// <summary>
        /// Separate thread for observing for calls.
        /// </summary>
        private Thread _observerWorker;

        /// <summary>
        /// Observing thread for process existence.
        /// </summary>
        private LyncProcessCheckerThread _pobs;

        /// <summary>
        /// Separate thread for observing of process existence.
        /// </summary>
        private Thread _processWorker;

        /// <summary>
        /// Presence state to set on client when it connects.
        /// </summary>
        private Availability _duringLoginPresence;

        /// <summary>
        /// Event interface from wrapper.
        /// </summary>
        public LyncListener m_LyncListener { get; set; }

        /// <summary>
        /// Lync client reference.
        /// </summary>
        public LyncClient _lyncClient { get; set; }

        /// <summary>
        /// Collection of presences during which all VOIP calls should be forced.
        /// </summary>
        public List<Availability> _forceCallPresencesList { get; set; }

        /// <summary>
        /// First thing to observe for level.
        /// </summary>
        private MessageType _lyncLoggingLevel = MessageType.MESSAGE_INFO;

        #region Thread operations and invokes

        /// <summary>
        /// Handler for the Lync listener to indicate that Lync client has connected or disconnected.
        /// </summary>
        /// <param name="connected">Connected or disconnected</param>
        private delegate void LyncConnectedHandle(bool connected);

        /// <summary>
        /// Handler for the lync listener to indicate that a call has been requested.
        /// </summary>
        /// <param name="participant">Participant(s) in call request</param>
        private delegate void CallRequestHandle(MParticipant[] participant);

        /// <summary>
        /// Handler for the lync listener to indicate that presences has been changed.
        /// </summary>
        /// <param name="presenceState">New presence</param>
        private delegate void PresenceStateHandle(Availability presenceState);

        /// <summary>
        /// Handler for logging actions.
        /// </summary>
        /// <param name="levent">Logging event parameters</param>
        private delegate void LoggingInvokeHandle(MLoggingEvent levent);

        /// <summary>
        /// Handler for client finding.
        /// </summary>
        private delegate void ClientFoundInvokeHandle();

        #endregion

        #region Deconstructor operations

        /// <summary>
        /// Deconstructor logic for watching threads and lync client handling.
        /// </summary>
        /// <param name="disposing">If we are disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the wait handle is released here. The threads are stopped by UnInitialize,
            // which sets this handle, so UnInitialize must run before Dispose.
            if (disposing)
            {
                _mainSignal.Dispose();
            }
        }

        /// <summary>
        /// Dispose the object and its connections.
        /// </summary>
        public void Dispose()
        {
            // Must pass true to dispose unmanaged resources here..
            this.Dispose(true);

            // Tell GC not to run the class deconstructor.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region LyncProxy public API

        /// <summary>
        /// Initialize instance and start observing operations.
        /// </summary>
        public void Initialize()
        {
            // Keeps a list assigned through the property before Initialize, and never leaves it
            // null for readers.
            this._forceCallPresencesList = this._forceCallPresencesList ?? new List<Availability>();
            // The queue must exist before the watcher thread starts, because every pass with a
            // client dequeues from it.
            this._sq = new ConcurrentQueue<LyncObserverData>();

            // This event is not thread safe so only set this still in main thread.
            this._mainSignal = new AutoResetEvent(false);

            logMessage("Main thread: " + Thread.CurrentThread.ManagedThreadId, MessageType.MESSAGE_TRACE);
            // The watcher runs lyncWatchProcess until _isDisposing is set. A second Initialize
            // while it runs only logs a warning, and that thread returns.
            new Thread(this.lyncWatchProcess).Start();

            // The watcher reads this flag only at the end of each pass, after its wait or sleep.
            this._isDisposing = false;
            logMessage("LyncWrapper Version: " + _major + "." + _minor + "." + _build + "." + _experimental + " initialized", MessageType.MESSAGE_INFO);
        }

        /// <summary>
        /// Deconstruct the connections to Lync client and also the threads observing it.
        /// </summary>
        public void UnInitialize()
        {
            // Observers are stopped first, while the client reference and the _lobs handlers are
            // still in place to unhook.
            this.clientDied();

            // The flag must be set before the signal, so the woken watcher leaves its loop instead
            // of waiting again.
            this._isDisposing = true;
            this._mainSignal.Set();

            // The watcher unhooks client events and clears the listener on its own thread after
            // this returns. Nothing here waits for it.
            logMessage("UnInitialized", MessageType.MESSAGE_DEBUG);
        }

        /// <summary>
        /// Method to set new presence for client.
        /// </summary>
        /// <param name="newPresenceState">The presence to set</param>
        public void PresenceSet(Availability newPresenceState)
        {
            // This returns at once. setPresence runs on a pool thread, and its failures only reach
            // the log.
            logMessage("Setting presence to " + newPresenceState, MessageType.MESSAGE_TRACE);

            // Do changing in Lync library on a safe thread.
            new PresenceStateHandle(this.setPresence).BeginInvoke(newPresenceState, null, null);
        }

        /// <summary>
        /// Method for setting minimum level for logging.
        /// </summary>
        /// <param name="level">Minimum level to log</param>
        public void LoggingLevelSet(MessageType level)
        {
            logMessage("Setting logging level: " + level, MessageType.MESSAGE_INFO);

            // Takes effect for later logMessage calls. Messages already filtered out stay dropped.
            this._lyncLoggingLevel = level;
        }

        /// <summary>
        /// Method for setting presence during which we need to intercept calls.
        /// </summary>
        /// <param name="presences">Presence states to set</param>
        public void SetForceCallPresences(Availability[] presences)
        {
            // presences must not be null: Length is read before the list is touched.
            logMessage("Setting presences during which force intercept: " + presences.Length, MessageType.MESSAGE_INFO);
            if (this._forceCallPresencesList != null)
            {
                // The list is cleared in place, so the instance already stored in the property is
                // kept.
                this._forceCallPresencesList.Clear();
            }
            else
            {
                this._forceCallPresencesList = new List<Availability>();
            }

            foreach (Availability item in presences)
            {
                // Values are stored as given, duplicates included, with no check against Invalid
                // or None.
                this._forceCallPresencesList.Add(item);
            }
        }

        #endregion

        #region LyncProxy LyncWrapper Lync client watch operations

        /// <summary>
        /// Client has been found and we have the access.
        /// </summary>
        private void clientFound()
        {
            // We got a lync client, start observing.
            try
            {
                // Create another thread for our call observing and create queue to the thread.
                this._lobs = new LyncObserverThread(this, this._sq, this._mainSignal);
                // The observer thread starts before its handler is attached to ConversationAdded,
                // so it is running when the first call event arrives.
                this._observerWorker = new Thread(this._lobs.Start);
                this._observerWorker.Start();

                // Connect our listener anonymous handle into the call creation event -> LyncObserverArgs.
                this._lyncClient.ConversationManager.ConversationAdded += this._lobs.LyncObserverThread_ConversationAddedObserver;

                logMessage("Observer thread started", MessageType.MESSAGE_TRACE);
            }
            catch (Exception ex)
            {
                logMessage("Failed to start thread for call observing ex: " + ex.Message, MessageType.MESSAGE_FATAL);
            }

            // We got a lync client, start observing.
            try
            {
                // Create another thread for process observing and create queue to the thread.
                this._pobs = new LyncProcessCheckerThread(this);
                // This is separate from the observer block above, so a failure in one does not
                // stop the other from starting.
                this._processWorker = new Thread(this._pobs.Start);
                this._processWorker.Start();

                logMessage("Process thread started", MessageType.MESSAGE_TRACE);
            }
            catch (Exception ex)
            {
                logMessage("Failed to start thread for process observing ex: " + ex.Message, MessageType.MESSAGE_FATAL);
            }

            // Order matters: existing conversations are hooked to _lobs handlers, then the stored
            // presence is applied, then connection is reported last.
            this.connectConversationsObserving();

            // Move into client "during login" presence enforcement.
            this.enforceDuringLoginPresence();

            // Broadcast to listener that we are connected.
            new LyncConnectedHandle(this.indicateLyncClientConnected).BeginInvoke(true, null, null);
        }

        /// <summary>
        /// Cleanup for client and connections related to it after the client has died.
        /// </summary>
        private void clientDied()
        {
            // Cleanup.
            try
            {
                // Each cleanup step below has its own try, so a failure in one still lets the
                // later ones run.
                logMessage("Client died", MessageType.MESSAGE_TRACE);

                // Disconnect our observer that uses the work threads.
                if (this._lyncClient != null)
                {
                    // This needs _lobs. If it is null, the exception is logged here and the
                    // remaining steps still run.
                    this._lyncClient.ConversationManager.ConversationAdded -= this._lobs.LyncObserverThread_ConversationAddedObserver;
                }
            }
            catch (Exception ex)
            {
                logMessage("Failed to disconnect observing link ex: " + ex.Message, MessageType.MESSAGE_ERROR);
            }

            try
            {
                // Disconnect the thread from running the operations, triggers inner end of loop condition false.
                if (this._lobs != null)
                {
                    // Stop only ends the observer loop. The thread is not joined, so it may still
                    // be finishing after this returns.
                    this._lobs.Stop();
                }

                logMessage("Observer threads closed", MessageType.MESSAGE_TRACE);
            }
            catch (Exception ex)
            {
                logMessage("Failed to close 'observer' threads ex: " + ex.Message, MessageType.MESSAGE_ERROR);
            }

            try
            {
                // Disconnect the thread from running the process check operations, triggers inner end of loop condition false.
                if (this._pobs != null)
                {
                    // KillSwitch also marks the death as handled: the watcher skips processCrashed
                    // for this checker once it is set.
                    this._pobs.KillSwitch = true;
                }

                logMessage("Process threads closed", MessageType.MESSAGE_TRACE);
            }
            catch (Exception ex)
            {
                logMessage("Failed to close 'process' threads pex: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Process has crashed and client has died.
        /// </summary>
        /// <param name="crash">If crashed</param>
        public void processCrashed(bool crash)
        {
            // The listener hears "disconnected" asynchronously. Waking the watcher lets it tear
            // down on its next pass instead of after its wait.
            try
            {
                // Broadcast to listener that we are not connected.
                new LyncConnectedHandle(this.indicateLyncClientConnected).BeginInvoke(false, null, null);

                logMessage("Handling Lync crash: " + crash, MessageType.MESSAGE_WARNING);

                // Wake up the main thread so it will do the cleanup as soon as possible.
                this._mainSignal.Set();
            }
            catch (Exception ex)
            {
                logMessage("Failed handling crash: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        #endregion

        #region LyncProxy LyncWrapper Thread communication and processing

        /// <summary>
        /// Method for thread safe informing of lync connection status.
        /// </summary>
        /// <param name="connected">If connected</param>
        private void indicateLyncClientConnected(bool connected)
        {
            // The listener is cleared when the watcher exits, so callbacks that run after that are
            // dropped silently.
            if (this.m_LyncListener != null)
            {
                this.m_LyncListener.LyncConnected(connected);
            }
        }

        /// <summary>
        /// Method for thread safe informing of presence changes.
        /// </summary>
        /// <param name="presenceState">New presence</param>
        private void presenceChanged(Availability presenceState)
        {
            if (this.m_LyncListener != null)
            {
                logMessage("PresenceChanged[" + presenceState + "]", MessageType.MESSAGE_TRACE);
                this.m_LyncListener.PresenceChanged(presenceState);
            }
        }

        /// <summary>
        /// Method for thread safe informing of call request.
        /// </summary>
        /// <param name="participants">Participant(s) of call</param>
        private void callRequest(MParticipant[] participants)
        {
            if (this.m_LyncListener != null)
            {
                // The watcher always sends exactly one participant, so Length is 1 here.
                logMessage("callRequest[" + participants.Length + "]", MessageType.MESSAGE_TRACE);
                // If the listener reassigns the array, the change stays local to this call. The
                // watcher keeps and logs its own reference.
                this.m_LyncListener.CallRequest(ref participants);
            }
        }

        /// <summary>
        /// Method for thread safe informing of our logging information.
        /// </summary>
        /// <param name="ev">Event arguments out from this proxy</param>
        private void logMessageImpl(MLoggingEvent ev)
        {
            if (this.m_LyncListener != null)
            {
                // The origin is always "LyncWrapper", whatever thread or component produced the
                // message.
                this.m_LyncListener.Message("LyncWrapper", ev.Line, ev.Level);
            }
        }

        #endregion

        #region LyncProxy LyncWrapper Lync client operations

        /// <summary>
        /// Method for setting our client presence.
        /// </summary>
        /// <param name="presenceState">Presence state to switch to</param>
        private void setPresence(Availability presenceState)
        {
            logMessage("setPresence", MessageType.MESSAGE_TRACE);
            try
            {
                // If the client is missing or not signed in, the request is stored, and only the
                // latest value is kept. enforceDuringLoginPresence applies it once a signed-in
                // client is found.
                if (!this.checkClient())
                {
                    // Because we got null check for the lync client we need to store the presence for later enforcement after the client connect.
                    this._duringLoginPresence = presenceState;
                    return;
                }

                var messageList = new List<KeyValuePair<PublishableContactInformationType, object>>();

                // Availability values other than InCall and InMeeting are cast straight to int, so
                // these enum numbers are what the client receives.
                if (presenceState == Availability.InCall)
                {
                    // First set the activity custom value which contains state
                    messageList.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.ActivityId, LyncPresenceHelper.phoneId()));
                    messageList.Add(
                        new KeyValuePair<PublishableContactInformationType, object>(
                            PublishableContactInformationType.Availability, (int)Availability.Busy));
                }
                else if (presenceState == Availability.InMeeting)
                {
                    messageList.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.ActivityId, LyncPresenceHelper.meetingId()));
                    messageList.Add(
                        new KeyValuePair<PublishableContactInformationType, object>(
                            PublishableContactInformationType.Availability, (int)Availability.Busy));
                }
                else
                {
                    messageList.Add(
                        new KeyValuePair<PublishableContactInformationType, object>(
                            PublishableContactInformationType.Availability, (int)presenceState));
                }

                logMessage("Setting Lync client presence[" + presenceState + "]", MessageType.MESSAGE_INFO);
                // The publish is asynchronous. Errors from EndPublishContactInformation are only
                // logged, and the caller never learns the outcome.
                this._lyncClient.Self.BeginPublishContactInformation(messageList, (result) =>
                {
                    try
                    {
                        // This callback reads the field again, so it may see null if the watcher
                        // dropped the client meanwhile. The catch logs that case.
                        _lyncClient.Self.EndPublishContactInformation(result);
                    }
                    catch (Exception ex)
                    {
                        logMessage("Exception while setting presence: " + ex.Message, MessageType.MESSAGE_ERROR);
                    }
                }, "Update my status");
                return;
            }
            catch (Exception ex)
            {
                logMessage("Exception while setting presence: " + ex.Message, MessageType.MESSAGE_ERROR);
                return;
            }
        }

        /// <summary>
        /// Method for looking for Lync client from the system.
        /// </summary>
        private void lyncWatchProcess()
        {
            logMessage("Watcher thread started...", MessageType.MESSAGE_DEBUG);
            // Only one watcher loop may run at a time. Later starts return here while the flag is
            // set.
            if (this._isLyncWatchThreadRunning)
            {
                logMessage("Watcher already running.", MessageType.MESSAGE_WARNING);
                return;
            }

            this._isLyncWatchThreadRunning = true;

            logMessage("Watcher thread: " + Thread.CurrentThread.ManagedThreadId, MessageType.MESSAGE_TRACE);
            do
            {
                try
                {
                    // Lync not available if null, check which process exists.
                    if (this._lyncClient == null && LyncProcessHelper.isProcessRunning())
                    {
                        logMessage("Lync processes are running.", MessageType.MESSAGE_TRACE);
                        // A failure here goes to the outer catch, which clears _lyncClient so a
                        // later pass tries again.
                        this._lyncClient = LyncClient.GetClient();
                        this._lyncClient.StateChanged += this._LyncClient_StateChanged;
                        this._lyncClient.SignInDelayed += this._LyncClient_SignInDelayed;
                        this._lyncClient.CredentialRequested += this._LyncClient_CredentialRequested;
                        // Hooking the self contact can fail before sign-in. The SignedIn state
                        // handler hooks it again.
                        try
                        {
                            this._lyncClient.Self.Contact.ContactInformationChanged += this._LyncClient_ContactInformationChanged;
                            logMessage("Connected self presence", MessageType.MESSAGE_DEBUG);
                        }
                        catch (Exception ex)
                        {
                            logMessage("Connecting self presence failed: " + ex.Message, MessageType.MESSAGE_DEBUG);
                        }

                        // clientFound runs on a pool thread, so this pass continues into the queue
                        // drain while the observers are still starting.
                        logMessage("Lync client available", MessageType.MESSAGE_INFO);

                        // Broadcast to listener that we have a client.
                        new ClientFoundInvokeHandle(this.clientFound).BeginInvoke(null, null);
                    }

                    // Teardown order: report the crash, stop the observers while their handlers
                    // are reachable, unhook client events, then drop the reference.
                    if (this._lyncClient != null && this._lyncClient.State == ClientState.Invalid)
                    {
                        lock (this)
                        {
                            // Report the death here unless the process checker already has.
                            if (this._pobs != null && !this._pobs.KillSwitch)
                            {
                                this.processCrashed(true);
                            }

                            this.clientDied();
                        }

                        this._lyncClient.StateChanged -= this._LyncClient_StateChanged;
                        this._lyncClient.SignInDelayed -= this._LyncClient_SignInDelayed;
                        this._lyncClient.CredentialRequested -= this._LyncClient_CredentialRequested;
                        this._lyncClient.Self.Contact.ContactInformationChanged -= this._LyncClient_ContactInformationChanged;
                        // With the field null, the next pass calls GetClient again if the process
                        // check passes.
                        this._lyncClient = null;

                        logMessage("Lync client in invalid state, retrying..", MessageType.MESSAGE_DEBUG);
                    }
                    else if (this._lyncClient != null)
                    {
                        bool isProcessing = true;
                        while (isProcessing)
                        {
                            LyncObserverData result;

                            // Drains everything queued before blocking again. Each item has its
                            // own try, so one bad item does not stop the rest.
                            if (this._sq.TryDequeue(out result))
                            {
                                try
                                {
                                    LyncObserverAction actionCommand = result.act;
                                    switch (actionCommand)
                                    {
                                        case LyncObserverAction.Call:
                                            {
                                                string firstName = result.firstName;
                                                string lastName = result.lastName;
                                                string displayName = result.displayName;

                                                // If name container is empty we need to look up the name by looking up the contact based on uri.
                                                if (string.IsNullOrEmpty(firstName) && string.IsNullOrEmpty(lastName) && string.IsNullOrEmpty(displayName))
                                                {
                                                    // Lookup happens only when all three names are
                                                    // empty. If no contact is found, the names stay as
                                                    // they arrived.
                                                    Contact lookupContact = _lyncClient.ContactManager.GetContactByUri(result.uri);
                                                    if (lookupContact != null)
                                                    {
                                                        // If any lookup throws, the catch below logs it, and
                                                        // this call request is never delivered.
                                                        firstName = lookupContact.GetContactInformation(ContactInformationType.FirstName).ToString();
                                                        lastName = lookupContact.GetContactInformation(ContactInformationType.LastName).ToString();
                                                        displayName = lookupContact.GetContactInformation(ContactInformationType.DisplayName).ToString();
                                                    }
                                                }

                                                // Always exactly one participant per queued call
                                                // item.
                                                MParticipant[] events = { new MParticipant(result.number, firstName, lastName, displayName) };

                                                // Broadcast to listener that we are have new call request.
                                                new CallRequestHandle(this.callRequest).BeginInvoke(events, null, null);

                                                // Built from the same array sent to the listener;
                                                // null names concatenate as empty.
                                                string eventString = string.Empty;
                                                foreach (MParticipant me in events)
                                                {
                                                    eventString += me.DisplayName + "(" + me.FirstName + " " + me.LastName + "," + me.Number + ")";
                                                }

                                                logMessage("Requesting call to " + eventString, MessageType.MESSAGE_INFO);
                                            }

                                            break;

                                        case LyncObserverAction.Log:
                                            // Log items from the observer are filtered again by
                                            // the current level.
                                            logMessage(result.logtext, result.loglevel);
                                            break;

                                        default:
                                            logMessage(
                                                "Unknown cmd.",
                                                MessageType.MESSAGE_TRACE);
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logMessage("Failed handling data: " + ex.Message, MessageType.MESSAGE_ERROR);
                                }

                                // Stops as soon as the queue looks empty. Items added after this
                                // wait for the next wake-up or poll.
                                if (this._sq.Count == 0)
                                    break;

                                continue;
                            }

                            isProcessing = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only these exact types count as expected while the client starts; subclasses
                    // fall to the else branch. They are logged only at trace level.
                    if (ex.GetType() == typeof(ClientNotFoundException) || ex.GetType() == typeof(NullReferenceException))
                    {
                        if (this._lyncLoggingLevel == MessageType.MESSAGE_TRACE)
                        {
                            logMessage(
                                "Null or ClientNotFound Exception while registering with Lync: " + ex.Message
                                + ", retrying..",
                                MessageType.MESSAGE_ERROR);

                            if (ex.InnerException != null)
                            {
                                logMessage(
                                    "InnerException while registering with Lync: " + ex.InnerException.Message
                                    + " code: " + ex.InnerException.GetType() + ".",
                                    MessageType.MESSAGE_ERROR);
                            }
                        }
                    }
                    else
                    {
                        logMessage(
                            "Exception while registering with Lync: " + ex.Message
                            + ", retrying..",
                            MessageType.MESSAGE_ERROR);

                        if (ex.InnerException != null && _lyncLoggingLevel == MessageType.MESSAGE_TRACE)
                        {
                            logMessage(
                                "InnerException while registering with Lync: " + ex.InnerException.Message
                                + " code: " + ex.InnerException.GetType() + ".",
                                MessageType.MESSAGE_ERROR);
                        }
                    }

                    // Any failure drops the client reference, so a later pass starts discovery
                    // again.
                    this._lyncClient = null;
                }

                // Depending on state wait for event or just delay some time.
                if (this._lyncClient != null && this._lyncClient.State == ClientState.SignedIn)
                {
                    // While signed in, the thread blocks until the signal is set by a state
                    // change, a crash report or UnInitialize. Queued work waits until then.
                    this._mainSignal.WaitOne();
                }
                else
                {
                    Thread.Sleep(THREAD_SLEEP_INTERVAL);
                    // Signals raised during the sleep are discarded. The next pass re-reads the
                    // state and drains the queue anyway.
                    this._mainSignal.Reset();
                }
            }
            while (!this._isDisposing);

            // Closing..
            try
            {
                // Final unhooking runs on the watcher thread after the loop ends, never
                // concurrently with a pass.
                if (this._lyncClient != null)
                {
                    this._lyncClient.StateChanged -= this._LyncClient_StateChanged;
                    this._lyncClient.SignInDelayed -= this._LyncClient_SignInDelayed;
                    this._lyncClient.CredentialRequested -= this._LyncClient_CredentialRequested;
                    try
                    {
                        this._lyncClient.Self.Contact.ContactInformationChanged -= this._LyncClient_ContactInformationChanged;
                        logMessage("Disconnected self presence", MessageType.MESSAGE_DEBUG);
                    }
                    catch (Exception ex)
                    {
                        logMessage("Disconnecting self presence failed: " + ex.Message, MessageType.MESSAGE_DEBUG);
                    }

                    this._lyncClient = null;
                }
            }
            catch (Exception ex)
            {
                logMessage("Exception while disposing Lync: " + ex.Message, MessageType.MESSAGE_ERROR);
                if (ex.InnerException != null && this._lyncLoggingLevel == MessageType.MESSAGE_TRACE)
                {
                    logMessage(
                        "InnerException while disposing Lync: " + ex.InnerException.Message
                        + " code: " + ex.InnerException.GetType() + ".",
                        MessageType.MESSAGE_ERROR);
                }
            }

            if (this.m_LyncListener != null)
            {
                // Messages logged after this point, including the one below, reach no listener,
                // because logMessageImpl checks for null.
                this.m_LyncListener = null;
            }

            logMessage("Disposed.", MessageType.MESSAGE_DEBUG);
            // Cleared last, so a new Initialize can start another watcher.
            this._isLyncWatchThreadRunning = false;
        }

        #endregion

        #region LyncProxy Lync client event handlers

        /// <summary>
        /// State of the lync client has changed.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event arguments</param>
        private void _LyncClient_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            try
            {
                logMessage("State event: " + e.StatusCode + ". Moving from state: " + e.OldState + " to " + e.NewState, MessageType.MESSAGE_TRACE);
                switch (e.NewState)
                {
                    case ClientState.ShuttingDown:
                        if (e.OldState == ClientState.SignedIn)
                        {
                            logMessage("Signing out, self presence no longer observed.", MessageType.MESSAGE_DEBUG);
                        }

                        break;

                    case ClientState.Uninitialized:
                        break;

                    // These states wake a watcher blocked in WaitOne, so it re-checks the state
                    // and tears down on Invalid.
                    case ClientState.SignedOut:
                    case ClientState.SigningOut:
                    case ClientState.Invalid:
                        logMessage("Release waiting thread.", MessageType.MESSAGE_DEBUG);
                        this._mainSignal.Set();
                        break;

                    // SignedIn does not set the signal. The watcher polls once a second in any
                    // other state and picks this up on its next pass.
                    case ClientState.SignedIn:
                        try
                        {
                            // The self contact is hooked again here because hooking it at
                            // discovery can fail before sign-in.
                            this._lyncClient.Self.Contact.ContactInformationChanged += this._LyncClient_ContactInformationChanged;
                            logMessage("Signed in, connected self presence", MessageType.MESSAGE_DEBUG);
                        }
                        catch (Exception ex)
                        {
                            logMessage("Failed to connect to self presence: " + ex.Message, MessageType.MESSAGE_WARNING);
                        }

                        break;

                    default:
                        logMessage("Not observer state: " + e.NewState, MessageType.MESSAGE_TRACE);
                        break;
                }
            }
            catch (Exception ex)
            {
                logMessage("Error ex: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Sign in event has been delayed.
        /// </summary>
        /// <param name="sender">Sender of the sign in event</param>
        /// <param name="e">Event arguments</param>
        private void _LyncClient_SignInDelayed(object sender, SignInDelayedEventArgs e)
        {
            logMessage("Sign in delayed event: " + e.StatusCode + " delayed for " + e.EstimatedStartDelay, MessageType.MESSAGE_DEBUG);
        }

        /// <summary>
        /// Credential request has been sent for the client.
        /// </summary>
        /// <param name="sender">Sender of the credentials requested</param>
        /// <param name="e">Event arguments</param>
        private void _LyncClient_CredentialRequested(object sender, CredentialRequestedEventArgs e)
        {
            logMessage("Credentials requested event: " + e.Type + " for " + e.UserName, MessageType.MESSAGE_DEBUG);
        }

        /// <summary>
        /// Contact information has been changed.
        /// </summary>
        /// <param name="sender">Sender of the change</param>
        /// <param name="e">Event argument</param>
        private void _LyncClient_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            logMessage("ContactInformationChanged event", MessageType.MESSAGE_TRACE);
            try
            {
                // Only availability and activity changes are of interest.
                if (e.ChangedContactInformation.Contains(ContactInformationType.Availability)
                    || e.ChangedContactInformation.Contains(ContactInformationType.Activity)
                    || e.ChangedContactInformation.Contains(ContactInformationType.ActivityId))
                {
                    // checkClient already logs why it failed, so this returns without its own
                    // message.
                    if (!this.checkClient())
                    {
                        return;
                    }

                    object value = this._lyncClient.Self.Contact.GetContactInformation(ContactInformationType.DisplayName);
                    if (value != null)
                    {
                        logMessage("Activity: " + (string)value, MessageType.MESSAGE_TRACE);
                    }

                    value = this._lyncClient.Self.Contact.GetContactInformation(ContactInformationType.Activity);
                    if (value != null)
                    {
                        logMessage("Activity: " + (string)value, MessageType.MESSAGE_TRACE);
                    }

                    // Stays empty when no activity id is set, so the conversion always gets a
                    // non-null string.
                    string contactId = string.Empty;
                    value = this._lyncClient.Self.Contact.GetContactInformation(ContactInformationType.ActivityId);
                    if (value != null)
                    {
                        contactId = (string)value;
                        logMessage("ActivityId: " + value, MessageType.MESSAGE_TRACE);
                    }

                    value = this._lyncClient.Self.Contact.GetContactInformation(ContactInformationType.Availability);
                    if (value != null)
                    {
                        // The cast assumes a ContactAvailability value. Any other type throws and
                        // is logged by the catch below.
                        var availability = (ContactAvailability)value;

                        Availability presence = LyncPresenceHelper.convertToAvailability(availability, contactId);

                        logMessage("Delivering Lync client presence[" + availability + "][" + contactId + "] is " + presence, MessageType.MESSAGE_INFO);

                        // Broadcast to listener that the presence has changed.
                        new PresenceStateHandle(this.presenceChanged).BeginInvoke(presence, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                logMessage("Exception when Lync contact information changed: " + ex.Message, MessageType.MESSAGE_ERROR);
                return;
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Method for checking if client is available and in the right state, action always logged.
        /// </summary>
        /// <returns>If client is ok to be used</returns>
        private bool checkClient()
        {
            // The client counts as usable only when signed in. Every refusal is logged here, so
            // callers do not log it again.
            bool ok = this._lyncClient != null && this._lyncClient.State == ClientState.SignedIn;
            if (!ok)
            {
                if (this._lyncClient == null)
                {
                    logMessage("Lync client not available.", MessageType.MESSAGE_WARNING);
                }
                else
                {
                    logMessage("Lync client in wrong state: " + this._lyncClient.State, MessageType.MESSAGE_WARNING);
                }
            }

            return ok;
        }

        /// <summary>
        /// Check active conversations handling.
        /// </summary>
        private void connectConversationsObserving()
        {
            // Fetch currently running conversations and adjust to observe them changes.
            try
            {
                // First check the conversation manager for conversations in progress.
                if (!this.checkClient())
                {
                    return;
                }

                logMessage("Checking conversations from manager.", MessageType.MESSAGE_DEBUG);

                // Only conversations already open at discovery are hooked here. Later ones arrive
                // through ConversationAdded, which clientFound hooks.
                var chatList = this._lyncClient.ConversationManager.Conversations;
                foreach (Conversation item in chatList)
                {
                    logMessage("Adding conversation to be observed.", MessageType.MESSAGE_TRACE);
                    // The handler belongs to _lobs. A failure on one conversation ends the loop,
                    // and later ones are not hooked.
                    item.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged += this._lobs.LyncObserverThread_ModalityStateChanged;
                }
            }
            catch (Exception ex)
            {
                // No conversations on going or bad..
                logMessage("Failed to connect with existing chats ex: " + ex.Message, MessageType.MESSAGE_WARNING);
            }
        }

        /// <summary>
        /// Check if we need to set the presence to enforce state of VOIP interception for lync calls.
        /// </summary>
        private void enforceDuringLoginPresence()
        {
            // Set the during login presence.
            try
            {
                // An early return here skips the reset below, so the stored presence is kept until
                // a signed-in client is found.
                if (!this.checkClient())
                {
                    return;
                }

                // If presence has not been set we do noting.
                if (this._duringLoginPresence == Availability.None)
                {
                    logMessage("No presence value to take into use.", MessageType.MESSAGE_TRACE);
                    return;
                }

                logMessage("Enforcing a presence[" + this._duringLoginPresence + "] set before client connection.", MessageType.MESSAGE_DEBUG);
                // This runs synchronously on the calling thread, unlike PresenceSet, which runs
                // setPresence on a pool thread.
                this.setPresence(_duringLoginPresence);
            }
            catch (Exception ex)
            {
                logMessage("Failed to set preset presence ex: " + ex.Message, MessageType.MESSAGE_WARNING);
            }

            // Clear the value as we only set during client connection.
            this._duringLoginPresence = Availability.None;
        }

        /// <summary>
        /// Handling of our internal logging information formald for UI consumption.
        /// </summary>
        /// <param name="message">String to log</param>
        /// <param name="type">Logging event type</param>
        private void logMessage(string message, MessageType type)
        {
            // Filter minimum debugging level
            if (this._lyncLoggingLevel <= type)
            {
                // Broadcast to listener log operations.
                new LoggingInvokeHandle(this.logMessageImpl).BeginInvoke(new MLoggingEvent(type, message), null, null);
            }
        }

        #endregion
    }
}
