/*
 * Tests drive LyncProxy through its public calls while acting as its LyncListener: every callback
 * becomes one text line in a locked list, and WaitFor polls that list for about ten seconds. The
 * Lync client process is a copy of /bin/sleep named lync, started for real and killed to simulate
 * a crash. StartLync waits until LyncProcessHelper.isProcessRunning sees that process. Tests then
 * change contacts and add incoming calls on the stub LyncClient, and check what the proxy reports
 * and does to the conversations. Dispose uninitializes the proxy, waits until it clears its
 * listener, disposes it and kills the process. LyncPresenceHelperTests checks the availability
 * mapping directly.
 */
namespace Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using LyncWrapper;
    using Microsoft.Lync.Model;
    using Microsoft.Lync.Model.Conversation;
    using Xunit;

    /// <summary>
    /// LyncProxy as its caller uses it, against the stand-in Lync client process. One at a time: they share that process.
    /// </summary>
    public class LyncProxyTests : LyncListener, IDisposable
    {
        /// <summary>
        /// Callbacks arrive on the proxy's threads, so _events is only touched under its lock, and
        /// Events hands out a copy.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        private readonly LyncProxy _proxy = new LyncProxy();
        private Process _lync;

        public LyncProxyTests()
        {
            // The listener is set in the constructor, ahead of any Initialize a test calls, so
            // every callback lands in _events.
            this._proxy.m_LyncListener = this;
        }

        void LyncListener.LyncConnected(bool connected)
        {
            this.Add("LyncConnected " + connected);
        }

        void LyncListener.PresenceChanged(Availability presenceState)
        {
            this.Add("PresenceChanged " + presenceState);
        }

        void LyncListener.CallRequest(ref MParticipant[] participant)
        {
            // A call produces one entry, with its participants joined by ";". Empty names still
            // leave their separating spaces, so a number with no names gives "CallRequest +222"
            // followed by three spaces.
            this.Add(string.Join(";", participant.Select(p => "CallRequest " + p.Number + " " + p.FirstName + " " + p.LastName + " " + p.DisplayName)));
        }

        void LyncListener.Message(string origin, string message, MessageType type)
        {
            // The entry is the MessageType name followed by the text, for example "MESSAGE_WARNING
            // Lync client not available.".
            this.Add(type + " " + message);
        }

        public void Dispose()
        {
            this._proxy.UnInitialize();
            // This waits, for about ten seconds at most, until the proxy clears m_LyncListener
            // (the signal that UnInitializeEndsTheWatcher checks) and only then disposes the
            // proxy. The result of the wait is ignored.
            Wait(() => this._proxy.m_LyncListener == null);
            this._proxy.Dispose();
            this.KillLync();
        }

        [Fact]
        public void ConnectDeliversConnectedAndLogsFilteredByLevel()
        {
            this.StartLync();
            // With the level at debug, the test expects debug lines to arrive and no MESSAGE_TRACE
            // line at all.
            this._proxy.LoggingLevelSet(MessageType.MESSAGE_DEBUG);
            this._proxy.Initialize();

            Assert.True(this.WaitFor("LyncConnected True"));
            Assert.True(this.WaitFor("MESSAGE_DEBUG Connected self presence"));
            Assert.DoesNotContain(this.Events(), e => e.StartsWith("MESSAGE_TRACE"));
        }

        [Fact]
        public void PresenceSetBeforeClientIsEnforcedAndLaterSetsComeBack()
        {
            // The proxy is initialized before the client process exists. The presence set now is
            // only warned about at first, and the test expects it to be published once the client
            // connects.
            this._proxy.Initialize();
            this._proxy.PresenceSet(Availability.InMeeting);
            Assert.True(this.WaitFor("MESSAGE_WARNING Lync client not available."));

            this.StartLync();
            Assert.True(this.WaitFor("LyncConnected True"));
            Assert.True(this.WaitFor("PresenceChanged InMeeting"));

            this._proxy.PresenceSet(Availability.InCall);
            Assert.True(this.WaitFor("PresenceChanged InCall"));
            this._proxy.PresenceSet(Availability.DoNotDisturb);
            Assert.True(this.WaitFor("PresenceChanged DoNotDisturb"));
            // The stub's own contact holds the last availability that the proxy published.
            Assert.Equal(ContactAvailability.DoNotDisturb, LyncClient.GetClient().Self.Contact.GetContactInformation(ContactInformationType.Availability));

            // A publication that the client fails is logged, and later ones still come back.
            this._proxy.PresenceSet(Availability.Invalid);
            Assert.True(this.WaitFor("MESSAGE_ERROR Exception while setting presence: The availability Invalid can't be published."));
            this._proxy.PresenceSet(Availability.Away);
            Assert.True(this.WaitFor("PresenceChanged Away"));
        }

        [Fact]
        public void PresenceChangedInClientIsDelivered()
        {
            LyncClient client = this.Connect();

            client.Self.Contact.SetContactInformation(new Dictionary<ContactInformationType, object> { { ContactInformationType.Availability, ContactAvailability.Away } });

            Assert.True(this.WaitFor("PresenceChanged Away"));
        }

        [Fact]
        public void PhoneCallIsEndedAndRequested()
        {
            LyncClient client = this.Connect();
            Contact alice = client.ContactManager.GetContactByUri("sip:alice@example.com");
            alice.SetContactInformation(new Dictionary<ContactInformationType, object>
            {
                { ContactInformationType.FirstName, "Alice" },
                { ContactInformationType.LastName, "Smith" },
                { ContactInformationType.DisplayName, "Alice S" }
            });

            // The test expects "%23" to come out as "#", with the "TEL:" prefix and the
            // phone-context parameter dropped. The request therefore reads "+35840#123" followed
            // by Alice's three names, and the call is expected to be removed with its audio
            // disconnected.
            Conversation call = client.ConversationManager.AddIncomingCall(alice, "TEL:+35840%23123;phone-context=example.com", false);

            Assert.True(this.WaitFor("CallRequest +35840#123 Alice Smith Alice S"));
            Assert.DoesNotContain(call, client.ConversationManager.Conversations);
            Assert.Equal(ModalityState.Disconnected, call.Modalities[ModalityTypes.AudioVideo].State);

            // Making an observer leaves the priority of the thread that makes it.
            new LyncObserverThread(this._proxy, new ConcurrentQueue<LyncObserverData>(), new AutoResetEvent(false));
            Assert.Equal(ThreadPriority.Normal, Thread.CurrentThread.Priority);
        }

        [Fact]
        public void LyncCallTakesWorkPhoneOnlyInForcedPresenceAndKeepsInstantMessaging()
        {
            // Busy is the only presence in which calls are forced.
            this._proxy.SetForceCallPresences(new[] { Availability.Busy });
            LyncClient client = this.Connect();
            Contact bob = client.ContactManager.GetContactByUri("sip:bob@example.com");
            bob.SetContactInformation(new Dictionary<ContactInformationType, object>
            {
                { ContactInformationType.Availability, ContactAvailability.Busy },
                { ContactInformationType.ContactEndpoints, new List<object> { new ContactEndpoint("sip:bob@example.com", ContactEndpointType.Invalid), new ContactEndpoint("tel:+111", ContactEndpointType.MobilePhone), new ContactEndpoint("tel:+222", ContactEndpointType.WorkPhone), new ContactEndpoint("tel:+333", ContactEndpointType.HomePhone) } }
            });

            // For this call the test expects the conversation to stay, with audio disconnected but
            // instant messaging connected.
            Conversation call = client.ConversationManager.AddIncomingCall(bob, "sip:bob@example.com", true);

            Assert.True(this.WaitFor("CallRequest +222   "));
            Assert.Contains(call, client.ConversationManager.Conversations);
            Assert.Equal(ModalityState.Disconnected, call.Modalities[ModalityTypes.AudioVideo].State);
            Assert.Equal(ModalityState.Connected, call.Modalities[ModalityTypes.InstantMessage].State);

            // Free is not a forced presence, and the sip address holds no number. This call is
            // only logged, and Assert.Single checks that no second request follows.
            bob.SetContactInformation(new Dictionary<ContactInformationType, object> { { ContactInformationType.Availability, ContactAvailability.Free } });
            client.ConversationManager.AddIncomingCall(bob, "sip:bob@example.com", false);

            Assert.True(this.WaitFor("MESSAGE_INFO Failed to get number for call: sip:bob@example.com / sip:bob@example.com"));
            Assert.Single(this.Events(), e => e.StartsWith("CallRequest"));
        }

        [Fact]
        public void CrashOfClientProcessIsWatched()
        {
            this.Connect();

            // Killing the process stands in for a client crash.
            this.KillLync();
            Assert.True(this.WaitFor("LyncConnected False"));

            this.StartLync();
            // Entries repeat across restarts, so the test counts them: a second "LyncConnected
            // True" marks the reconnection.
            Assert.True(Wait(() => this.Events().Count(e => e == "LyncConnected True") == 2));

            // A call that wakes the watcher just after the process dies does not lose the report.
            LyncClient client = LyncClient.GetClient();
            this.KillLync();
            client.ConversationManager.AddIncomingCall(client.ContactManager.GetContactByUri("sip:alice@example.com"), "tel:+123", false);
            // The report still arrives despite the call that the old client raises right after the
            // kill. After the third start the count of False entries stays at 2, so none was
            // reported twice.
            Assert.True(Wait(() => this.Events().Count(e => e == "LyncConnected False") == 2));

            this.StartLync();
            Assert.True(Wait(() => this.Events().Count(e => e == "LyncConnected True") == 3));
            LyncClient.GetClient().ConversationManager.AddIncomingCall(client.ContactManager.GetContactByUri("sip:alice@example.com"), "tel:+456", false);
            Assert.True(this.WaitFor("CallRequest +456   "));
            Assert.Equal(2, this.Events().Count(e => e == "LyncConnected False"));
        }

        [Fact]
        public void UnInitializeEndsTheWatcher()
        {
            this.Connect();

            this._proxy.UnInitialize();

            Assert.True(Wait(() => this._proxy.m_LyncListener == null));
        }

        private static bool Wait(Func<bool> condition)
        {
            // 100 checks, 100 ms apart, give about ten seconds.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            return condition();
        }

        private LyncClient Connect()
        {
            this.StartLync();
            this._proxy.Initialize();
            Assert.True(this.WaitFor("LyncConnected True"));
            return LyncClient.GetClient();
        }

        private void StartLync()
        {
            // As stubs/Microsoft.Lync.Model/start-lync.sh does; Mono names its own children by what it started, so not through the script.
            string lync = Path.Combine(Path.GetTempPath(), "lync-stand-in", "lync");
            if (!File.Exists(lync))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lync));
                File.Copy("/bin/sleep", lync);
            }

            this._lync = Process.Start(new ProcessStartInfo(lync, "infinity") { UseShellExecute = false });
            Assert.True(Wait(LyncProcessHelper.isProcessRunning));
        }

        private void KillLync()
        {
            if (this._lync != null && !this._lync.HasExited)
            {
                this._lync.Kill();
                // WaitForExit makes sure the process is gone before the next StartLync or
                // assertion.
                this._lync.WaitForExit();
            }
        }

        private void Add(string entry)
        {
            lock (this._events)
            {
                this._events.Add(entry);
            }
        }

        private List<string> Events()
        {
            lock (this._events)
            {
                return new List<string>(this._events);
            }
        }

        private bool WaitFor(string entry)
        {
            return Wait(() => this.Events().Contains(entry));
        }
    }

    public class LyncPresenceHelperTests
    {
        [Fact]
        public void ClientPresenceMapping()
        {
            // The activity outranks the base availability: "on-the-phone" gives InCall even when
            // Free, and "in-a-meeting" gives InMeeting when Busy. Away with the activity "Away"
            // gives AutomaticAway, Away with an empty activity gives plain Away, and a null
            // activity leaves the plain mapping.
            Assert.Equal(Availability.InCall, LyncPresenceHelper.convertToAvailability(ContactAvailability.Free, "on-the-phone"));
            Assert.Equal(Availability.InMeeting, LyncPresenceHelper.convertToAvailability(ContactAvailability.Busy, "in-a-meeting"));
            Assert.Equal(Availability.AutomaticAway, LyncPresenceHelper.convertToAvailability(ContactAvailability.Away, "Away"));
            Assert.Equal(Availability.Away, LyncPresenceHelper.convertToAvailability(ContactAvailability.Away, string.Empty));
            Assert.Equal(Availability.TemporarilyAway, LyncPresenceHelper.convertToAvailability(ContactAvailability.TemporarilyAway, null));
            Assert.Equal(Availability.Invalid, LyncPresenceHelper.convertToAvailability(ContactAvailability.Invalid, null));
            Assert.Equal(Availability.None, LyncPresenceHelper.convertToAvailability(ContactAvailability.None, null));
        }
    }
}
