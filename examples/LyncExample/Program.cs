/*
 * Drives LyncProxy end to end as its listener. Main registers this object, sets logging, the
 * forced-call presences and a presence, and then calls Initialize. It waits up to ten seconds for
 * a true LyncConnected, then rings two incoming calls through the Microsoft.Lync.Model client. It
 * then waits up to ten more seconds for two CallRequest callbacks. Exit code 0 means both calls
 * were reported and 1 means either wait ran out; shutdown calls UnInitialize before Dispose.
 */
namespace LyncExample
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using LyncWrapper;
    using Microsoft.Lync.Model;

    /// <summary>
    /// The caller's part: listens to LyncProxy while the stand-in Lync client (stubs/Microsoft.Lync.Model/start-lync.sh) rings two calls.
    /// </summary>
    public class Program : LyncListener
    {
        /// <summary>
        /// Set by the first LyncConnected(true). The calls are rung only after it is set, and a
        /// false report leaves it unset.
        /// </summary>
        private readonly ManualResetEvent _connected = new ManualResetEvent(false);
        private readonly CountdownEvent _calls = new CountdownEvent(2);

        public void LyncConnected(bool connected)
        {
            Console.WriteLine("LyncConnected " + connected);
            if (connected)
            {
                this._connected.Set();
            }
        }

        public void PresenceChanged(Availability presenceState)
        {
            Console.WriteLine("PresenceChanged " + presenceState);
        }

        public void CallRequest(ref MParticipant[] participant)
        {
            foreach (MParticipant p in participant)
            {
                Console.WriteLine("CallRequest " + p.Number + " " + p.FirstName + " " + p.LastName + " (" + p.DisplayName + ")");
            }

            // One signal per call request, however many participants it lists, so two requests
            // bring the count to zero.
            this._calls.Signal();
        }

        public void Message(string origin, string message, MessageType type)
        {
            Console.WriteLine(type + " " + origin + ": " + message);
        }

        public static int Main()
        {
            var program = new Program();
            var proxy = new LyncProxy();
            proxy.m_LyncListener = program;
            proxy.LoggingLevelSet(MessageType.MESSAGE_INFO);
            proxy.SetForceCallPresences(new[] { Availability.Busy, Availability.Away });
            proxy.PresenceSet(Availability.InMeeting);
            proxy.Initialize();

            // False after 10000 ms without a connected report: the calls are skipped, and Main
            // ends with the timeout message and exit code 1.
            bool ok = program._connected.WaitOne(10000);
            if (ok)
            {
                // The other side: a phone call, then a Lync-to-Lync call from a busy contact with phone numbers.
                LyncClient client = LyncClient.GetClient();
                Contact alice = client.ContactManager.GetContactByUri("sip:alice@example.com");
                alice.SetContactInformation(new Dictionary<ContactInformationType, object>
                {
                    { ContactInformationType.FirstName, "Alice" },
                    { ContactInformationType.LastName, "Smith" },
                    { ContactInformationType.DisplayName, "Alice Smith" }
                });
                // With instant messaging false, the conversation is added with its audio/video
                // already Notified.
                client.ConversationManager.AddIncomingCall(alice, "tel:+358401234567;phone-context=example.com", false);

                Contact bob = client.ContactManager.GetContactByUri("sip:bob@example.com");
                bob.SetContactInformation(new Dictionary<ContactInformationType, object>
                {
                    { ContactInformationType.DisplayName, "Bob Jones" },
                    { ContactInformationType.Availability, ContactAvailability.Busy },
                    { ContactInformationType.ContactEndpoints, new List<object> { new ContactEndpoint("tel:+35850765%23432", ContactEndpointType.MobilePhone), new ContactEndpoint("tel:+3589876543", ContactEndpointType.WorkPhone) } }
                });
                // With true, the conversation is added with instant messaging Connected and
                // audio/video Disconnected. The audio/video turns Notified only after the
                // ConversationAdded handlers have run.
                client.ConversationManager.AddIncomingCall(bob, "sip:bob@example.com", true);

                ok = program._calls.Wait(10000);
            }

            Console.WriteLine(ok ? "Done." : "Timed out: is the stand-in Lync client running?");
            proxy.UnInitialize();

            // The watcher thread lets go of the listener as its last step: only then may the proxy be disposed.
            while (proxy.m_LyncListener != null)
            {
                Thread.Sleep(100);
            }

            proxy.Dispose();
            return ok ? 0 : 1;
        }
    }
}
