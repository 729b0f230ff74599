/*
 * Serves the metadata statements of a list over HTTP: POST to listname/meta adds statements parsed
 * from an N3 body, GET reads all of them or one by id, PUT replaces one, and DELETE removes one.
 * Each public method turns uriParts[0] into the list URI, and the store for that list is loaded
 * into the Store field only while it is still null. That store is then kept for every later call
 * on the same instance, whatever list URI those calls carry. Outcomes go into the outgoing
 * response status, headers and description; the returned stream is either a new body or the
 * unchanged input stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Exceptions;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Meta.N3;
using SyleRo.Seldavex.Core.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;
using VDS.RDF;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class MetaHandler : IHandler
    {
        /// <summary>
        /// Named after the runtime type, so a subclass logs under its own name.
        /// </summary>
        private readonly Logging _logging;
        /// <summary>
        /// Set only when null, by whichever operation runs first; assigning it beforehand makes the
        /// handler use that store instead of reading one from dataStorage.
        /// </summary>
        public IInformationStore Store;

        public MetaHandler()
        {
            _logging = new Logging(GetType().Name);
        }

        /// <summary>
        /// The length test comes before uriParts[1] is read, so shorter or longer URIs return false
        /// without an index error. POST needs exactly two segments; GET, PUT and DELETE take two or
        /// three, e.g. ['shop','meta','s1'] is accepted for GET but refused for POST.
        /// </summary>
        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            if (uriParts.Length == 2 && uriParts[1] == "meta" && context.IncomingRequest.Method == "POST")
                return true;
            if ((uriParts.Length == 2 || uriParts.Length == 3) && uriParts[1] == "meta" && context.IncomingRequest.Method == "GET")
                return true;
            if ((uriParts.Length == 2 || uriParts.Length == 3) && uriParts[1] == "meta" && context.IncomingRequest.Method == "PUT")
                return true;
            if ((uriParts.Length == 2 || uriParts.Length == 3) && uriParts[1] == "meta" && context.IncomingRequest.Method == "DELETE")
                return true;
            
            return false;
        }

        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            // The list URI built from the first segment selects the store to load and prefixes the
            // Location header.
            Uri listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            return CreateXmlListMeta(listUri, inputStream, context, dataStorage);
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            Uri listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            return ReadXmlListMeta(listUri, uriParts, inputStream, context, dataStorage);
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            Uri listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            if (uriParts.Length == 2) // uri: data/listname/meta (PUT is only valid for item uris)
            {
                // Rejected before the store is loaded, so nothing is read for this case.
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                return inputStream;
            }
            return UpdateXmlListMeta(listUri, uriParts, inputStream, context, dataStorage);
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            Uri listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // Unlike Update, the store is loaded before the segment count is checked, so even a
            // rejected two-segment request reads the list.
            if (Store == null)
                Store = XmlInformationStore.Read(dataStorage, listUri);

            if (uriParts.Length == 2 ) // uri: data/listname/meta (INVALID for DELETE)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                return null;
            }
            
            // uri: data/listname/meta/statementid
            var statementId = uriParts[2];
            // The result of DeleteMeta alone picks 200 or 404, and null is returned as the body
            // either way.
            context.OutgoingResponse.StatusCode = Store.DeleteMeta(statementId) ? HttpStatusCode.OK : HttpStatusCode.NotFound;
            return null;
        }

        /// <summary>
        /// Stores each parsed statement and each URL-template triple through Store.CreateMeta, then
        /// answers 201. Only N3ParseException is caught and turned into 400 with the body
        /// suppressed; a failure inside Parse happens before any CreateMeta call, so nothing is
        /// stored.
        /// </summary>
        private Stream CreateXmlListMeta(Uri listUri, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            var metaDataParser = new MetaDataParser();
            if (Store == null)
                Store = XmlInformationStore.Read(dataStorage, listUri);

            try
            {
                var metaDataGraph = metaDataParser.Parse(inputStream);
                var metaStatements = metaDataGraph.GetStatements();
                if (metaStatements.Count == 1)
                {
                    // this is a statement
                    foreach (var id in metaStatements.Values.Select(stmt => Store.CreateMeta(new Triple(stmt.Subject, stmt.Predicate, stmt.Object))))
                    {
                        context.OutgoingResponse.Headers["Location"] = listUri + "/meta/" + id;
                    }
                    
                }
                else
                {
                    // With zero or several statements, none of the new ids reach the response.
                    foreach (var statement in metaStatements.Values)
                    {
                        Store.CreateMeta(new Triple(statement.Subject, statement.Predicate, statement.Object));
                    }
                }
                // URL templates are stored whatever the number of statements.
                var urltemplates = UrlTemplatesToStatements(metaDataGraph.GetUrlTemplates());
                foreach (var urltemplate in urltemplates)
                {
                    Store.CreateMeta(new Triple(urltemplate.Subject, urltemplate.Predicate, urltemplate.Object));
                }
                // Reached only when nothing threw, after all statements and templates are stored.
                context.OutgoingResponse.StatusCode = HttpStatusCode.Created;
            }
            catch (N3ParseException e)
            {
                _logging.Log.WarnFormat("{0}", e);
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest; 
                context.OutgoingResponse.SuppressEntityBody = true;
                context.OutgoingResponse.StatusDescription = "Wrong format";
            }
            return inputStream;
        }

        private IEnumerable<Triple> UrlTemplatesToStatements(IEnumerable<UrlTemplate> urltemplates)
        {
            // A template can give several triples; ToList gathers them all before the caller
            // writes any to the store.
            return urltemplates.SelectMany(template => template.ToRdf()).ToList();
        }

        /// <summary>
        /// Two segments return every statement serialised as RDF/XML; three return one statement's
        /// ToString text as text/plain, or 404 with the input stream echoed back when the id is
        /// unknown.
        /// </summary>
        private Stream ReadXmlListMeta(Uri listUri, IList<string> uriParts, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            if (Store == null)
                Store = XmlInformationStore.Read(dataStorage, listUri);

            if (uriParts.Count == 2)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                context.OutgoingResponse.ContentType = "application/rdf+xml";
                return new MemoryStream(Encoding.UTF8.GetBytes(Core.Tools.ToRdf(Store.ReadMeta().Values)));
            }

            // The whole dictionary is fetched even for a single lookup by the id from the third
            // segment.
            var stmtDictionary = Store.ReadMeta();
            var statementId = uriParts[2];
            if (stmtDictionary.ContainsKey(statementId))
            {
                var buffer = Encoding.UTF8.GetBytes(stmtDictionary[statementId].ToString());
                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                context.OutgoingResponse.ContentType = "text/plain";
                return new MemoryStream(buffer);
            }

            context.OutgoingResponse.SetStatusAsNotFound();
            return inputStream;
        }

        /// <summary>
        /// Unknown id gives 404, an unparsable body 400 Wrong format, zero or several statements
        /// 400, and exactly one statement is written under the same id and answered with 200.
        /// </summary>
        private Stream UpdateXmlListMeta(Uri listUri, IList<string> uriParts, Stream inputStream, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            if (Store == null)
                Store = XmlInformationStore.Read(dataStorage, listUri);

            // Update has already refused two-segment URIs, so the third segment is present here.
            var statementId = uriParts[2];

            // Existence is checked before the body is parsed, so an unknown id gives 404 even for
            // malformed input; a parse error on a known id gives 400 as in CreateXmlListMeta.
            if (Store.ExistsMeta(statementId))
            {
                var metaDataParser = new MetaDataParser();
                MetaData metaDataGraph;
                try
                {
                    metaDataGraph = metaDataParser.Parse(inputStream);
                }
                catch (N3ParseException e)
                {
                    _logging.Log.WarnFormat("{0}", e);
                    context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    context.OutgoingResponse.SuppressEntityBody = true;
                    context.OutgoingResponse.StatusDescription = "Wrong format";
                    return inputStream;
                }
                var metaStatements = metaDataGraph.GetStatements();

                if (metaStatements.Count == 1)
                {
                    foreach (var stmt in metaStatements.Values)
                    {
                        // The statement keeps its identifier after replacement.
                        Store.UpdateMeta(statementId, new Triple(stmt.Subject, stmt.Predicate, stmt.Object));
                        // Count is 1 here, so the loop body runs once with or without the break.
                        break;
                    }
                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    context.OutgoingResponse.SuppressEntityBody = true;
                    context.OutgoingResponse.StatusDescription = "Statement updated";
                    return inputStream;
                }
                
                // Zero statements also end here, so an empty but parsable body is refused.
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.SuppressEntityBody = true;
                context.OutgoingResponse.StatusDescription = "Only one statement/request allowed";
                return inputStream;
            }
            
            // Unlike the 404 in ReadXmlListMeta, the body is suppressed here.
            context.OutgoingResponse.SetStatusAsNotFound();
            context.OutgoingResponse.SuppressEntityBody = true;
            return inputStream;
        }
    }
}
