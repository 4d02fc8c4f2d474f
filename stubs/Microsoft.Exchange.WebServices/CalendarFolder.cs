// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices): a mailbox's calendar and its appointments,
// read with the EWS operations GetFolder and FindItem.
namespace Microsoft.Exchange.WebServices.Data
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Security;
    using System.Xml;
    using System.Xml.Linq;

    public enum WellKnownFolderName
    {
        Calendar
    }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName, string mailbox)
        {
            this.FolderName = folderName;
            this.Mailbox = mailbox;
        }

        internal WellKnownFolderName FolderName { get; private set; }
        internal string Mailbox { get; private set; }

        internal string ToXml()
        {
            return "<t:DistinguishedFolderId Id=\"" + this.FolderName.ToString().ToLowerInvariant() + "\"><t:Mailbox><t:EmailAddress>"
                + SecurityElement.Escape(this.Mailbox) + "</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId>";
        }
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate, int maxItemsReturned)
        {
            this.StartDate = startDate;
            this.EndDate = endDate;
            this.MaxItemsReturned = maxItemsReturned;
        }

        internal DateTime StartDate { get; private set; }
        internal DateTime EndDate { get; private set; }
        internal int MaxItemsReturned { get; private set; }
    }

    public class Appointment
    {
        public string Subject { get; internal set; }
        public DateTime Start { get; internal set; }
        public DateTime End { get; internal set; }
    }

    public class FindItemsResults<TItem>
    {
        internal FindItemsResults(IList<TItem> items)
        {
            this.Items = new Collection<TItem>(items);
        }

        /// <summary>
        /// Only Items is kept. The real results also carry counts and paging values such as
        /// TotalCount and MoreAvailable.
        /// </summary>
        public Collection<TItem> Items { get; private set; }
    }

    public class CalendarFolder
    {
        private readonly ExchangeService _service;
        private readonly FolderId _id;

        private CalendarFolder(ExchangeService service, FolderId id)
        {
            this._service = service;
            this._id = id;
        }

        /// <summary>
        /// The GetFolder answer is only checked for NoError by Send and then dropped. The real Bind
        /// returns a folder with its properties loaded.
        /// </summary>
        public static CalendarFolder Bind(ExchangeService service, FolderId id)
        {
            service.Send("<m:GetFolder><m:FolderShape><t:BaseShape>IdOnly</t:BaseShape></m:FolderShape><m:FolderIds>" + id.ToXml() + "</m:FolderIds></m:GetFolder>");
            return new CalendarFolder(service, id);
        }

        public FindItemsResults<Appointment> FindAppointments(CalendarView view)
        {
            XDocument answer = this._service.Send("<m:FindItem Traversal=\"Shallow\"><m:ItemShape><t:BaseShape>Default</t:BaseShape></m:ItemShape><m:CalendarView MaxEntriesReturned=\""
                + view.MaxItemsReturned + "\" StartDate=\"" + XmlConvert.ToString(view.StartDate, XmlDateTimeSerializationMode.Utc)
                + "\" EndDate=\"" + XmlConvert.ToString(view.EndDate, XmlDateTimeSerializationMode.Utc) + "\" /><m:ParentFolderIds>"
                + this._id.ToXml() + "</m:ParentFolderIds></m:FindItem>");
            XNamespace t = ExchangeService.Types;
            return new FindItemsResults<Appointment>(answer.Descendants(t + "CalendarItem").Select(item => new Appointment
            {
                Subject = (string)item.Element(t + "Subject"),
                Start = XmlConvert.ToDateTime((string)item.Element(t + "Start"), XmlDateTimeSerializationMode.Local),
                End = XmlConvert.ToDateTime((string)item.Element(t + "End"), XmlDateTimeSerializationMode.Local)
            }).ToList());
        }
    }
}
