// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices): a small replacement with only the members that
// ManagedAdapter uses. It posts EWS SOAP requests over HTTP with Basic authentication and reads their responses.
namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
}

namespace Microsoft.Exchange.WebServices.Data
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using System.Xml.Linq;
    using Microsoft.Exchange.WebServices.Autodiscover;

    public enum ExchangeVersion
    {
        Exchange2010
    }

    [Flags]
    public enum TraceFlags : long
    {
        EwsRequest = 1,
        EwsResponse = 2
    }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public class WebCredentials
    {
        public WebCredentials(string username, string password)
        {
            this.Username = username;
            this.Password = password;
        }

        internal string Username { get; private set; }
        internal string Password { get; private set; }
    }

    public class ExchangeService
    {
        internal static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        private readonly ExchangeVersion _version;

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            this._version = requestedServerVersion;
        }

        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public ITraceListener TraceListener { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool TraceEnabled { get; set; }

        /// <summary>
        /// Asks the autodiscover address of the email's domain for the EWS URL; a redirect is followed only when the callback accepts it.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            // Only this one address is tried. The real API also tries other autodiscover addresses
            // of the domain before giving up.
            string address = "https://" + emailAddress.Substring(emailAddress.IndexOf('@') + 1) + "/autodiscover/autodiscover.xml";
            string request = "<Autodiscover xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006\"><Request><EMailAddress>"
                + SecurityElement.Escape(emailAddress)
                + "</EMailAddress><AcceptableResponseSchema>http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a</AcceptableResponseSchema></Request></Autodiscover>";
            for (int hops = 0; hops < 10; hops++)
            {
                using (HttpWebResponse response = this.Post(new Uri(address), request))
                {
                    if ((int)response.StatusCode / 100 != 3)
                    {
                        XDocument answer = XDocument.Load(response.GetResponseStream());
                        this.Url = new Uri(answer.Descendants().First(e => e.Name.LocalName == "EwsUrl").Value);
                        return;
                    }

                    address = response.Headers[HttpResponseHeader.Location];
                    if (!validateRedirectionUrlCallback(address))
                    {
                        throw new InvalidOperationException("Autodiscover redirection to " + address + " was refused.");
                    }
                }
            }

            throw new InvalidOperationException("Autodiscover redirected too often.");
        }

        /// <summary>
        /// Posts one EWS operation to Url and returns the response, which must say NoError.
        /// </summary>
        internal XDocument Send(string operation)
        {
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\""
                + Types + "\" xmlns:m=\"" + Messages + "\"><soap:Header><t:RequestServerVersion Version=\"" + this._version
                + "\" /></soap:Header><soap:Body>" + operation + "</soap:Body></soap:Envelope>";
            this.Trace(TraceFlags.EwsRequest, request);

            string xml;
            using (HttpWebResponse response = this.Post(this.Url, request))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                xml = reader.ReadToEnd();
            }

            this.Trace(TraceFlags.EwsResponse, xml);
            XDocument answer = XDocument.Parse(xml);
            string code = answer.Descendants(Messages + "ResponseCode").First().Value;
            if (code != "NoError")
            {
                // Error codes raise InvalidOperationException here, where the real API throws
                // ServiceResponseException.
                throw new InvalidOperationException("The request failed: " + code);
            }

            return answer;
        }

        private HttpWebResponse Post(Uri url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.AllowAutoRedirect = false;
            if (this.Credentials != null)
            {
                string account = this.Credentials.Username + ":" + this.Credentials.Password;
                // Credentials go out as Basic authentication on every request, before any
                // challenge. The real WebCredentials wraps a NetworkCredential and leaves the
                // scheme to the HTTP stack and the server.
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account));
            }

            byte[] content = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(content, 0, content.Length);
            }

            return (HttpWebResponse)request.GetResponse();
        }

        private void Trace(TraceFlags flag, string xml)
        {
            if (this.TraceEnabled && this.TraceListener != null && (this.TraceFlags & flag) == flag)
            {
                this.TraceListener.Trace(flag.ToString(), xml);
            }
        }
    }
}
