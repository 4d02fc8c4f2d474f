// Stand-in for an Exchange server: Exchange can't be had, so this small console server answers the EWS operations
// GetFolder and FindItem for mailboxes' calendars from a plain data file (mailbox|start|end|subject a line, times local),
// over HTTP with Basic authentication for the one account given at its start.
namespace ExchangeServer
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: ExchangeServer <loopback address:port> <user> <password> <calendar file>");
                return 2;
            }

            // Only this one account is let in, and only through Basic authentication. Any other
            // credentials get 401 whatever mailbox they ask for, unlike Exchange, which
            // authenticates each mailbox user.
            string account = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + args[0] + "/");
            listener.Start();
            Console.WriteLine("EWS at http://" + args[0] + "/EWS/Exchange.asmx");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    byte[] answer = new byte[0];
                    if (context.Request.Headers["Authorization"] != account)
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Exchange\"");
                        Console.WriteLine("401: wrong account");
                    }
                    else
                    {
                        answer = Encoding.UTF8.GetBytes(Answer(XDocument.Load(context.Request.InputStream), args[3]));
                        context.Response.ContentType = "text/xml; charset=utf-8";
                    }

                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.WriteLine("500: " + e.Message);
                }

                context.Response.Close();
            }
        }

        private static string Answer(XDocument request, string calendarFile)
        {
            XElement operation = request.Descendants(Soap + "Body").Elements().First();
            string mailbox = (string)operation.Descendants(Types + "EmailAddress").First();
            var entries = File.ReadAllLines(calendarFile)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(new[] { '|' }, 4))
                .Where(entry => string.Equals(entry[0].Trim(), mailbox, StringComparison.OrdinalIgnoreCase))
                .Select(entry => new
                {
                    Start = DateTime.Parse(entry[1], CultureInfo.InvariantCulture).ToUniversalTime(),
                    End = DateTime.Parse(entry[2], CultureInfo.InvariantCulture).ToUniversalTime(),
                    Subject = entry[3]
                }).ToList();

            string name = operation.Name.LocalName;
            string code = "NoError";
            string content = string.Empty;
            // A mailbox with no line in the file gets ErrorNonExistentMailbox for every operation.
            // A real Exchange server tells mailboxes apart from their calendar contents, so there
            // an existing mailbox with an empty calendar succeeds.
            if (entries.Count == 0)
            {
                code = "ErrorNonExistentMailbox";
            }
            else if (name == "GetFolder")
            {
                content = "<m:Folders><t:CalendarFolder><t:DisplayName>Calendar</t:DisplayName></t:CalendarFolder></m:Folders>";
            }
            else if (name == "FindItem")
            {
                XElement view = operation.Element(Messages + "CalendarView");
                DateTime start = XmlConvert.ToDateTime((string)view.Attribute("StartDate"), XmlDateTimeSerializationMode.Utc);
                DateTime end = XmlConvert.ToDateTime((string)view.Attribute("EndDate"), XmlDateTimeSerializationMode.Utc);
                var items = entries.Where(e => e.Start < end && e.End > start).OrderBy(e => e.Start).Take((int)view.Attribute("MaxEntriesReturned")).ToList();
                content = "<m:RootFolder TotalItemsInView=\"" + items.Count + "\" IncludesLastItemInRange=\"true\"><t:Items>"
                    + string.Concat(items.Select(e => "<t:CalendarItem><t:Subject>" + SecurityElement.Escape(e.Subject) + "</t:Subject><t:Start>"
                        + XmlConvert.ToString(e.Start, XmlDateTimeSerializationMode.Utc) + "</t:Start><t:End>"
                        + XmlConvert.ToString(e.End, XmlDateTimeSerializationMode.Utc) + "</t:End></t:CalendarItem>"))
                    + "</t:Items></m:RootFolder>";
            }
            else
            {
                // Operations other than GetFolder and FindItem get ErrorInvalidOperation here,
                // though Exchange supports many more.
                code = "ErrorInvalidOperation";
            }

            Console.WriteLine(name + " " + mailbox + ": " + code);
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"" + Soap + "\"><s:Body><m:" + name + "Response xmlns:m=\""
                + Messages + "\" xmlns:t=\"" + Types + "\"><m:ResponseMessages><m:" + name + "ResponseMessage ResponseClass=\""
                + (code == "NoError" ? "Success" : "Error") + "\"><m:ResponseCode>" + code + "</m:ResponseCode>" + content + "</m:"
                + name + "ResponseMessage></m:ResponseMessages></m:" + name + "Response></s:Body></s:Envelope>";
        }
    }
}
