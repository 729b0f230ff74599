/*
 * Serves requests on paths that join two lists, such as list/item/otherList: Read returns the
 * items of the other list linked to one item, Create attaches an item and records the link, and
 * Delete removes one or all of an item's links. Relationship definitions come from the meta
 * storage through RelationshipLocator, while the links themselves are RDF triples kept in the meta
 * of each list's XmlInformationStore. When a request runs from the declared target to the declared
 * source, the predicate and inverse predicate swap roles. Outcomes and errors are reported through
 * the status of the outgoing response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.DataSpaceEngines.Relationships;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;
using VDS.RDF;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class RelationshipHandler : IHandler
    {
        private readonly Logging _logging;

        public RelationshipHandler()
        {
            // The logger is named after the runtime type and is used only to warn about schema
            // errors during Create.
            _logging = new Logging(GetType().Name);
        }

        #region IHandler Members

        /// <summary>
        /// uriParts is [list, itemId, otherList] or, for a single link, [list, itemId, otherList,
        /// otherItemId]. A "meta" entry at any position excludes the request, including when it
        /// appears as an id.
        /// </summary>
        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            //relationshiphandler handles: /{list2}/{list3}, GET
            //relationshiphandler handles: /{list2}/{list3}/{item}, DELETE
            if (uriParts.Length == 3 && !uriParts.Contains("meta") && context.IncomingRequest.Method != "PUT")
                return true;
            // Four parts are accepted only for DELETE, which removes a single link. Any other
            // method with four parts goes to another handler.
            if (uriParts.Length == 4 && !uriParts.Contains("meta") && context.IncomingRequest.Method == "DELETE")
                return true;

            return false;
        }

        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            CreateXmlListItemWithinRelationship(uriParts, inputStream, context, seldavexMeta, dataStorage);
            // The outcome is carried by the response status. The returned stream is the input
            // stream, which has already been read when a new item was created from the body.
            return inputStream;
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            ICollection<Triple> metaTriples = seldavexMeta.ReadAll().Values;
            Uri baseUri = context.IncomingRequest.UriTemplateMatch.BaseUri;
            
            // A null result means no relationship joins the two lists. A match can also be found
            // when the request names the lists opposite to the declared direction, which
            // IsInverseBetween detects.
            var actualRelationship = new RelationshipLocator().FindRelationshipInMetaData(metaTriples, uriParts[0], uriParts[2], baseUri);

            if (actualRelationship != null)
            {
                Uri sourceUri = actualRelationship.Source;
                Uri targetUri = actualRelationship.Target;
                Uri predicate = actualRelationship.Predicate;

                // With a relationship declared from orders to customers under predicate P with
                // inverse Q, a request on /customers/5/orders reads the customers store for
                // triples customers/5 Q orders/….
                if (actualRelationship.IsInverseBetween(uriParts[0], uriParts[2], baseUri))
                {
                    Uri temp = sourceUri;
                    sourceUri = targetUri;
                    targetUri = temp;
                    predicate = actualRelationship.InversePredicate;
                }

                var infoStore = XmlInformationStore.Read(dataStorage, sourceUri);
                // The parent item URI is the source store URI plus "/" plus the item id from the
                // path.
                var relatedListItems = FindRelatedChildListItems(new Uri(sourceUri + "/" + uriParts[1]), targetUri, predicate, infoStore.ReadMeta().Values);

                
                var childInfoStore = XmlInformationStore.Read(dataStorage, targetUri);
                
                // Only the child list entries whose ids were linked are kept, then serialised as
                // XML.
                return childInfoStore.ReadAll().FilterByIds(relatedListItems).ToXmlStream();
            }
            // The 404 response sends no body. The stream returned here is only the unchanged
            // input.
            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.StatusDescription = "No Relationship defined";
            context.OutgoingResponse.SuppressEntityBody = true;
            return inputStream;
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            // Updates on relationship paths change nothing and leave the response status
            // untouched.
            return inputStream;
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // The parent list store is read here but only used by the four-part path.
            var store = XmlInformationStore.Read(dataStorage, uri);

            // Three parts remove every link of the item to the other list; four parts remove the
            // link to one named item.
            if (uriParts.Length == 3)
            {
                return DeleteXmlListItemRelationships(uriParts, seldavexMeta, context, dataStorage);
            }
            
            return DeleteXmlListItemFromRelationship(uriParts, store, seldavexMeta, context, dataStorage);
        }
        #endregion

        private void CreateXmlListItemWithinRelationship(IList<string> uriParts, Stream stream, IWebOperationContext context, IMetaStorage storage, IXmlInformationStoreDataStorage dataStorage)
        {
            var sourceUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var sourceInformationStore = XmlInformationStore.Read(dataStorage, sourceUri);

            // The relationship lookup takes uriParts[0] and uriParts[2] as the two lists, matching
            // the Read path.
            var actualRelationship = new RelationshipLocator().FindRelationshipInMetaData(storage.ReadAll().Values, uriParts[0], uriParts[2], context.IncomingRequest.UriTemplateMatch.BaseUri);

            if (actualRelationship == null)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                context.OutgoingResponse.StatusDescription = string.Format("No relationship between {0} and {1} found", uriParts[0], uriParts[2]);
                return;
            }

            var attachUri = ResourceUrlBuilder.GetResourceUrl(uriParts[2], context);

            var property = actualRelationship.Predicate;
            var inverseProperty = actualRelationship.InversePredicate;
            
            // After the swap, property is the predicate stored in the source list's meta for this
            // request direction, and inverseProperty is the one used for the back-link.
            if (actualRelationship.IsInverseBetween(uriParts[0], uriParts[2], context.IncomingRequest.UriTemplateMatch.BaseUri))
            {
                Uri temp = property;
                property = inverseProperty;
                inverseProperty = temp;
            }

            try
            {
                var parentListItemUri = new Uri(sourceUri + "/" + uriParts[1]);

                var contentLocation = context.IncomingRequest.Headers["Content-Location"];

                // A Content-Location header links an existing item named by that URI, without
                // creating or checking it. Otherwise a new item is created in the attached list
                // from the request body.
                Uri childListItemUri = contentLocation != null
                                           ? new Uri(contentLocation)
                                           : CreateXmlListItem(attachUri, stream, dataStorage);

                var graph = new Graph();
                var triple = new Triple(graph.CreateUriNode(parentListItemUri), graph.CreateUriNode(property), graph.CreateUriNode(childListItemUri));
                // The forward link is stored in the source list's meta as parentItem, property,
                // childItem.
                sourceInformationStore.CreateMeta(triple);

                // A back-link is written to the child list's meta only when the relationship
                // defines an inverse predicate.
                if (actualRelationship.InversePredicate != null)
                {
                    var childInformationStore = XmlInformationStore.Read(dataStorage, attachUri);
                    triple = new Triple(graph.CreateUriNode(childListItemUri), graph.CreateUriNode(inverseProperty), graph.CreateUriNode(parentListItemUri));
                    childInformationStore.CreateMeta(triple);
                }

                // A 201 Created response points at the linked child item.
                context.OutgoingResponse.SetStatusAsCreated(childListItemUri);
            }
            catch (System.Xml.Schema.XmlSchemaException exception)
            {
                _logging.Log.WarnFormat("{0}", exception);
                ProcessXmlSchemaException(context, exception);
            }
        }

        /// <summary>
        /// Create a new xml list item in the list given by listUri.
        /// </summary>
        /// <param name="listUri">URI of the list the new item is added to</param>
        /// <param name="inputStream">Containing the information for the new list item</param>
        /// <param name="dataStorage">Abstraction of the storage system containing information stores(e.g. XML-Documents)</param>
        /// <returns>URI of the created list item</returns>
        private Uri CreateXmlListItem(Uri listUri, Stream inputStream, IXmlInformationStoreDataStorage dataStorage)
        {
            var xmlIs = XmlInformationStore.Read(dataStorage, listUri);

            // The whole body is read as text and parsed as a single XML element.
            var xmlPayload = XElement.Parse(inputStream.StreamToString());

            var uriId = xmlIs.Create(xmlPayload);

            var uri = new Uri(listUri + "/" + uriId);

            return uri;
        }

        private void ProcessXmlSchemaException(IWebOperationContext context, System.Xml.Schema.XmlSchemaException e)
        {
            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            context.OutgoingResponse.StatusDescription = e.Message;
        }

        /// <summary>
        /// Find all connected child list items within the given statements. 
        /// </summary>
        /// <param name="parentListItemUri">URI of the source list item the uri identifier parameter given.</param>
        /// <param name="childListUri">URI of the target list.</param>
        /// <param name="predicate">Property for the connection between the parent list item and the child list items of the childListUri list.</param>
        /// <param name="statements">Meta statements holding the connections of the parent list.</param>
        /// <returns>Ids of the connected child list items.</returns>
        public IEnumerable<string> FindRelatedChildListItems(Uri parentListItemUri, Uri childListUri, Uri predicate, IEnumerable<Triple> statements)
        {
            // The graph is filled when this method is called, so later changes to the store's meta
            // do not affect the returned ids, although the ids themselves are computed lazily.
            var g = new Graph();
            g.Assert(statements);

            IEnumerable<Triple> triplesWithProperty = g.GetTriplesWithSubjectPredicate(g.CreateUriNode(parentListItemUri), g.CreateUriNode(predicate));
            IEnumerable<INode> childListItemsUris = triplesWithProperty.Select(triple => triple.Object).Where(resource => resource.ToString().StartsWith(childListUri.ToString()));
            IEnumerable<string> foundChildListItemIds = ExtractChildListItemIds(childListItemsUris);
            return foundChildListItemIds;
        }

        private IEnumerable<string> ExtractChildListItemIds(IEnumerable<INode> childListItemsUris)
        {
            return childListItemsUris.Select(resource => resource.ToString().Substring(resource.ToString().LastIndexOf("/") + 1));
        }

        private Stream DeleteXmlListItemRelationships(IList<string> uriParts, IMetaStorage seldavexMeta, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var metaTriples = seldavexMeta.ReadAll();
            var actualRelationship = new RelationshipLocator().FindRelationshipInMetaData(metaTriples.Values, uriParts[0], uriParts[2], context.IncomingRequest.UriTemplateMatch.BaseUri);

            if (actualRelationship == null)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                context.OutgoingResponse.StatusDescription = string.Format("No relationship between {0} and {1} exist", uriParts[0], uriParts[2]);
                // Every exit from this method returns null, and the result is carried by the
                // status code alone.
                return null;
            }

            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var parentListItemUri = new Uri(uri + "/" + uriParts[1]);
            var childListUri = ResourceUrlBuilder.GetResourceUrl(uriParts[2], context);
            
            var predicate = actualRelationship.Predicate;
            // The predicate must match the direction under which the links were written in the
            // parent store by Create.
            if (actualRelationship.IsInverseBetween(uriParts[0], uriParts[2], context.IncomingRequest.UriTemplateMatch.BaseUri))
                predicate = actualRelationship.InversePredicate;

            

            var infoStore = XmlInformationStore.Read(dataStorage, uri);
            var childInfoStore = XmlInformationStore.Read(dataStorage, childListUri);

            var foundChildListItemIds = FindRelatedChildListItems(parentListItemUri, childListUri, predicate, infoStore.ReadMeta().Values);

            // This sequence is lazy and is enumerated once while deleting the forward links and
            // again in the loop below.
            var childListItemUris = foundChildListItemIds.Select(id => new Uri(childListUri + "/" + id));

            // Forward links are removed before back-links. A failure stops here with a 500,
            // leaving the child stores untouched.
            var deleteParentConnection = DeleteConnectionToChildListItems(parentListItemUri, predicate, childListItemUris, infoStore);
            if (!deleteParentConnection)
            {
                context.OutgoingResponse.StatusCode=HttpStatusCode.InternalServerError;
                context.OutgoingResponse.StatusDescription="Failed to delete connection metadata";
                return null;
            }
            if (actualRelationship.InversePredicate != null)
            {
                // Each linked child's back-link uses the other predicate of the pair. The loop
                // stops at the first failure, and earlier removals stay in place.
                foreach (var childListItemUri in childListItemUris)
                {
                    predicate = actualRelationship.InversePredicate;
                    if (actualRelationship.IsInverseBetween(uriParts[0], uriParts[2], context.IncomingRequest.UriTemplateMatch.BaseUri))
                        predicate = actualRelationship.Predicate;

                    var deleteChildConnection = DeleteConnectionToChildListItems(childListItemUri, predicate, new[] { parentListItemUri }, childInfoStore);
                    if (!deleteChildConnection)
                    {
                        context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                        context.OutgoingResponse.StatusDescription = "Failed to delete connection metadata";
                        return null;
                    }
                }
            }

            // Success is a 200 with no stream, even when no links existed.
            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            return null;

        }


        /// <summary>
        /// Collects the meta keys of matching triples and deletes each one. With no matches it
        /// reports success.
        /// </summary>
        private bool DeleteConnectionToChildListItems(Uri parentListItemUri, Uri predicate, IEnumerable<Uri> childListItemUri, IInformationStore parentStore)
        {
            var meta = parentStore.ReadMeta();
            var triplesToDelete =
                meta.Where(pair => StatementEquals(pair.Value, parentListItemUri, predicate, childListItemUri)).Select(
                    pair => pair.Key);

            var deletableTriplesCount = triplesToDelete.Count();
            if (deletableTriplesCount != 0)
            {
                // The non-short-circuit & makes every deletion run even after one fails, and the
                // result is false if any DeleteMeta returned false.
                return triplesToDelete.Aggregate(true, (current, id) => (current & parentStore.DeleteMeta(id)));
            }
            else
            {
                return true; //nothing to do
            }
        }

        /// <summary>
        /// Compares the string forms of subject and predicate exactly. The object matches if it
        /// equals any of the given URIs.
        /// </summary>
        private bool StatementEquals(Triple statement, Uri parentListItemUri, Uri property, IEnumerable<Uri> childListItemUri)
        {
            return (statement.Subject.ToString().Equals(parentListItemUri.ToString()) &&
                    statement.Predicate.ToString().Equals(property.ToString()) &&
                    childListItemUri.Any(uri => statement.Object.ToString().Equals(uri.ToString())));
        }

        /// <summary>
        /// Removes the link between one parent item and one named child item, plus its back-link
        /// when an inverse exists.
        /// </summary>
        private Stream DeleteXmlListItemFromRelationship(IList<string> uriParts, IInformationStore store, IMetaStorage seldavexMeta, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var metaTriples = seldavexMeta.ReadAll();

            var actualRelationship = new RelationshipLocator().FindRelationshipInMetaData(metaTriples.Values, uriParts[0], uriParts[2], context.IncomingRequest.UriTemplateMatch.BaseUri);
            if (actualRelationship == null)
            {
                // A missing relationship yields 400 here, while the three-part delete uses 404.
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = string.Format("No relationship between {0} and {1} exist", uriParts[0], uriParts[2]);
                return null;
            }

            var childInformationStoreUri = ResourceUrlBuilder.GetResourceUrl(uriParts[2], context);
            var infoChildStore = XmlInformationStore.Read(dataStorage, childInformationStoreUri);
            // The child item must exist in the child list. Otherwise the response is 404 and
            // nothing is removed.
            bool exists = infoChildStore.Exists(uriParts[3]);
            if (!exists)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                context.OutgoingResponse.StatusDescription = string.Format("No item with id {0} found", uriParts[3]);
                return null;
            }

            var parentListItemUri = new Uri(ResourceUrlBuilder.GetResourceUrl(uriParts[0], context) + "/" + uriParts[1]);
            var childListItemUri = new Uri(childInformationStoreUri + "/" + uriParts[3]);

            // The link in the parent list's store uses the predicate of the request direction,
            // and its back-link in the child list's store the other one, as in
            // DeleteXmlListItemRelationships.
            var predicate = actualRelationship.Predicate;
            // inversePredicate is only used when the relationship defines one.
            var inversePredicate = actualRelationship.InversePredicate;
            if (actualRelationship.IsInverseBetween(uriParts[0], uriParts[2], context.IncomingRequest.UriTemplateMatch.BaseUri))
            {
                predicate = actualRelationship.InversePredicate;
                inversePredicate = actualRelationship.Predicate;
            }
            var deleteParentConnection = DeleteConnectionToChildListItems(
                parentListItemUri, predicate, new[] { childListItemUri }, store);
            // The back-link is attempted only after the forward link was removed and only when an
            // inverse predicate is defined.
            if (deleteParentConnection && actualRelationship.InversePredicate != null)
                deleteParentConnection = DeleteConnectionToChildListItems(childListItemUri, inversePredicate, new[] { parentListItemUri }, infoChildStore);
            // A failed removal in either store is reported as a 500. A removed forward link is not
            // restored when the back-link removal fails.
            if (!deleteParentConnection)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                context.OutgoingResponse.StatusDescription = "Failed to delete connection metadata";
                return null;
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            return null;
        }
    }
}
