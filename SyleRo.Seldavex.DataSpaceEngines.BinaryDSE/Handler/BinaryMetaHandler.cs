/*
 * Serves REST requests on the meta statements of binary files, addressed as resource/file/meta or
 * resource/file/meta/statementId. Each method takes the second URI part as the file name, and all
 * reads and writes go through one BinaryMetaStore rooted at the default meta folder or a subfolder
 * of it. Statements arrive as N3 parsed by MetaDataParser, and a parse error becomes a 400
 * response. Each method sets status codes and headers on the outgoing response itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using VDS.RDF;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Exceptions;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Meta.N3;
using SyleRo.Seldavex.Core.Web.Interfaces;
using SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.BinaryStorages;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.Handler
{
    public class BinaryMetaHandler : IHandler
    {
        private readonly Logging _logging;
        private readonly BinaryMetaStore _metaStore;

        /// <summary>
        /// Uses the default meta folder, which is the same folder BinaryDseTools gives for the
        /// files.
        /// </summary>
        public BinaryMetaHandler()
        {
            _logging = new Logging(GetType().Name);
            _metaStore = new BinaryMetaStore(BinaryDseTools.BinaryMetaInformationStorePath);
        }

        /// <summary>
        /// Appends the subfolder with a forward slash after the backslash-terminated default path;
        /// BinaryMetaStore creates the folder if it does not exist.
        /// </summary>
        public BinaryMetaHandler(string subfolder)
        {
            _logging = new Logging(GetType().Name);
            _metaStore = new BinaryMetaStore(BinaryDseTools.BinaryMetaInformationStorePath + "/" + subfolder);
        }

        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context,
                                            IXmlInformationStoreDataStorage dataStorage)
        {
            // Matches when meta is the last part (the whole set) or the second to last (a single
            // statement); fewer than two parts never match, which also keeps the index from going
            // below zero.
            return uriParts.Length > 1 && (uriParts[uriParts.Length - 1].Equals("meta") ||
                                           uriParts[uriParts.Length - 2].Equals("meta"));
        }

        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context,
                             IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            string fileName = uriParts[1];

            var parser = new MetaDataParser();

            try //Check for N3 parse errors
            {
                // Parsing happens inside the try, so any N3ParseException becomes a 400 with no
                // body.
                MetaData metaData = parser.Parse(inputStream);
                IDictionary<int, Triple> statements = metaData.GetStatements();

                //Only one statement per request is allowed
                if (statements.Count == 1)
                {
                    // Select is lazy: CreateMetaForFile runs only when the foreach below
                    // enumerates stmtIds, so removing that loop would store nothing.
                    var stmtIds =
                        statements.Values.Select(
                            stmt =>
                            _metaStore.CreateMetaForFile(fileName,
                                                         new Triple(stmt.Subject, stmt.Predicate, stmt.Object)));
                    foreach (string stmtId in stmtIds)
                    {
                        context.OutgoingResponse.Headers["Location"] = BinaryDseTools.GetResourceUri(uriParts[0], fileName, context) + "/meta/" + stmtId;
                    }
                }
                else // create single statement for each Triple
                {
                    // Several statements, or none, are stored without a Location header; zero
                    // statements still return 201.
                    foreach (Triple stmt in statements.Values)
                    {
                        _metaStore.CreateMetaForFile(fileName,
                                                     new Triple(stmt.Subject, stmt.Predicate, stmt.Object));
                    }
                }
                context.OutgoingResponse.StatusCode = HttpStatusCode.Created;
                // The request stream itself is returned as the response body.
                return inputStream;
            }
            catch (N3ParseException n3ParseException)
            {
                _logging.Log.WarnFormat("{0}", n3ParseException);
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.SuppressEntityBody = true;
                context.OutgoingResponse.StatusDescription = "Wrong format";
                return inputStream;
            }
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta,
                           IXmlInformationStoreDataStorage dataStorage)
        {
            string fileName = uriParts[1];
            // A path ending in meta returns every statement of the file as RDF/XML through
            // Core.Tools.ToRdf.
            if (uriParts[uriParts.Length - 1] == "meta")
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                context.OutgoingResponse.ContentType = "application/rdf+xml";
                return new MemoryStream(Encoding.UTF8.GetBytes(
                    Core.Tools.ToRdf(_metaStore.ReadMetaForFile(fileName).Values)));
            }
            var statements = _metaStore.ReadMetaForFile(fileName);
            // Otherwise the last part is looked up as a statement id, and the triple's ToString
            // output is returned as plain text; an unknown id gives 404.
            string desiredStmt = uriParts[uriParts.Length - 1];
            if (statements.ContainsKey(desiredStmt))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(
                    statements[desiredStmt].ToString());

                context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                context.OutgoingResponse.ContentType = "text/plain";
                return new MemoryStream(bytes);
            }
            context.OutgoingResponse.SetStatusAsNotFound();
            return inputStream;
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context,
                             IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            string fileName = uriParts[1];
            // The last URI part is the statement id; e.g. files/a.mp3/meta/7 updates statement 7
            // of a.mp3.
            string stmtId = uriParts.Last();

            // Existence is checked before parsing, so an unknown id gives 404 even if the body is
            // malformed; a malformed body on a known id gives 400 as in Create.
            if (_metaStore.ExistsMetaForFile(fileName, stmtId))
            {
                var parser = new MetaDataParser();
                MetaData metaData;
                try
                {
                    metaData = parser.Parse(inputStream);
                }
                catch (N3ParseException n3ParseException)
                {
                    _logging.Log.WarnFormat("{0}", n3ParseException);
                    context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    context.OutgoingResponse.SuppressEntityBody = true;
                    context.OutgoingResponse.StatusDescription = "Wrong format";
                    return inputStream;
                }
                Dictionary<int, Triple> statements = metaData.GetStatements();
                if (statements.Count == 1)
                {
                    // The replacement keeps the original statement id.
                    var stmts = statements.Values.Select(statement => new Triple(statement.Subject,
                                                                                 statement.Predicate,
                                                                                 statement.Object));
                    foreach (Triple stmt in stmts)
                    {
                        // A false result from the store is reported as 500 and ends the request
                        // before the 200 below.
                        if (!_metaStore.UpdateMetaForFile(fileName, stmtId, stmt))
                        {
                            context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                            context.OutgoingResponse.StatusDescription = "Updating statement failed!";
                            return inputStream;
                        }
                        break; //Only one statement is allowed per request
                    }

                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    context.OutgoingResponse.SuppressEntityBody = true;
                    context.OutgoingResponse.StatusDescription = "Statement updated";
                    return inputStream;
                }
                // Zero or several parsed statements give 400 without touching the store.
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "Only one statement/request allowed";
                context.OutgoingResponse.SuppressEntityBody = true;
                return inputStream;
            }
            context.OutgoingResponse.SetStatusAsNotFound();
            context.OutgoingResponse.SuppressEntityBody = true;
            return inputStream;
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta,
                             IXmlInformationStoreDataStorage dataStorage)
        {
            string fileName = uriParts[1];
            // As in Update, the last part is taken as the statement id.
            string stmtId = uriParts.Last();

            // Delete returns no body; the store's boolean result decides between 200 and 404.
            context.OutgoingResponse.StatusCode = _metaStore.DeleteMetaForFile(fileName, stmtId)
                                                      ? HttpStatusCode.OK
                                                      : HttpStatusCode.NotFound;
            return null;
        }
    }
}
