// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model): contacts and their information.
namespace Microsoft.Lync.Model
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The same values as LyncWrapper's Availability for the same names.
    /// </summary>
    public enum ContactAvailability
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
        Offline = 18500
    }

    public enum ContactInformationType
    {
        FirstName,
        LastName,
        DisplayName,
        Availability,
        Activity,
        ActivityId,
        ContactEndpoints
    }

    /// <summary>
    /// Kinds of endpoint, a lower value preferred when picking a phone.
    /// </summary>
    public enum ContactEndpointType
    {
        Invalid,
        WorkPhone,
        MobilePhone,
        HomePhone
    }

    public class ContactEndpoint
    {
        public ContactEndpoint(string uri, ContactEndpointType type)
        {
            this.Uri = uri;
            this.Type = type;
        }

        public string Uri { get; private set; }
        public ContactEndpointType Type { get; private set; }
    }

    public class ContactInformationChangedEventArgs : EventArgs
    {
        internal ContactInformationChangedEventArgs(IList<ContactInformationType> changed)
        {
            this.ChangedContactInformation = changed;
        }

        public IList<ContactInformationType> ChangedContactInformation { get; private set; }
    }

    public class Contact
    {
        private readonly Dictionary<ContactInformationType, object> _information = new Dictionary<ContactInformationType, object>
        {
            { ContactInformationType.FirstName, string.Empty },
            { ContactInformationType.LastName, string.Empty },
            { ContactInformationType.DisplayName, string.Empty },
            { ContactInformationType.Activity, string.Empty },
            { ContactInformationType.ActivityId, string.Empty },
            { ContactInformationType.ContactEndpoints, new List<object>() }
        };

        internal Contact(string uri)
        {
            this.Uri = uri;
        }

        public event EventHandler<ContactInformationChangedEventArgs> ContactInformationChanged;

        public string Uri { get; private set; }

        public object GetContactInformation(ContactInformationType type)
        {
            object value;
            return this._information.TryGetValue(type, out value) ? value : null;
        }

        /// <summary>
        /// Plays the client's side: sets the contact's information (endpoints as a List of ContactEndpoint) and tells what changed.
        /// </summary>
        public void SetContactInformation(IDictionary<ContactInformationType, object> information)
        {
            foreach (var item in information)
            {
                this._information[item.Key] = item.Value;
            }

            var handler = this.ContactInformationChanged;
            if (handler != null)
            {
                handler(this, new ContactInformationChangedEventArgs(new List<ContactInformationType>(information.Keys)));
            }
        }
    }
}
