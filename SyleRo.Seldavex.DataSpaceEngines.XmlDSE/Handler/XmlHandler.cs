/*
 * Handles create, read, update and delete requests for XML lists kept in an XML information store.
 * The first URI part names the list and an optional second part names one item in it.
 * IsResponsibleForRequest picks requests by HTTP method and part count. The four operations
 * resolve the list URI through ResourceUrlBuilder and report most outcomes by setting status,
 * description and location on the outgoing response. A POST, or a PUT on a missing list, goes
 * through CreateXmlList to add the body as a new item. Deleting an item also strips metadata
 * statements that mention it, both from its own store and from stores linked to its list by
 * relationships in the service metadata.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using VDS.RDF;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.DataSpaceEngines.Relationships;
using SyleRo.Seldavex.Core.Exceptions;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class XmlHandler : IHandler
    {
        /// <summary>
        /// Logger named after the runtime type, so a subclass logs under its own name.
        /// </summary>
        private readonly Logging _logging;

        public XmlHandler()
        {
            _logging = new Logging(GetType().Name);
        }

        /// <summary>
        /// POST is accepted only with exactly one URI part, and that part is not checked for
        /// "meta". GET, PUT and DELETE are accepted with one or two parts when no part equals
        /// "meta". For example, GET on ["orders","meta"] returns false, while GET on ["orders","5"]
        /// returns true.
        /// </summary>
        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context,IXmlInformationStoreDataStorage dataStorage)
        {
            if (uriParts.Length == 1 && context.IncomingRequest.Method == "POST")
            {
                return true;
            }

            if ((uriParts.Length == 1 || uriParts.Length == 2) && !uriParts.Contains("meta") &&
                context.IncomingRequest.Method == "GET")
            {
                return true;
            }

            if ((uriParts.Length == 1 || uriParts.Length == 2) && !uriParts.Contains("meta") &&
                context.IncomingRequest.Method == "PUT")
            {
                return true;
            }

            if ((uriParts.Length == 1 || uriParts.Length == 2) && !uriParts.Contains("meta") &&
                context.IncomingRequest.Method == "DELETE")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With one part the body becomes a new list item. With two parts nothing is stored: a
        /// missing list sets not found, an existing list leaves the status untouched, and in both
        /// cases the request stream is returned.
        /// </summary>
        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta,IXmlInformationStoreDataStorage dataStorage)
        {
            Uri resourceUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // Computed for every call but consulted only on the two-part path.
            bool exists = XmlInformationStore.Exists(dataStorage,resourceUri);
           
            if (uriParts.Length == 1)
            {
                return CreateXmlList(resourceUri, inputStream, context, dataStorage);
            }

            if (!exists)
            {
                context.OutgoingResponse.SetStatusAsNotFound();
            }

            return inputStream;
        }

        /// <summary>
        /// Three or more parts, or a missing item, fall through to the not-found response at the
        /// end of the method.
        /// </summary>
        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta,IXmlInformationStoreDataStorage dataStorage)
        {
            
            var resourceUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            if (uriParts.Length == 1)
            {
                XmlInformationStore xmlStore = XmlInformationStore.Read(dataStorage, resourceUri);
                XmlList root = xmlStore.ReadAll();
                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                context.OutgoingResponse.ContentType = "text/xml";
                // The whole list root is serialized with XElement.ToString and sent as UTF-8
                // text/xml.
                return new MemoryStream(Encoding.UTF8.GetBytes(root.Content.ToString()));
            }

            if (uriParts.Length == 2)
            {
                XmlInformationStore xmlStore = XmlInformationStore.Read(dataStorage, resourceUri);
                if (xmlStore.Exists(uriParts[1]))
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    context.OutgoingResponse.ContentType = "text/xml";
                    return new MemoryStream(Encoding.UTF8.GetBytes(xmlStore.Read(uriParts[1]).ToString()));
                }
            }

            // Not found is signalled with a suppressed body and a null stream.
            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.StatusDescription = "No handler for operation defined";
            context.OutgoingResponse.SuppressEntityBody = true;
            return null;
        }

        /// <summary>
        /// A PUT on a missing list with one part is treated as a create, answering Created with a
        /// Location. A missing list with an item part gives bad request.
        /// </summary>
        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta,IXmlInformationStoreDataStorage dataStorage)
        {
            try
            {
                var resourceUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
                if (XmlInformationStore.Exists(dataStorage,resourceUri) == false)
                {
                    if (uriParts.Length == 1)
                    {
                        return CreateXmlList(resourceUri, inputStream, context, dataStorage);
                    }
                    context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    return inputStream;
                }

                // From here the list exists: one part replaces the whole list content, and two
                // parts replace a single item.
                XmlInformationStore xmlStore = XmlInformationStore.Read(dataStorage, resourceUri);
                XElement element;
                switch (uriParts.Length)
                {
                    case 1:
                        var reader = new StreamReader(inputStream);
                        try
                        {
                            // The new element is put into the loaded XmlList and validated before
                            // XmlInformationStore.Update is called, so content that fails
                            // validation is never persisted. An update that returns false maps to
                            // 500.
                            element = XElement.Parse(reader.ReadToEnd());
                            XmlList xmllist = xmlStore.ReadAll();
                            xmllist.Content = element;
                            xmllist.Validate();
                            context.OutgoingResponse.StatusCode = (XmlInformationStore.Update(dataStorage, resourceUri, xmllist)
                                                                       ? HttpStatusCode.OK
                                                                       : HttpStatusCode.InternalServerError);
                        }
                        catch (XmlSchemaException e)
                        {                            
                            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                            context.OutgoingResponse.StatusDescription = e.Message;
                        }
                        catch (Exception e)
                        {
                            _logging.Log.WarnFormat("Parse failed: {0}", e);
                            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                            context.OutgoingResponse.StatusDescription = e.Message;
                        }
                        break;

                    case 2:
                        string itemId = uriParts[1];
                        // The body is parsed only when the item already exists; otherwise the
                        // answer is not found. Unlike the whole-list path, no Validate call is
                        // made here.
                        if (xmlStore.Exists(itemId))
                        {
                            try
                            {
                                element = XElement.Parse(new StreamReader(inputStream).ReadToEnd());
                                context.OutgoingResponse.StatusCode = (xmlStore.Update(itemId, element)
                                                                           ? HttpStatusCode.OK
                                                                           : HttpStatusCode.InternalServerError);
                            }
                            catch (Exception e)
                            {
                                _logging.Log.WarnFormat("Parse failed: {0}", e);
                                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                                context.OutgoingResponse.StatusDescription = e.Message;
                            }
                        }
                        else
                        {
                            context.OutgoingResponse.SetStatusAsNotFound();
                        }
                        break;
                }
                return inputStream;
            }
            catch (ArgumentException e)
            {
                _logging.Log.Warn("Can not update item", e);                
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = e.Message;
                return inputStream;
            }
            catch (XmlException)
            {
                _logging.Log.Warn("Invalid XML Format");
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "Invalid XML Format";
                return inputStream;
            } catch (N3ParseException)
            {
                _logging.Log.Warn("Invalid Meta Data Format");
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "Invalid Meta Data Format";
                return inputStream;
            }
        }

        /// <summary>
        /// The store is read before the switch, even when the whole store is about to be deleted.
        /// Part counts other than 1 or 2 set no status, and the method returns null in every case.
        /// </summary>
        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var resourceUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            XmlInformationStore xmlStore = XmlInformationStore.Read(dataStorage, resourceUri);
            switch (uriParts.Length)
            {
                case 1:
                    // The store is deleted first, then its declaring triples are removed from the
                    // service metadata.
                    XmlInformationStore.Delete(dataStorage,resourceUri);
                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    context.OutgoingResponse.SuppressEntityBody = true;
                    DeleteInformationStoreDefinitionFromServiceMetadata(resourceUri, seldavexMeta);
                    break;
                case 2:
                    var itemId = uriParts[1];
                    // Metadata about the item is removed only when the store reports that the item
                    // was actually deleted.
                    if (xmlStore.Delete(itemId))
                    {
                        DeleteMetadataAboutItem(itemId, xmlStore, seldavexMeta, dataStorage);
                        context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    }
                    else
                    {
                        context.OutgoingResponse.SetStatusAsNotFound();
                    }
                    break;
            }
            return null;
        }

        #region Private Methods
	
        /// <summary>
        /// On success the response is 201 with Location set to the new item URI, and the returned
        /// stream is the request stream, already read to its end. Schema errors set 400 through
        /// ProcessXmlSchemaException. Malformed XML also sets 400 and replaces the response body
        /// with the parser message.
        /// </summary>
        private Stream CreateXmlList(Uri listUri, Stream inputStream, IWebOperationContext context,IXmlInformationStoreDataStorage dataStorage)
        {
            try
            {
                Uri newUri = CreateXmlListItem(listUri, inputStream, dataStorage);

                context.OutgoingResponse.Location = newUri.ToString();
                context.OutgoingResponse.StatusCode = HttpStatusCode.Created;
            }
            catch (ArgumentException e)
            {
                _logging.Log.Warn("Can not create new item", e);
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = e.Message;
                return inputStream;
            }
            catch (XmlSchemaException e)
            {
                _logging.Log.WarnFormat("{0}", e);
                ProcessXmlSchemaException(context, e);
            }
            catch (XmlException e)
            {
                _logging.Log.WarnFormat("{0}", e);
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = e.Message;
                inputStream = Core.Tools.StringToStream(e.Message);
            }
            return inputStream;
        }

        private Uri CreateXmlListItem(Uri listUri, Stream inputStream, IXmlInformationStoreDataStorage dataStorage) {
            var store = XmlInformationStore.Read(dataStorage, listUri);
            var entry = XElement.Parse(Core.Tools.StreamToString(inputStream));
            var id = store.Create(entry);
            var myUri = new Uri(listUri + "/"+ id);
            return myUri;
        }

        private void ProcessXmlSchemaException(IWebOperationContext context, XmlSchemaException e)
        {
            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            context.OutgoingResponse.StatusDescription = e.Message;
        }

        /// <summary>
        /// Matches triples whose subject text equals the store URI exactly and whose predicate
        /// equals Onthology.DataSpaceEngine. Because LINQ defers the Where and Select, the matching
        /// runs only when DeleteAll enumerates the keys.
        /// </summary>
        private static void DeleteInformationStoreDefinitionFromServiceMetadata(Uri storeUri, IMetaStorage seldavexMeta)
        {
            var stores = seldavexMeta.ReadAll();
            var startTriplesToDelete = stores
                .Where(pair => pair.Value.Subject.ToString().Equals(storeUri.ToString()) &&
                pair.Value.Predicate.ToString().Equals(Onthology.DataSpaceEngine))
                .Select(pair => pair.Key);
            seldavexMeta.DeleteAll(startTriplesToDelete);
        }

        /// <summary>
        /// The item URI is built the same way as in CreateXmlListItem, so it matches the URI issued
        /// at creation. Relationship statements in linked stores are cleared first, then the
        /// store's own statements whose subject is the item.
        /// </summary>
        private static void DeleteMetadataAboutItem(string itemId, AbstractInformationStore store, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var itemUri = new Uri(store.Uri + "/" + itemId);
            DeleteRelationshipStatementsToItem(itemUri, store.Uri, seldavexMeta, dataStorage);
            var triplesToRemove = store.ReadMeta()
                .Where(pair => pair.Value.Subject.ToString().Equals(itemUri.ToString()))
                .Select(pair => pair.Key);
            foreach (var resourceId in triplesToRemove)
            {
                store.DeleteMeta(resourceId);
            }
        }

        private static void DeleteRelationshipStatementsToItem(Uri itemUri, Uri listUri, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            // Relationships are looked up over every triple in the service metadata that involves
            // the list.
            var allTriples = seldavexMeta.ReadAll().Values;
            var extensionPointLocator = new RelationshipLocator();
            var relationships = extensionPointLocator.FindRelationshipsWithList(allTriples, listUri);
            // For each relationship the other end is taken: the target when the list is the
            // source, otherwise the source. Distinct then visits each linked store once, even when
            // several relationships point to it.
            var mashUpsWithExtensionPoint = relationships.Select(relationship => relationship.Source.Equals(listUri) ? relationship.Target : relationship.Source).Distinct();

            foreach (var mashUpUri in mashUpsWithExtensionPoint)
            {
                var mashUp =  XmlInformationStore.Read(dataStorage, mashUpUri);
                // Read is already typed as XmlInformationStore, so this test fails only for a null
                // result.
                if (mashUp is XmlInformationStore)
                {
                    var mashUpDefinitionStatements = mashUp.ReadMeta();
                    // Removes statements in the linked store whose object text equals the item
                    // URI, so no statement still points at the deleted item.
                    var mashUpDefinitionTriplesToRemove = mashUpDefinitionStatements
                        .Where(pair => pair.Value.Object.ToString().Equals(itemUri.ToString()))
                        .Select(pair => pair.Key);

                    foreach (var resourceId in mashUpDefinitionTriplesToRemove)
                    {
                        mashUp.DeleteMeta(resourceId);
                    }    
                }
            }
        }

        #endregion
    }
}
