/*
 * Watches for Lync conversations with an incoming audio/video call and works out a phone number
 * for the remote party. It then ends or disconnects the audio part and hands the result to a
 * consumer through a shared ConcurrentQueue paired with an AutoResetEvent. A new conversation is
 * handled at once if its audio/video modality is already Notified (ringing). Otherwise the
 * observer subscribes to state changes and handles the conversation when it reaches Notified.
 * Every batch of records queued by one handler is followed by a single Set on the event, so the
 * consumer wakes once per batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Lync.Model;
using System.Collections.Concurrent;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace LyncWrapper
{
    /// <summary>
    /// The value of act decides which fields are filled: Call uses number, uri and the name fields,
    /// and Log uses logtext and loglevel.
    /// </summary>
    public class LyncObserverData
    {
        public LyncObserverAction act;

        public String number;
        public String uri;
        public String firstName;
        public String lastName;
        public String displayName;

        public String logtext;
        public MessageType loglevel;
    }

    public class LyncObserverThread
    {
        /// <summary>
        /// A URI containing this character is treated as a SIP-style address rather than a phone
        /// number.
        /// </summary>
        private const String constAt_ = "@";

        private LyncProxy proxy_;
        private ConcurrentQueue<LyncObserverData> sq_;
        private List<Availability> callPresencesList_ = new List<Availability>();
        private AutoResetEvent signal_;

        public LyncObserverThread(LyncProxy proxy, ConcurrentQueue<LyncObserverData> sq, AutoResetEvent signal)
        {
            this.proxy_ = proxy;
            this.sq_ = sq;
            this.signal_ = signal;
            // The proxy's list reference is stored, replacing the empty list from the field
            // initializer, so presence checks read the proxy's own list instance.
            this.callPresencesList_ = proxy_._forceCallPresencesList;
        }

        /// <summary>
        /// Start only raises the priority of the calling thread and Stop does nothing. The real
        /// work happens in the event handlers below when Lync raises them.
        /// </summary>
        public void Start()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
        }

        public void Stop()
        {        
        }

        public void LyncObserverThread_ConversationAddedObserver(object sender, ConversationManagerEventArgs e)
        {
            // Exceptions from handling are turned into FATAL log records, so they do not propagate
            // back to the event source.
            if (e.Conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Notified)
            {
                try
                {
                    handleConversation(e.Conversation);
                }
                catch (Exception ex)
                {
                    LyncObserverData lg = new LyncObserverData();
                    lg.act = LyncObserverAction.Log;
                    lg.logtext = "Failed to start handling call ex: " + ex.Message;
                    lg.loglevel = MessageType.MESSAGE_FATAL;
                    sq_.Enqueue(lg);
                    signal_.Set();
                }
            }
            else
            {
                //we are withholding handling conversations until we know the modality is ringing, then we will handle it
                e.Conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged += LyncObserverThread_ModalityStateChanged;
            }
        }

        public void LyncObserverThread_ModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            AVModality avModality = sender as AVModality;
            
            if (null != avModality)
            {
                // Both the modality's current State and the event's NewState are checked, and
                // either one being Notified is enough to trigger handling.
                if ((avModality.State == ModalityState.Notified) || (e.NewState == ModalityState.Notified))
                {
                    try
                    {
                        handleConversation(avModality.Conversation);
                    }
                    catch (Exception ex)
                    {
                        LyncObserverData lg = new LyncObserverData();
                        lg.act = LyncObserverAction.Log;
                        lg.logtext = "Failed to start handling call when modified ex: " + ex.Message;
                        lg.loglevel = MessageType.MESSAGE_FATAL;
                        sq_.Enqueue(lg);
                        signal_.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Conversations with three or more participants are ignored without a log record. With two
        /// participants, the one that is not self is used.
        /// </summary>
        private void handleConversation(Conversation c)
        {
            IList<Participant> parts = c.Participants;
            //we only deal with 1 to 1 calls
            if (parts.Count < 3)
            {
                //find first not self
                Participant p0 = parts[0];
                if (p0.IsSelf)
                {
                    p0 = parts[1];
                }
                // This is the remote participant's audio/video endpoint URI, and it is tried first
                // as the number source.
                ContactEndpoint contactEndpoint = p0.Modalities[ModalityTypes.AudioVideo].Endpoint;
                string number = String.Empty;
                String myEndpointID = contactEndpoint.Uri;
                var theirContactUri = p0.Contact.Uri;
                String fName = p0.Contact.GetContactInformation(ContactInformationType.FirstName) as String;
                String lName = p0.Contact.GetContactInformation(ContactInformationType.LastName) as String;
                String dName = p0.Contact.GetContactInformation(ContactInformationType.DisplayName) as String;

                // The number comes from the first source without "@": the endpoint URI, then the
                // contact URI, and finally a presence-gated search of the contact's endpoints. For
                // example, an endpoint of "tel:+15551234" is used directly.
                if (!(myEndpointID.Contains(constAt_)))
                {
                    number = myEndpointID;
                }
                else if (!(theirContactUri.Contains(constAt_)))
                {
                    number = theirContactUri;
                }
                else
                {
                    //use presence-based phone #
                    ContactAvailability ca = ContactAvailability.None;
                    String activity = string.Empty;

                    // If no availability is returned, ca stays None and activity stays empty.
                    // resolvePhoneNumber then runs only if the configured list maps that case.
                    object oContactAvailability = p0.Contact.GetContactInformation(ContactInformationType.Availability);
                    if (null != oContactAvailability)
                    {
                        ca = (ContactAvailability)oContactAvailability;
                        activity = p0.Contact.GetContactInformation(ContactInformationType.Activity) as String;
                    }

                    if (needsPhoneResolving(ca, activity))
                    {
                        number = resolvePhoneNumber(p0.Contact);
                    }
                }

                // Trace for "TEL:+15551234;phone-context=x": the text up to ";" is
                // "TEL:+15551234", lowercasing gives "tel:+15551234", and dropping "tel:" gives
                // "+15551234". Because the check is loc > 0, a ";" at index 0 is not cut, and an
                // empty number gives -1 and stays empty.
                string number2 = number;
                int loc = number.IndexOf(";");
                if (loc > 0)
                {
                    number2 = number.Substring(0, loc);
                }

                number2 = number2.ToLower().Replace("tel:", "");
                number2 = number2.Replace("%23", "#");

                // A number that is empty or only whitespace produces only an INFO log record and
                // leaves the conversation untouched.
                if (!String.IsNullOrEmpty(number2.Trim()))
                {
                    bool bClose = false;
                    String ccError = string.Empty;

                    InstantMessageModality im = c.Modalities[ModalityTypes.InstantMessage] as InstantMessageModality;
                    ModalityState imState = ModalityState.Invalid;
                    if (null != im)
                    {
                        imState = im.State;
                    }
                    // If IM is missing, Disconnected or Invalid, the whole conversation is ended.
                    // Otherwise only the audio/video part is disconnected, so the IM session stays
                    // open.
                    if (!isModalityActive(imState))
                    {
                        // An exception from End is not caught here. It reaches the calling
                        // handler, which logs it as fatal, and no Call record is queued.
                        c.End();
                    }
                    else
                    {
                        try
                        {
                            //close the av session
                            c.Modalities[ModalityTypes.AudioVideo].BeginDisconnect(ModalityDisconnectReason.None, null, null);
                        }
                        catch (Exception ex)
                        {
                            // A disconnect failure does not stop the Call record. It adds a
                            // WARNING log record after it instead.
                            bClose = true;
                            ccError = ex.Message;
                        }
                    }

                    LyncObserverData lo = new LyncObserverData();
                    lo.act = LyncObserverAction.Call;
                    lo.number = number2;
                    lo.uri = theirContactUri;
                    lo.firstName = fName;
                    lo.lastName = lName;
                    lo.displayName = dName;
                    sq_.Enqueue(lo);

                    if (bClose)
                    {
                        LyncObserverData lg = new LyncObserverData();
                        lg.act = LyncObserverAction.Log;
                        lg.logtext = "Failed to close call: " + myEndpointID + " / " + theirContactUri + " error: " + ccError;
                        lg.loglevel = MessageType.MESSAGE_WARNING;
                        sq_.Enqueue(lg);
                    }
                    signal_.Set();
                }
                else
                {
                    LyncObserverData lg = new LyncObserverData();
                    lg.act = LyncObserverAction.Log;
                    lg.logtext = "Failed to get number for call: " + myEndpointID + " / " + theirContactUri;
                    lg.loglevel = MessageType.MESSAGE_INFO;
                    sq_.Enqueue(lg);
                    signal_.Set();
                }
            }
        }

        /// <summary>
        /// Only Disconnected and Invalid count as inactive. Every other state, including Notified,
        /// counts as active.
        /// </summary>
        private static Boolean isModalityActive(ModalityState state)
        {
            bool rslt = false;
            switch (state)
            {
                case ModalityState.Disconnected:
                case ModalityState.Invalid:
                    rslt = false;
                    break;
                default:
                    rslt = true;
                    break;
            }
            return rslt;
        }

        /// <summary>
        /// AutomaticAway also matches when the list holds Away, so configuring Away covers both.
        /// Any exception is swallowed and gives false.
        /// </summary>
        private bool needsPhoneResolving(ContactAvailability avail, string activityid)
        {
            bool rslt = false;
            try
            {
                Availability ourAvail = LyncPresenceHelper.convertToAvailability(avail, activityid);
                if (callPresencesList_.Contains(ourAvail)
                    || ((ourAvail == Availability.AutomaticAway) && callPresencesList_.Contains(Availability.Away)))
                {
                    rslt = true;
                }
            }
            catch (Exception)
            {
            }
            return rslt;
        }

        /// <summary>
        /// Among endpoints with a non-empty URI that lacks "@", this keeps the one with the
        /// smallest ContactEndpointType value, replacing the choice only when a later endpoint's
        /// type is smaller. It stops as soon as WorkPhone is chosen, even if a smaller type
        /// follows. If nothing qualifies, it returns an empty string. A failed cast or lookup is
        /// logged as an ERROR record.
        /// </summary>
        private string resolvePhoneNumber(Contact contact)
        {
            string rslt = String.Empty;
            try
            {

                ContactEndpointType min = ContactEndpointType.Invalid;
                List<Object> gcil = (List<Object>)contact.GetContactInformation(ContactInformationType.ContactEndpoints);

                for (int index = 0; index < gcil.Count; index++)
                {
                    ContactEndpoint ce = ((ContactEndpoint)gcil[index]);
                    if ((!String.IsNullOrEmpty(ce.Uri)) && ((min == ContactEndpointType.Invalid) || (ce.Type < min)))
                    {
                        if (!(ce.Uri.Contains(constAt_)))
                        {
                            min = ce.Type;
                            rslt = ce.Uri;

                            if (min == ContactEndpointType.WorkPhone)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LyncObserverData lg = new LyncObserverData();
                lg.act = LyncObserverAction.Log;
                lg.logtext = "Failed to acquire phones for contact ex: " + ex.Message;
                lg.loglevel = MessageType.MESSAGE_ERROR;
                sq_.Enqueue(lg);
                signal_.Set();
            }
            return rslt;
        }
    }
}
