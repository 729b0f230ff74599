/*
 * Serves reads by running an XSLT stylesheet over an XML list store and returning the transformed
 * XML, while the other operations only set status codes or remove metadata. Read calls ReadXslt
 * and ReadXmlList, and both resolve the list store from the first URI segment through
 * GetXmlListUri. ReadXslt finds the stylesheet address in that store's RDF metadata and fetches it
 * over HTTP. That fetch is checked by a process-wide ServicePointManager callback that accepts
 * only certificates with no policy errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Web;
using System.Text;
using System.Xml.Linq;
using System.Xml.Xsl;
using VDS.RDF;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE;
using Graph = VDS.RDF.Graph;

namespace SyleRo.Seldavex.DataSpaceEngines.XsltDSE
{
    public class XsltDataSpaceEngine : AbstractDataSpaceEngine
    {
        #region IDataSpaceEngine Members


        /// <summary>
        /// Stores nothing and always returns null. When a WCF operation context exists it answers
        /// 200 with an empty body; otherwise it sets nothing.
        /// </summary>
        public override Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            if (WebOperationContext.Current != null)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = "OK";
            }
            return null;
        }

        /// <summary>
        /// Stores nothing and echoes the request body back as the response. The 201 status is set
        /// only when a WCF operation context exists.
        /// </summary>
        public override Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            if (WebOperationContext.Current != null)
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Created;
            return inputStream;
        }

        public override Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {

            
            // Status and content type are set before the stylesheet and list are fetched, so a
            // failure in either lookup or in the transform throws after these are already set.
            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            context.OutgoingResponse.ContentType = "application/xml";

            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);

            // Both lookups resolve the same store from uriParts[0] on their own, so each read
            // opens that store twice.
            var xslt = ReadXslt(uriParts, context);
            var payload = ReadXmlList(uriParts, context);

            xslt.Transform(payload.CreateReader(),null, sw);

            // The transform output is gathered as a string and re-encoded as UTF-8. The new
            // MemoryStream starts at position 0, so it can be returned without rewinding.
            return new MemoryStream(Encoding.UTF8.GetBytes(sw.ToString()));


        }

        static XDocument ReadXmlList(string[] uriParts, IWebOperationContext context)
        {
            string listUrl = GetXmlListUri(uriParts, context);
            var entryStore = XmlInformationStore.Read(new Uri(listUrl));
            // The store's ReadAll content becomes the root of a fresh document, and the whole list
            // goes to the transform as one input.
            var payload = new XDocument(entryStore.ReadAll().Content);
            return payload;
        }

        static XslCompiledTransform ReadXslt(string[] uriParts, IWebOperationContext context)
        {
            string listUrl = GetXmlListUri(uriParts, context);
            var contextStore = XmlInformationStore.Read(new Uri(listUrl));
            var contextMeta = contextStore.ReadMeta();
            // The subject is the resource URL built from the first segment only. For uriParts
            // ["list","item"] that is the URL for "list", and only triples whose predicate is the
            // XSLT meta URI are kept.
            string transformResource = uriParts[0];
            Graph storeContext = new Graph();
            storeContext.Assert(contextMeta.Values);
            var triples = storeContext.GetTriplesWithSubjectPredicate(storeContext.CreateUriNode(
                ResourceUrlBuilder.GetResourceUrl(transformResource, context)), storeContext.CreateUriNode(new Uri("http://www.sylero.net/2008/02/seldavex/meta/XSLT")));
            var objects = triples.Select(triple => triple.Object);
            // First throws when no XSLT triple exists for that subject. When there are several,
            // only the first in enumeration order is used.
            var xsltUri = objects.First().ToString();

            // Removed before it is added, so the process-wide callback holds the check once
            // however many reads run.
            ServicePointManager.ServerCertificateValidationCallback -=
                new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            ServicePointManager.ServerCertificateValidationCallback +=
                new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            var request = (HttpWebRequest)WebRequest.Create(xsltUri);
            request.Method = "GET";
            request.ContentLength = 0;
            request.ContentType = "text/xml";

            // The whole response body is read into a string and must parse as a single XML
            // element, or Load is never reached; the response is closed either way.
            XElement xsltXmlContent;
            using (var response = (HttpWebResponse)request.GetResponse())
                xsltXmlContent = XElement.Parse(Core.Tools.StreamToString(response.GetResponseStream()));



            var xslt = new XslCompiledTransform();
            xslt.Load(xsltXmlContent.CreateReader());
            return xslt;
        }

        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Accepts a server certificate only when the chain and name checks reported no errors.
            return policyErrors == SslPolicyErrors.None;
        }

        public override Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // All segments are joined here, whereas the reads use only the first, so the metadata
            // entry removed is the one for the full path.
            var storeUri = ResourceUrlBuilder.GetResourceUrl(String.Join("/", uriParts), context);
            DeleteInformationStoreDefinitionFromServiceMetadata(storeUri, seldavexMeta);
            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            context.OutgoingResponse.SuppressEntityBody = true;
            context.OutgoingResponse.StatusDescription = "OK";
            return null;
        }

        private static string GetXmlListUri(IList<string> uriParts, IWebOperationContext context)
        {

            var baseUri = context.IncomingRequest.UriTemplateMatch.BaseUri.OriginalString;
            if (!baseUri.EndsWith("/"))
                baseUri += "/";
            baseUri += uriParts[0];
            return baseUri;
        }

        #endregion
    }
}
