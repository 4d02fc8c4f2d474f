// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model.Conversation): conversations, their participants and modalities.
namespace Microsoft.Lync.Model.Conversation
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Lync.Model.Conversation.AudioVideo;

    public enum ModalityTypes
    {
        AudioVideo,
        InstantMessage
    }

    public enum ModalityState
    {
        Invalid,
        Disconnected,
        Notified,
        Connected
    }

    public enum ModalityDisconnectReason
    {
        None
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        internal ModalityStateChangedEventArgs(ModalityState newState)
        {
            this.NewState = newState;
        }

        public ModalityState NewState { get; private set; }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            this.Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }
    }

    public class Modality
    {
        internal Modality(ModalityState state, ContactEndpoint endpoint)
        {
            this.State = state;
            this.Endpoint = endpoint;
        }

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public ModalityState State { get; private set; }

        public ContactEndpoint Endpoint { get; private set; }

        public IAsyncResult BeginDisconnect(ModalityDisconnectReason reason, AsyncCallback callback, object state)
        {
            // Disconnects at once and runs the callback on the calling thread before returning,
            // whereas the real SDK completes the request later, asynchronously.
            this.SetState(ModalityState.Disconnected);
            return LyncClient.Completed(callback, state);
        }

        internal void SetState(ModalityState state)
        {
            this.State = state;
            var handler = this.ModalityStateChanged;
            if (handler != null)
            {
                handler(this, new ModalityStateChangedEventArgs(state));
            }
        }
    }

    public class InstantMessageModality : Modality
    {
        internal InstantMessageModality(ModalityState state) : base(state, null)
        {
        }
    }

    public class Participant
    {
        internal Participant(Contact contact, bool isSelf, IDictionary<ModalityTypes, Modality> modalities)
        {
            this.Contact = contact;
            this.IsSelf = isSelf;
            this.Modalities = modalities;
        }

        public Contact Contact { get; private set; }
        public bool IsSelf { get; private set; }
        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }
    }

    public class Conversation
    {
        private readonly ConversationManager _manager;

        internal Conversation(ConversationManager manager, Contact self, Contact caller, string endpointUri, bool instantMessaging)
        {
            this._manager = manager;
            var callerEndpoint = new Modality(ModalityState.Notified, new ContactEndpoint(endpointUri, ContactEndpointType.Invalid));
            this.Participants = new List<Participant>
            {
                new Participant(self, true, new Dictionary<ModalityTypes, Modality>()),
                new Participant(caller, false, new Dictionary<ModalityTypes, Modality> { { ModalityTypes.AudioVideo, callerEndpoint } })
            };
            this.Modalities = new Dictionary<ModalityTypes, Modality>
            {
                { ModalityTypes.AudioVideo, new AVModality(this, instantMessaging ? ModalityState.Disconnected : ModalityState.Notified) },
                { ModalityTypes.InstantMessage, new InstantMessageModality(instantMessaging ? ModalityState.Connected : ModalityState.Disconnected) }
            };
        }

        public IList<Participant> Participants { get; private set; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }

        public void End()
        {
            foreach (Modality modality in this.Modalities.Values)
            {
                modality.SetState(ModalityState.Disconnected);
            }

            // Removing the conversation here raises no event, unlike the real manager, which
            // raises ConversationRemoved.
            this._manager.Conversations.Remove(this);
        }
    }

    public class ConversationManager
    {
        private readonly Contact _self;

        internal ConversationManager(Contact self)
        {
            this._self = self;
            this.Conversations = new List<Conversation>();
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        public IList<Conversation> Conversations { get; private set; }

        /// <summary>
        /// Plays the caller's side: rings an audio/video call from the caller through the given endpoint uri.
        /// With instant messaging active the conversation is added first and its audio/video then turns Notified.
        /// </summary>
        public Conversation AddIncomingCall(Contact caller, string endpointUri, bool instantMessaging)
        {
            // The SDK has no such member; here it is the only way a conversation enters
            // Conversations.
            var conversation = new Conversation(this, this._self, caller, endpointUri, instantMessaging);
            this.Conversations.Add(conversation);
            var handler = this.ConversationAdded;
            if (handler != null)
            {
                handler(this, new ConversationManagerEventArgs(conversation));
            }

            if (instantMessaging)
            {
                conversation.Modalities[ModalityTypes.AudioVideo].SetState(ModalityState.Notified);
            }

            return conversation;
        }
    }
}

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public class AVModality : Modality
    {
        internal AVModality(Conversation conversation, ModalityState state) : base(state, null)
        {
            this.Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }
    }
}
