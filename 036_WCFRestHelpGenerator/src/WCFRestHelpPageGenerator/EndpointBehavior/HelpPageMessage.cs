/*
 * A WCF Message whose body is a fixed HTML page, with no envelope version and an HTTP 200 response
 * whose content type is text/html. The constructor sets up the headers and the response property.
 * WCF later calls OnWriteBodyContents, which parses the stored HTML with HtmlAgilityPack and
 * writes it back out under a single html element.
 */
using System;
using System.ServiceModel.Channels;
using System.Xml;
using System.ServiceModel.Description;
using HtmlAgilityPack;
using System.Net;

namespace WCFRestHelpPageGenerator.EndpointBehavior
{
    class HelpPageMessage : Message
    {
        MessageHeaders headers;
        MessageProperties properties;
        ServiceEndpoint endpoint;
        string HtmlToReturn { get; }

        public HelpPageMessage(ServiceEndpoint endpoint, string htmlToReturn)
        {
            // Headers use MessageVersion.None, the same version the Version property reports, so
            // the reply carries no envelope.
            headers = new MessageHeaders(MessageVersion.None);
            properties = InitializeMessageProperties();
            this.endpoint = endpoint;
            this.HtmlToReturn = htmlToReturn;
        }

        public override MessageHeaders Headers
        {
            get
            {
                return headers;
            }
        }

        public override MessageProperties Properties
        {
            get
            {
                return properties;
            }
        }

        public override MessageVersion Version
        {
            get
            {
                return MessageVersion.None;
            }
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            string htmlToReturn = this.HtmlToReturn;

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(htmlToReturn);

            // Only the inner HTML of head and body is copied, as raw unescaped text inside one
            // html element, so the head and body tags are dropped:
            // <html><head><title>T</title></head><body>x</body></html> comes out as
            // <html><title>T</title>x</html>.
            writer.WriteStartElement("html");
            HtmlNode head = doc.DocumentNode.SelectSingleNode("/html/head");
            HtmlNode body = doc.DocumentNode.SelectSingleNode("/html/body");

            writer.WriteRaw(head.InnerHtml);
            writer.WriteRaw(body.InnerHtml);
            writer.WriteEndElement();
        }

        MessageProperties InitializeMessageProperties()
        {
            MessageProperties messageProperties = new MessageProperties();

            HttpResponseMessageProperty httpResponseMessageProperty = new HttpResponseMessageProperty();
            httpResponseMessageProperty.StatusCode = System.Net.HttpStatusCode.OK;
            httpResponseMessageProperty.Headers[HttpResponseHeader.ContentType] = "text/html";
            messageProperties.Add(HttpResponseMessageProperty.Name, httpResponseMessageProperty);

            return messageProperties;
        }
    }
}
