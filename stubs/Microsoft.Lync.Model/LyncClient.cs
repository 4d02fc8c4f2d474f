// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model): the running client, found by its process
// (lync or communicator), with its state held in this process. Only the members that LyncWrapper calls.
namespace Microsoft.Lync.Model
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Lync.Model.Conversation;

    public enum ClientState
    {
        Invalid,
        Uninitialized,
        SignedOut,
        SignedIn,
        SigningOut,
        ShuttingDown
    }

    public class ClientNotFoundException : Exception
    {
        public ClientNotFoundException(string message) : base(message)
        {
        }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        public int StatusCode { get; }
        public ClientState OldState { get; }
        public ClientState NewState { get; }
    }

    public class SignInDelayedEventArgs : EventArgs
    {
        public int StatusCode { get; }
        public TimeSpan EstimatedStartDelay { get; }
    }

    public class CredentialRequestedEventArgs : EventArgs
    {
        public string Type { get; }
        public string UserName { get; }
    }

    public class LyncClient
    {
        private static readonly object _lock = new object();
        private static LyncClient _current;
        private readonly int _processId;
        private bool _gone;

        private LyncClient(int processId)
        {
            this._processId = processId;
            // The self contact has a fixed uri here, whereas the real client's Self stands for the
            // signed-in user.
            this.Self = new Self(new Contact("sip:self@localhost"));
            this.ContactManager = new ContactManager();
            this.ConversationManager = new ConversationManager(this.Self.Contact);
        }

#pragma warning disable 67 // The client here is signed in from its start: these events never come.
        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
        public event EventHandler<SignInDelayedEventArgs> SignInDelayed;
        public event EventHandler<CredentialRequestedEventArgs> CredentialRequested;
#pragma warning restore 67

        public Self Self { get; private set; }
        public ContactManager ContactManager { get; private set; }
        public ConversationManager ConversationManager { get; private set; }

        /// <summary>
        /// SignedIn while the client's process runs, Invalid for good once it is gone.
        /// </summary>
        public ClientState State
        {
            get
            {
                this._gone = this._gone || !ClientProcesses().Any(p => p.Id == this._processId);
                return this._gone ? ClientState.Invalid : ClientState.SignedIn;
            }
        }

        /// <summary>
        /// The client of the running lync or communicator process: the same one while it lives.
        /// </summary>
        public static LyncClient GetClient()
        {
            lock (_lock)
            {
                Process process = ClientProcesses().FirstOrDefault();
                if (process == null)
                {
                    throw new ClientNotFoundException("No Lync client process is running.");
                }

                if (_current == null || _current.State == ClientState.Invalid)
                {
                    _current = new LyncClient(process.Id);
                }

                return _current;
            }
        }

        private static IEnumerable<Process> ClientProcesses()
        {
            return Process.GetProcessesByName("lync").Concat(Process.GetProcessesByName("communicator"));
        }

        internal static IAsyncResult Completed(AsyncCallback callback, object state)
        {
            var done = new TaskCompletionSource<object>(state);
            done.SetResult(null);
            if (callback != null)
            {
                // The callback runs synchronously on the caller's thread before the result is
                // returned.
                callback(done.Task);
            }

            return done.Task;
        }
    }

    public enum PublishableContactInformationType
    {
        Availability,
        ActivityId
    }

    public class Self
    {
        internal Self(Contact contact)
        {
            this.Contact = contact;
        }

        public Contact Contact { get; private set; }

        /// <summary>
        /// Publishes the availability (an int) and the activity id (cleared when none is given) on the self contact, later on
        /// a thread of the client's. An availability of None or Invalid fails the publication: its End throws.
        /// </summary>
        public IAsyncResult BeginPublishContactInformation(IEnumerable<KeyValuePair<PublishableContactInformationType, object>> contactInformation, AsyncCallback callback, object state)
        {
            var values = new Dictionary<ContactInformationType, object> { { ContactInformationType.ActivityId, string.Empty } };
            foreach (var item in contactInformation)
            {
                if (item.Key == PublishableContactInformationType.Availability)
                {
                    values[ContactInformationType.Availability] = (ContactAvailability)(int)item.Value;
                }
                else
                {
                    values[ContactInformationType.ActivityId] = item.Value;
                }
            }

            var done = new TaskCompletionSource<object>(state);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                object availability;
                if (values.TryGetValue(ContactInformationType.Availability, out availability)
                    && (ContactAvailability)availability <= ContactAvailability.None)
                {
                    done.SetException(new ArgumentException("The availability " + availability + " can't be published."));
                }
                else
                {
                    // Publishing only writes to the self contact in this process; the real client
                    // publishes to the server, where other users see it.
                    this.Contact.SetContactInformation(values);
                    done.SetResult(null);
                }

                callback?.Invoke(done.Task);
            });

            return done.Task;
        }

        public void EndPublishContactInformation(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }
    }

    public class ContactManager
    {
        private readonly Dictionary<string, Contact> _contacts = new Dictionary<string, Contact>();

        /// <summary>
        /// Any uri yields a contact: new ones are made on the spot and kept in memory, keyed by the
        /// exact string. The real manager looks the contact up for the signed-in user.
        /// </summary>
        public Contact GetContactByUri(string contactUri)
        {
            lock (this._contacts)
            {
                Contact contact;
                if (!this._contacts.TryGetValue(contactUri, out contact))
                {
                    contact = new Contact(contactUri);
                    this._contacts.Add(contactUri, contact);
                }

                return contact;
            }
        }
    }
}
