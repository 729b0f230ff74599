/*
 * Serves the XSLT text stored with an XML resource at the path resource/meta/xslt. Read, Update
 * and Delete each load the resource's information store, read its full contents and work on the
 * Xslt property. The two writing methods store the whole contents back through
 * XmlInformationStore.Update. A null Xslt means no stylesheet exists, which drives the 404 answers
 * and the choice between 200 and 201 on update.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Exceptions;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class XsltHandler : IHandler
    {
        /// <summary>
        /// Logger named after the runtime type; it records failed XSLT saves.
        /// </summary>
        private readonly Core.Logging.Logging _logging;

        public XsltHandler()
        {
            _logging = new Core.Logging.Logging(GetType().Name);
        }
        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            // Requires exactly three parts, with "meta" and "xslt" compared case-sensitively in
            // the second and third positions. POST requests are excluded.
            return uriParts.Length == 3 && uriParts[1] == "meta" && uriParts[2] == "xslt" &&
                context.IncomingRequest.Method != "POST";
        }

        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            throw new NotSupportedException();
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var resourceUrl = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);

            var informationStore = XmlInformationStore.Read(dataStorage, resourceUrl);
            var xmlList = informationStore.ReadAll();
            // A resource without stored XSLT answers 404 and returns the unread input stream.
            if (xmlList.Xslt == null)
            {
                context.OutgoingResponse.SetStatusAsNotFound();
                return inputStream;
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            context.OutgoingResponse.ContentType = "text/xml";
            return new MemoryStream(Encoding.UTF8.GetBytes(xmlList.Xslt));
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var resourceUrl = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var informationStore = XmlInformationStore.Read(dataStorage, resourceUrl);
            var information = informationStore.ReadAll();

            // Must be captured before the property is overwritten, because it decides between 200
            // and 201 Created with a location under /meta/xslt.
            bool resourceExisted = information.Xslt != null;

            // The request body is stored as raw text; nothing here checks that it is a stylesheet.
            information.Xslt = inputStream.StreamToString();

            try
            {
                XmlInformationStore.Update(dataStorage, resourceUrl, information);
                if (resourceExisted)
                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                else
                    context.OutgoingResponse.SetStatusAsCreated(new Uri(resourceUrl + "/meta/xslt"));
            }
            catch (Exception e)
            {
                // Any exception from the store write is logged as a warning. The response is 400
                // with the exception message as status description and no body.
                _logging.Log.WarnFormat(" Error during save operation of XSLT: {0}", e);
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = e.Message;
                context.OutgoingResponse.SuppressEntityBody = true;
            }
            return inputStream;
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var resourceUrl = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);

            var informationStore = XmlInformationStore.Read(dataStorage, resourceUrl);
            var xmlList = informationStore.ReadAll();

            if (xmlList.Xslt == null)
                context.OutgoingResponse.SetStatusAsNotFound();
            else
            {
                // Clearing the property and writing the contents back removes only the stylesheet;
                // the resource stays. Both branches return null.
                xmlList.Xslt = null;
                XmlInformationStore.Update(dataStorage, resourceUrl, xmlList);
                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            }
            return null;
        }
    }
}
