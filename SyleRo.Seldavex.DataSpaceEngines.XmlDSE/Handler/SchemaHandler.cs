/*
 * Stores, returns and removes an XML schema text kept on a list and addressed as its meta/schema
 * resource. Each operation reads the list's store and then reads or changes its Schema property.
 * Changes are written back by passing the whole list to XmlInformationStore.Update. Create hands
 * the body back without storing anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Schema;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class SchemaHandler : IHandler
    {
        /// <summary>
        /// Receives warnings about rejected schemas, tagged with this handler's type name.
        /// </summary>
        private readonly Logging _logging;

        public SchemaHandler()
        {
            _logging = new Logging(GetType().Name);
        }

        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            // Needs exactly three segments with meta and schema among them, in any position; a
            // POST is never claimed, whatever the path.
            return uriParts.Length == 3 && uriParts.Contains("meta") && uriParts.Contains("schema") && context.IncomingRequest.Method != "POST";
        }

        public Stream Create(string[] uriParts, Stream inputStream,IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            return inputStream;
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var store = XmlInformationStore.Read(dataStorage, uri);
            var list = store.ReadAll();
            if (list.Schema == null)
            {
                context.OutgoingResponse.SetStatusAsNotFound();
                // With no stored schema the answer is 404, and the request body is handed back as
                // the stream.
                return inputStream;
            }
            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            context.OutgoingResponse.ContentType = "text/xml";
            // The stored schema text goes out unchanged as UTF-8 bytes labelled text/xml.
            return new MemoryStream(Encoding.UTF8.GetBytes(list.Schema));
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var store = XmlInformationStore.Read(dataStorage, uri);
            var list = store.ReadAll();
            // Whether a schema existed before this call decides between 201 and 200 below.
            var exists = list.Schema != null;
            // The whole body becomes the new schema text and replaces any earlier one.
            list.Schema = Tools.StreamToString(inputStream);

            try
            {
                // When Update throws XmlSchemaException, the request gets a 400 and a logged
                // warning rather than an error. A first schema answers 201 with the list URI plus
                // /meta/schema as its location.
                XmlInformationStore.Update(dataStorage, uri, list);
                if (!exists)
                    context.OutgoingResponse.SetStatusAsCreated(new Uri(uri + "/meta/schema"));
                else
                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            }
            catch (XmlSchemaException e)
            {
                _logging.Log.WarnFormat(" Invalide scheme: {0}", e);
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription ="Invalid Scheme";
            }
            return inputStream;
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var store = XmlInformationStore.Read(dataStorage, uri);
            var list = store.ReadAll();
            // Removing an absent schema answers 404; clearing an existing one writes the list back
            // and answers 200, and the stream is null either way.
            if (list.Schema == null)
                context.OutgoingResponse.SetStatusAsNotFound();
            else
            {
                list.Schema = null;
                XmlInformationStore.Update(dataStorage, uri, list);

                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            }
            return null;
        }
    }
}
