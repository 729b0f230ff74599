/*
 * Keeps subscriptions on a list as RDF statements in the list's meta storage. A subscription is
 * the URI list/meta/subscriptions/{id}: its statements take that URI as subject, and the list
 * holds one hassubscription statement pointing at it, which is how subscriptions are listed. Each
 * verb dispatches on the number of path segments: three addresses the collection, four one
 * subscription named by the fourth segment, and five one statement named by its meta id. A
 * subscription exists while any meta statement has its URI as subject. The helpers read the list's
 * store again on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.XPath;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Meta.N3;
using SyleRo.Seldavex.Core.Web.Interfaces;
using VDS.RDF;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class SubscriptionHandler : IHandler
    {
        /// <summary>
        /// This is the path between the list URI and the subscription id; creation and lookup both
        /// build URIs with it, so they agree on the form.
        /// </summary>
        private const string SubscriptionUriPart = "meta/subscriptions";

        public bool IsResponsibleForRequest(string[] request, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            // This matches whenever both segments appear anywhere, whatever the method or segment
            // count. A length a verb does not handle falls through to that verb's final return.
            return request.Contains("meta") && request.Contains("subscriptions");
        }

        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // list/subscriptions
            if (uriParts.Length == 3)
                return CreateSubscription(listUri, inputStream, context, dataStorage);

            // list/subscriptions/{id}/meta
            if (uriParts.Length == 4)
                return CreateSubscriptionMeta(listUri, uriParts, inputStream, context, dataStorage);

            // Other lengths return the body with no status set here.
            return inputStream;
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // list/subscriptions
            if (uriParts.Length == 3)
                return ReadSubscriptionsFromListMeta(listUri, context, dataStorage);
            
            // list/subscriptions/{id}/meta
            if (uriParts.Length == 4)
                return ReadSubscription(listUri, uriParts, inputStream, context, dataStorage);

            // list/subscriptions/{id}/meta/{statementId}
            if (uriParts.Length == 5)
                return ReadSubscriptionMeta(listUri, uriParts, inputStream, context, dataStorage);

            return inputStream;
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);

            // list/subscriptions
            if (uriParts.Length == 3)
            {
                // The collection itself can't be replaced; 405 names the methods it does allow.
                context.OutgoingResponse.StatusCode = HttpStatusCode.MethodNotAllowed;
                context.OutgoingResponse.Headers.Add(HttpResponseHeader.Allow, "GET, POST");
                return inputStream;
            }

            // list/subscriptions/{id}/meta
            if (uriParts.Length == 4)
                return UpdateCompleteSubscription(listUri, uriParts, inputStream, context, dataStorage);
            
            // list/subscriptions/{id}/meta/{statementId}
            if (uriParts.Length == 5)
                return UpdateSubscriptionMeta(listUri, uriParts, inputStream, context, dataStorage);

            return inputStream;
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            if (uriParts.Length == 3)
            {
                // As with Update, the collection can't be deleted as a whole.
                context.OutgoingResponse.StatusCode = HttpStatusCode.MethodNotAllowed;
                context.OutgoingResponse.Headers.Add(HttpResponseHeader.Allow, "GET, POST");
                return null;
            }
            if(uriParts.Length == 4)
                return DeleteSubscription(listUri, uriParts, context, dataStorage);
            if (uriParts.Length == 5)
                return DeleteSubscriptionMeta(listUri, uriParts, context, dataStorage);
            return null;
        }

        private static Stream CreateSubscription(Uri listUri, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var subscriptionUri = CreateSubscriptionData(listUri, inputStream, dataStorage);
            // A null URI means the body held no statements, and nothing was stored.
            if (subscriptionUri == null)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "No statements for subscription";
                return inputStream;
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.Created;
            // Location carries the generated subscription URI, which is how the client learns the
            // new id.
            context.OutgoingResponse.Headers[HttpResponseHeader.Location] = subscriptionUri.ToString();

            return inputStream;
        }

        private static Uri CreateSubscriptionData(Uri listUri, Stream inputStream, IXmlInformationStoreDataStorage dataStorage)
        {
            var list = XmlInformationStore.Read(dataStorage, listUri);
            var statements = GetStatementsFromStream(inputStream);
            // Without statements there is no subscription to store.
            if (!statements.Any())
                return null;
            // A fresh GUID is the id: a list URI L gives L/meta/subscriptions/{guid}.
            var uri = new Uri(string.Format("{0}/{1}/{2}", listUri, SubscriptionUriPart, Guid.NewGuid()));

            // Whatever subject the body used is replaced by the new URI, so every stored statement
            // belongs to this subscription. The list's hassubscription statement is added after
            // them.
            statements = SetSubjectUri(statements, uri);
            AddStatementsToStore(list, statements);
            list.CreateMeta(CreateHasSubscriptionStatement(listUri, uri));

            return uri;
        }

        private static Stream CreateSubscriptionMeta(Uri listUri, IList<string> uriParts, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var subscriptionUri = GenerateSubscriptionUri(listUri, uriParts[3]);
            if (SubscriptionExists(listUri, subscriptionUri, dataStorage))
            {
                var list = XmlInformationStore.Read(dataStorage, listUri);
                var statements = GetStatementsFromStream(inputStream);
                // Subjects are not rewritten here as they are at creation. The body must already
                // name this subscription in every statement, and an empty body is refused.
                if (statements.Any() && ValidateStatements(statements, subscriptionUri))
                {
                    var id = AddStatementsToStore(list, statements);
                    context.OutgoingResponse.StatusCode = HttpStatusCode.Created;
                    // AddStatementsToStore returns the id of the last statement created, so with
                    // several statements the Location names only that one.
                    context.OutgoingResponse.Headers[HttpResponseHeader.Location] = subscriptionUri + "/" + id;

                    return inputStream;
                }

                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "No valid subject for subscription";
                return inputStream;
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.StatusDescription = "Subscription not found";
            return inputStream;
        }

        private static Stream ReadSubscriptionsFromListMeta(Uri listUri, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var list = new XmlInformationStore(dataStorage, listUri);
            var statements = list.ReadMeta().Values;
            // Keeps only statements that have the list as subject and the hassubscription
            // predicate. When none match, the answer is still 200, with ToRdf applied to an empty
            // array.
            var subscriptions =
                statements.Where(statement => statement.Subject.ToString().Equals(listUri.ToString()) && statement.Predicate.ToString().Equals(Namespaces.SyleroSeldavexMeta + "hassubscription"));

            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            context.OutgoingResponse.ContentType = "application/rdf+xml";
            return new MemoryStream(Encoding.UTF8.GetBytes(SyleRo.Seldavex.Core.Tools.ToRdf(subscriptions.ToArray())));
        }

        private Stream ReadSubscription(Uri listUri, IList<string> uriParts, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var subscriptionUri = GenerateSubscriptionUri(listUri, uriParts[3]);
            if (SubscriptionExists(listUri, subscriptionUri, dataStorage))
            {
                // The list's hassubscription statement has the list as subject, so it is not part
                // of this result.
                var statements = ReadSubscriptionData(listUri, subscriptionUri, dataStorage);
                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                context.OutgoingResponse.ContentType = "application/rdf+xml";
                return new MemoryStream(Encoding.UTF8.GetBytes(SyleRo.Seldavex.Core.Tools.ToRdf(statements.Values)));
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.StatusDescription = "No Subscription with given Id";
            context.OutgoingResponse.SuppressEntityBody = true;
            return inputStream;
        }

        /// <summary>
        /// Collects the meta statements whose subject text equals the subscription URI, keyed by
        /// their meta ids. The keys come from a dictionary, so Add never meets a duplicate.
        /// </summary>
        public IDictionary<string, Triple> ReadSubscriptionData(Uri listUri, Uri subscriptionUri, IXmlInformationStoreDataStorage dataStorage)
        {
            var list = XmlInformationStore.Read(dataStorage, listUri);
            var statements = list.ReadMeta();
            IDictionary<string, Triple> resultStatements = new Dictionary<string, Triple>();

            foreach (var statement in statements.Where(statement => statement.Value.Subject.ToString().Equals(subscriptionUri.ToString())))
                resultStatements.Add(statement);

            return resultStatements;
        }

        private static Stream ReadSubscriptionMeta(Uri listUri, IList<string> uriParts, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var subscriptionUri = GenerateSubscriptionUri(listUri, uriParts[3]);
            if (SubscriptionExists(listUri, subscriptionUri, dataStorage))
            {
                var list = XmlInformationStore.Read(dataStorage, listUri);
                var statements = list.ReadMeta();
                // Only a statement of this subscription is served, as RDF/XML like the others.
                if (IsSubscriptionStatement(statements, uriParts[4], subscriptionUri))
                {
                    // Indexing can't miss here, because IsSubscriptionStatement has already found
                    // the id with TryGetValue.
                    var result = Encoding.UTF8.GetBytes(SyleRo.Seldavex.Core.Tools.ToRdf(new[] { statements[uriParts[4]] }));

                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    context.OutgoingResponse.ContentType = "application/rdf+xml";

                    return new MemoryStream(result);
                }

                // The subscription exists, but the id is not one of its statements.
                context.OutgoingResponse.SetStatusAsNotFound();
                return inputStream;
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.StatusDescription = "No subscription with given Id";
            context.OutgoingResponse.SuppressEntityBody = true;
            return inputStream;
        }

        /// <summary>
        /// Replaces a subscription: all old statements go before the new ones are written. A body
        /// without statements is refused like one with a foreign subject.
        /// </summary>
        private static Stream UpdateCompleteSubscription(Uri listUri, IList<string> uriParts, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var subscriptionUri = GenerateSubscriptionUri(listUri, uriParts[3]);
            if (SubscriptionExists(listUri, subscriptionUri, dataStorage))
            {
                var list = XmlInformationStore.Read(dataStorage, listUri);
                var parser = new MetaDataParser();
                var metaData = parser.Parse(inputStream);

                var statements = metaData.GetStatements().Values;
                // Validation runs before anything is deleted, so a refused body leaves the old
                // subscription as it was.
                if (statements.Any() && ValidateStatements(statements, subscriptionUri))
                {
                    // Called for its store effect; it also sets status 200, which the Created
                    // status below overrides. It unlists the subscription, so it is listed again.
                    DeleteSubscription(listUri, uriParts, context, dataStorage);
                    foreach (var statement in statements)
                    {
                        // The statements are stored with their own subjects, which validation has
                        // tied to this subscription URI.
                        list.CreateMeta(statement);
                    }
                    list.CreateMeta(CreateHasSubscriptionStatement(listUri, subscriptionUri));
                    context.OutgoingResponse.StatusCode = HttpStatusCode.Created;
                    context.OutgoingResponse.Location = subscriptionUri.ToString();
                    return inputStream;
                }

                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "No valid subject for subscription";
                return inputStream;
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.StatusDescription = "No subscription with this Id";
            return inputStream;
        }

        /// <summary>
        /// The id must name a statement of this subscription, and the body exactly one statement
        /// with the subscription as subject; it is stored under the existing id, keeping that id
        /// stable.
        /// </summary>
        private static Stream UpdateSubscriptionMeta(Uri listUri, IList<string> uriParts, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var subscriptionUri = GenerateSubscriptionUri(listUri, uriParts[3]);
            if (SubscriptionExists(listUri, subscriptionUri, dataStorage))
            {
                var id = uriParts[4];
                var list = XmlInformationStore.Read(dataStorage, listUri);
                if (IsSubscriptionStatement(list.ReadMeta(), id, subscriptionUri))
                {
                    var parser = new MetaDataParser();
                    var metaData = parser.Parse(inputStream);
                    var statements = metaData.GetStatements();

                    // This runs before the count check. An empty body passes validation, since no
                    // statement has a foreign subject, and then gets 400 for not holding exactly
                    // one.
                    if (!ValidateStatements(statements.Values, subscriptionUri))
                    {
                        context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                        context.OutgoingResponse.StatusDescription = "No valid subject for subscription";
                        return inputStream;
                    }

                    if (statements.Count == 1)
                    {
                        // The loop only takes the single value out of the dictionary. The triple
                        // is rebuilt from its three nodes and written under the id taken from the
                        // path.
                        foreach (var statement in statements.Values)
                        {
                            list.UpdateMeta(id,
                                            new Triple(statement.Subject, statement.Predicate, statement.Object));
                            break;
                        }
                        context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                        context.OutgoingResponse.SuppressEntityBody = true;
                        context.OutgoingResponse.StatusDescription = "Statement updated";
                        return inputStream;
                    }

                    context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    context.OutgoingResponse.SuppressEntityBody = true;
                    context.OutgoingResponse.StatusDescription = "Only one statement/request allowed";
                    return inputStream;   
                }
            }

            // Reached both when the subscription is missing and when the statement id is not one
            // of its statements.
            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.StatusDescription = "Subscription not found";
            return null;
        }

        private static Stream DeleteSubscription(Uri listUri, IList<string> uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var subscriptionUri = GenerateSubscriptionUri(listUri, uriParts[3]);
            if (SubscriptionExists(listUri, subscriptionUri, dataStorage))
            {
                var list = XmlInformationStore.Read(dataStorage, listUri);
                var statements = list.ReadMeta();
                // Matches on the subject string, and the list's hassubscription statement;
                // deleting inside this loop relies on ReadMeta returning a collection separate
                // from the store.
                var hasSubscription = CreateHasSubscriptionStatement(listUri, subscriptionUri);
                foreach (var kvp in statements.Where(kvp => kvp.Value.Subject.ToString().Equals(subscriptionUri.ToString()) || kvp.Value.Equals(hasSubscription)))
                {
                    list.DeleteMeta(kvp.Key);
                }
            }
            // The status is 200 whether or not the subscription existed; a missing one simply
            // removes nothing.
            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            return null;
        }

        /// <summary>
        /// Only a statement of the addressed subscription is deleted; any other id answers 404.
        /// </summary>
        private static Stream DeleteSubscriptionMeta(Uri listUri, IList<string> uriParts, IWebOperationContext context,
                                                     IXmlInformationStoreDataStorage dataStorage)
        {
            var list = XmlInformationStore.Read(dataStorage, listUri);
            var id = uriParts[4];
            // The && keeps DeleteMeta from running on an id that is not this subscription's. A
            // false return from DeleteMeta also gives 404. A matching statement already proves the
            // subscription exists, so no separate existence check is made.
            if (IsSubscriptionStatement(list.ReadMeta(), id, GenerateSubscriptionUri(listUri, uriParts[3])) && list.DeleteMeta(id))
                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            else
                context.OutgoingResponse.SetStatusAsNotFound();
            return null;
        }

        private static IEnumerable<Triple> GetStatementsFromStream(Stream inputStream)
        {
            var parser = new MetaDataParser();
            var statements = parser.Parse(inputStream);
            // Returns only the parsed triples, without their keys.
            return statements.GetStatements().Values;
        }

        /// <summary>
        /// Creates each statement in turn and returns the meta id of the last. With no statements
        /// it returns the empty string, and both callers check for statements before calling.
        /// </summary>
        private static string AddStatementsToStore(IInformationStore store, IEnumerable<Triple> statements)
        {
            var result = string.Empty;

            foreach (var stmt in statements)
            {
                result = store.CreateMeta(stmt);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds each triple with the subscription URI as subject, keeping predicate and
        /// object. ToList runs this at once rather than lazily on each
        /// enumeration.
        /// </summary>
        private static IEnumerable<Triple> SetSubjectUri(IEnumerable<Triple> statements, Uri uri)
        {
            // The graph is used only to create the subject node.
            var graph = new Graph();
            return
                statements.Select(
                    stmt => new Triple(graph.CreateUriNode(uri), stmt.Predicate, stmt.Object)).
                    ToList();
        }

        private static bool SubscriptionExists(Uri listUri, Uri subscriptionUri, IXmlInformationStoreDataStorage dataStorage)
        {
            var list = XmlInformationStore.Read(dataStorage, listUri);
            var statements = list.ReadMeta().Values;

            // The URIs are compared as text, so a URI written differently counts as a different
            // subscription.
            var count = statements.Where(statement => statement.Subject.ToString().Equals(subscriptionUri.ToString())).Count();
            return count > 0;
        }

        /// <summary>
        /// True when the id names a statement whose subject is the subscription.
        /// </summary>
        private static bool IsSubscriptionStatement(IDictionary<string, Triple> statements, string id, Uri subscriptionUri)
        {
            Triple statement;
            // TryGetValue comes first, so an unknown id gives false rather than an exception.
            return statements.TryGetValue(id, out statement) && statement.Subject.ToString().Equals(subscriptionUri.ToString());
        }

        private static Uri GenerateSubscriptionUri(Uri listUri, string subscriptionId)
        {
            // Uses the same pattern as creation, so an id from the path maps back to the subject
            // URI that was stored.
            return new Uri(string.Format("{0}/{1}/{2}", listUri, SubscriptionUriPart, subscriptionId));
        }

        /// <summary>
        /// The list meta statement that lists a subscription, read by ReadSubscriptionsFromListMeta.
        /// </summary>
        private static Triple CreateHasSubscriptionStatement(Uri listUri, Uri subscriptionUri)
        {
            var graph = new Graph();
            // The subject is the list, the predicate is hassubscription in the meta namespace and
            // the object is the subscription. DeleteSubscription matches this triple with Equals
            // when removing a subscription.
            return new Triple(graph.CreateUriNode(listUri), graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "hassubscription")), graph.CreateUriNode(subscriptionUri));
        }

        private static bool ValidateStatements(IEnumerable<Triple> statements, Uri subscriptionUri)
        {
            // True when no statement has another subject, which also holds for an empty sequence.
            // Callers that need content check Any or the count themselves.
            var count = statements.Where(statement => !statement.Subject.ToString().Equals(subscriptionUri.ToString())).Count();
            return count == 0;
        }
    }
}
