using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Syndication;
using System.Text;
using System.Xml;
using VDS.RDF;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;
using SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.BinaryStorages;
using SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.FileMetaDataReader;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.Handler
{
    /// <summary>
    /// Handler for the BinaryDSE, manages access on /metadata level and /data level.
    /// 
    /// The implementation differs between access on directory and on single item
    /// </summary>
    public class BinaryHandler : IHandler
    {
        #region fields
        private readonly IBinaryMetaStore _metaStore;
        private readonly IBinaryFileStore _fileStore;
        #endregion


        #region constructors
        /// <summary>
        /// standard constructor
        /// </summary>
        public BinaryHandler()
        {
            _metaStore = new BinaryMetaStore(BinaryDseTools.BinaryMetaInformationStorePath);
            _fileStore = new BinaryFileStore(BinaryDseTools.BinaryFileInformationStorePath);
        }


        /// <summary>
        /// use this constructor if data should be arranged in subfolders
        /// </summary>
        /// <param name="subfolder"></param>
        public BinaryHandler(string subfolder)
        {
            _metaStore = new BinaryMetaStore(BinaryDseTools.BinaryMetaInformationStorePath + "/" + subfolder);
            _fileStore = new BinaryFileStore(BinaryDseTools.BinaryFileInformationStorePath + "/" + subfolder);
        }


        /// <summary>
        /// use this constructor if use is requested to provide his own implementation of the metaStorage (e.g.
        /// providing a metaStorage consisting of different medias
        /// </summary>
        /// <param name="metaStore"></param>
        public BinaryHandler(IBinaryMetaStore metaStore)
        {
            _metaStore = metaStore;
            _fileStore = new BinaryFileStore(BinaryDseTools.BinaryFileInformationStorePath);
        }


        /// <summary>
        /// use this constructor if use is requested to provide his own implementation of the metaStorage (e.g.
        /// providing a metaStorage consisting of different medias and arrange datas in a subfolder
        /// </summary>
        /// <param name="subfolder"></param>
        /// <param name="metaStore"></param>
        public BinaryHandler(string subfolder, IBinaryMetaStore metaStore)
        {
            _metaStore = metaStore;
            _fileStore = new BinaryFileStore(BinaryDseTools.BinaryFileInformationStorePath + "/" + subfolder);
        }
        #endregion


        #region interface implementation

        /// <summary>
        /// Determines if current handler is responsible for handling current HTTP-request
        /// </summary>
        /// <param name="uriParts">uriParts used for selecting the correct operationHandler</param>
        /// <param name="context">Information about client request and server response</param>
        /// <param name="dataStorage">Unused in this implementation</param>
        /// <returns>true if this Handler is responsible for handling the current request</returns>
        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context,
                                            IXmlInformationStoreDataStorage dataStorage)
        {
            // Any request whose path has a part exactly equal to "meta" is left to another
            // handler; every other path is taken here.
            return !uriParts.Contains("meta");
        }

        #region create

        /// <summary>
        /// Creates a new file within the SELDAVEX. Resource meta is generated and file content is stored.
        /// 
        /// =&lt; POST /{resource-name}/
        /// 
        /// The created resource is located under resource/{resource-name}/{resource-filename}
        /// </summary>
        /// <param name="uriParts">uriParts represent the requested resource path. An uriPart's value is a /-separated
        /// part of path. The path /path/to/resource are uriParts [path, to, resource]</param>
        /// <param name="inputStream">Stream of request-payload</param>
        /// <param name="context">Information about client request and server response</param>
        /// <param name="seldavexMeta">Metastore of the DataSpace (Unused here)</param>
        /// <param name="dataStorage">currentDataSpace's datastorage (Unused here)</param>
        /// <returns>null if OperationContext knows what has to be written to client, stream with payload if stream
        /// should be written to client</returns>
        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context,
                             IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            if (IsAccessOnCollection(uriParts))
            {
                return CreateNewFile(uriParts, inputStream, context);
            }
            else
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "Not REST-conformant behaviour: POST is not allowed " +
                                                             "on items!";
                return null;
            }
        }

        private static bool IsAccessOnCollection(string[] uriParts)
        {
            // One part, e.g. [photos], addresses the collection; two parts, e.g. [photos, a.png],
            // address an item. Three or more parts count as neither.
            return uriParts.Length == 1;
        }

        private Stream CreateNewFile(string[] uriParts, Stream inputStream, IWebOperationContext context)
        {
            string resourceName = uriParts[0];
            // A POST on a collection always has one uri part, so the name is a fresh Guid; the
            // second part is used only when Update falls through here for a missing file.
            string fileName = uriParts.Length == 1 ? Guid.NewGuid().ToString() : uriParts[1];

            // first create resource meta especially content type and date, then try to create the file
            CreateResourceMeta(context, resourceName, fileName);

            if (!_fileStore.Create(fileName, inputStream))
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                // On failure the request stream itself is returned as the response body, not null.
                return inputStream;
            }
            else
            {
                Uri resourceUri = BinaryDseTools.GetResourceUri(resourceName, fileName, context);
                // CreateResourceMeta already wrote a modified and a contentType statement, so
                // these two calls find them by predicate and overwrite them rather than adding
                // duplicates.
                UpdateModifiedDate(fileName, resourceUri);
                UpdateContentType(fileName, resourceUri, context.IncomingRequest.ContentType);
                // This must run after the store has consumed the stream, since it rewinds and
                // reads the same stream again.
                UpdateMetaStatementsFromFile(context, inputStream, resourceName, fileName);

                context.OutgoingResponse.StatusCode = HttpStatusCode.Created;
                context.OutgoingResponse.Location = BinaryDseTools.GetResourceUri(resourceName, fileName, context).ToString();
                return null;
            }
        }

        #endregion

        #region read
        /// <summary>
        /// Reads resource (either file on file-access or directory on directory-access
        /// 
        /// == access on file
        /// GET /{resource-name}/{file-name}
        /// </summary>
        /// <param name="uriParts">uriParts represent the requested resource path. An uriPart's value is a /-separated
        /// part of path. The path /path/to/resource are uriParts [path, to, resource]</param>
        /// <param name="inputStream">unused in this implementation</param>
        /// <param name="context">Information about client request and server response</param>
        /// <param name="seldavexMeta">Metastore of the DataSpace (Unused here)</param>
        /// <param name="dataStorage">currentDataSpace's datastorage (Unused here)</param>
        /// <returns>null if OperationContext knows what has to be written to client, stream with payload if stream
        /// should be written to client</returns>
        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context,
                           IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            // Anything that is not exactly two parts, including one part or three or more, is
            // served as a directory listing.
            return IsAccessOnItem(uriParts) ? ReadFile(uriParts, context) : ReadDirectory(uriParts, context);
        }

        private Stream ReadFile(string[] uriParts, IWebOperationContext context)
        {
            string fileName = uriParts[1];
            // Rejects empty names, "." and "..", and names with characters that
            // Path.GetInvalidFileNameChars lists, so the name cannot leave the store's folder.
            if (!IsPlainFileName(fileName))
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                return null;
            }

            // With no contentType statement the response falls back to application/octet-stream.
            string resourceContentType = GetResourceContentType(_metaStore.ReadMetaForFile(fileName));

            Stream resource = _fileStore.Read(fileName);

            context.OutgoingResponse.ContentType = resourceContentType;
            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;

            return resource;
        }

        private Stream ReadDirectory(string[] uriParts, IWebOperationContext context)
        {
            // The feed title is the collection name and its timestamp is server local time at the
            // moment of the request.
            var listOfItems = new SyndicationFeed(uriParts[0], "list of files currently stored in this resource",
                                                  null, "BinaryDSE", new DateTimeOffset(DateTime.Now));
            var items = new List<SyndicationItem>();

            // Every file in the store is listed, whichever collection name is in the path, since
            // the store is fixed at construction.
            foreach (var fileName in _fileStore.GetFilenames())
            {
                // at first create a new ListItem using fileName as title
                var item = new SyndicationItem {Title = new TextSyndicationContent(fileName)};

                // then read the meta of all statements related to the resource
                var resourceMeta = _metaStore.ReadMetaForFile(fileName);

                // find contentType by finding all statements with predicate contentType, then use
                // application/octetstream if it is not set, the first one otherwise
                var resourceMetaContentTypes =
                    resourceMeta.Values.Where(triple => triple.Predicate.ToString() ==
                                                    Namespaces.SyleroSeldavex + "contentType");
                // An empty metadata set gives application/octet-stream; if several contentType
                // statements exist, the first one enumerated is used.
                string contentType = resourceMetaContentTypes.Count() == 0
                                         ? "application/octet-stream"
                                         : ((ILiteralNode)resourceMetaContentTypes.First().Object).Value;

                item.Content = new UrlSyndicationContent(BinaryDseTools.GetResourceUri(uriParts[0], fileName,
                    context), contentType);
                items.Add(item);
            }

            // merge everything in the SyndicationFeed, save it and return it.
            listOfItems.Items = items;
            var stringBuilder = new StringBuilder();
            // Disposing the writer flushes the Atom XML into the StringBuilder before it is turned
            // into the response stream.
            using (var writer = new XmlTextWriter(new StringWriter(stringBuilder)))
            {
                writer.Formatting = Formatting.Indented;
                listOfItems.SaveAsAtom10(writer);
            }

            context.OutgoingResponse.ContentType = "application/atom+xml";
            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            var result = SyleRo.Seldavex.Core.Tools.StringToStream(stringBuilder.ToString());
            return result;
        }
        #endregion


        #region update

        /// <summary>
        /// Updates the resource (either file or directory).
        /// On directory access an HTTP 400 is return, on file access the file is updated and its meta
        /// If the file does not exist, it is created. The HTTP status code is set correctly
        /// 
        /// =&lt; PUT /{resource-name}/{file-name}
        /// 
        /// Not REST-conformant behaviour: PUT is not allowed on collections!
        /// </summary>
        /// <param name="uriParts">uriParts represent the requested resource path. An uriPart's value is a /-separated
        /// part of path. The path /path/to/resource are uriParts [path, to, resource]</param>
        /// <param name="inputStream">Stream of request-payload</param>
        /// <param name="context">Information about client request and server response</param>
        /// <param name="seldavexMeta">Meta information about the DataSpace</param>
        /// <param name="dataStorage">currentDataSpace's datastorage</param>
        /// <returns>null if OperationContext knows what has to be written to client, stream with payload if stream
        /// should be written to client</returns>
        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context,
                             IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            if (IsAccessOnItem(uriParts))
            {
                string fileName = uriParts[1];

                if (!IsPlainFileName(fileName))
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    return null;
                }

                // A PUT on a missing file creates it under the given name and answers 201 rather
                // than 200.
                if (!_fileStore.Exists(fileName))
                {
                    // if file does not exist then create it
                    return CreateNewFile(uriParts, inputStream, context);
                }
                else
                {
                    if (!_fileStore.Update(fileName, inputStream))
                    {
                        context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                        return null;
                    }
                    else
                    {
                        Uri resourceUri = BinaryDseTools.GetResourceUri(uriParts[0], fileName, context);
                        UpdateModifiedDate(fileName, resourceUri);
                        UpdateContentType(fileName, resourceUri, context.IncomingRequest.ContentType);
                        // As in creation, the request stream must be a MemoryStream, because it is
                        // reread here after the store update.
                        UpdateMetaStatementsFromFile(context, inputStream, uriParts[0], fileName);
                        context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                        return null;
                    }
                }
            }
            else
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = "Not REST-conformant behaviour: PUT is not allowed on " +
                                                             "collections!";
                return null;
            }
        }

        private static bool IsAccessOnItem(string[] uriParts)
        {
            return uriParts.Length == 2;
        }

        private static bool IsPlainFileName(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && fileName != "." && fileName != ".." &&
                   fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        #endregion

        #region delete
        /// <summary>
        /// Deletes either a file stored within this resource or it deletes the complete resource depending on given uri
        /// 
        /// *Deletion of specific object
        /// =&lt; DELETE /data/{object-id}
        /// 
        /// *delete collection
        /// =&lt; DELETE /data[/]
        /// </summary>
        /// <param name="uriParts">uriParts uriParts represent the requested resource path. An uriPart's value is a
        /// /-separated part of path. The path /path/to/resource are uriParts [path, to, resource]</param>
        /// <param name="context">Information about client request and server response</param>
        /// <param name="seldavexMeta">Meta information about the DataSpace</param>
        /// <param name="dataStorage">currentDataSpace's datastorage</param>
        /// <returns>null - always</returns>
        public Stream Delete(string[] uriParts, IWebOperationContext context,
                             IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            if (IsAccessOnCollection(uriParts))
            {
                // Access on Collection
                return DeleteCollection(uriParts, context, seldavexMeta);
            }
            else if (IsAccessOnItem(uriParts))
            {
                // Unlike Update, a name is checked here before Exists so that a bad name gets 400,
                // not 404.
                string fileName = uriParts[1];

                if (!IsPlainFileName(fileName))
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    return null;
                }

                // if file does not exist then return 404
                if (!_fileStore.Exists(fileName))
                {
                    context.OutgoingResponse.SetStatusAsNotFound();
                    return null;
                }
                else
                {
                    // Short-circuit: if the file deletion fails, its meta is not touched; if the
                    // meta deletion fails, the file is already gone and the answer is still 500.
                    if (!_fileStore.Delete(fileName) || !_metaStore.DeleteAllMetaForFile(fileName))
                    {
                        context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                        return null;
                    }
                    else
                    {
                        context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                        return null;
                    }
                }
            }
            else
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                return null;
            }
        }

        private Stream DeleteCollection(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // Files and meta of the whole store are removed first; the dataspace definition is
            // then removed even though neither call reports success.
            _fileStore.DeleteAllFiles();
            _metaStore.DeleteAllFiles();

            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            DeleteInformationStoreDefinitionFromServiceMetadata(uri, seldavexMeta);

            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            // The response carries a status only, no body.
            context.OutgoingResponse.SuppressEntityBody = true;
            context.OutgoingResponse.StatusDescription = "OK";

            return null;
        }

        /// <summary>
        /// delete relevant statements in seldavexMeta if an information store is deleted
        /// </summary>
        /// <param name="storeUri">uri of the information store</param>
        /// <param name="seldavexMeta">seldavex metastore</param>
        private static void DeleteInformationStoreDefinitionFromServiceMetadata(Uri storeUri, IMetaStorage seldavexMeta)
        {
            // Only statements that have the store uri as subject and the DataSpaceEngine predicate
            // are removed; other statements about the store remain.
            var seldavexMetastatements = seldavexMeta.ReadAll();

            // at first get all statements handling the uri of the information store
            var candidates =
                seldavexMetastatements.Where(
                    pair =>
                    pair.Value.Subject.ToString().Equals(storeUri.ToString()) &&
                    pair.Value.Predicate.ToString().Equals(Onthology.DataSpaceEngine)).Select(pair => pair.Key);

            // then delete all of them
            seldavexMeta.DeleteAll(candidates);
        }
        #endregion



        /// <summary>
        /// Takes care of creating the resource's meta
        /// 
        /// This meta contains date-time and content-type information
        /// </summary>
        /// <param name="context">Information about client request and server response</param>
        /// <param name="resourceName">current resource's name</param>
        /// <param name="fileName">name of the current file</param>
        private void CreateResourceMeta(IWebOperationContext context, string resourceName, string fileName)
        {

            // Each statement gets the same subject uri, rebuilt per call from resource name and
            // file name.
            CreateContentTypeMetaStatement(fileName, BinaryDseTools.GetResourceUri(resourceName, fileName, context),
                                           context.IncomingRequest.ContentType);
            CreateDateMetaStatement(fileName, BinaryDseTools.GetResourceUri(resourceName, fileName, context));
            CreateModifiedDateMetaStatement(fileName,
                                            BinaryDseTools.GetResourceUri(resourceName, fileName, context));
        }

        private void CreateContentTypeMetaStatement(string fileName, Uri subject, string obj)
        {
            CreateResourceMetaStatement(fileName, subject, Namespaces.SyleroSeldavex + "contentType", obj);
        }

        private void CreateDateMetaStatement(string fileName, Uri subject)
        {
            // The date is stored as a literal in the server's current culture format, so its text
            // depends on locale.
            CreateResourceMetaStatement(fileName, subject, Namespaces.SyleroSeldavex + "date",
                                        DateTime.Now.ToString());
        }

        private void CreateModifiedDateMetaStatement(string fileName, Uri subject)
        {
            CreateResourceMetaStatement(fileName, subject, Namespaces.SyleroSeldavex + "modified",
                                        DateTime.Now.ToString());
        }


        /// <summary>
        /// creates a new statement in the metastore
        /// </summary>
        /// <param name="fileName">current filename</param>
        /// <param name="subject">subject is an arbitrary uri</param>
        /// <param name="predicate">predicate is an arbitrary additional information for the subject</param>
        /// <param name="obj">obj is an arbitrary additional information for the predicate</param>
        private void CreateResourceMetaStatement(string fileName, Uri subject, string predicate, string obj)
        {
            // The graph only mints nodes for the triple; nothing is asserted into it.
            var floatingGraph = new Graph();
            var statement = new Triple(floatingGraph.CreateUriNode(subject), floatingGraph.CreateUriNode(new Uri(predicate)),
                                       floatingGraph.CreateLiteralNode(obj));
            _metaStore.CreateMetaForFile(fileName, statement);
        }

        private static string GetResourceContentType(IDictionary<string, Triple> fileMeta)
        {
            foreach (var key in fileMeta.Keys)
            {
                if (fileMeta[key].Predicate.ToString().Equals(Namespaces.SyleroSeldavex + "contentType"))
                    return ((ILiteralNode)fileMeta[key].Object).Value;
            }

            return "application/octet-stream";
        }

        private void UpdateModifiedDate(string fileName, Uri subject)
        {
            var resourceMeta = _metaStore.ReadMetaForFile(fileName);
            var graph = new Graph();
            var lastModifiedPredicate = Namespaces.SyleroSeldavex + "modified";

            var lastModifiedStatement = new Triple(graph.CreateUriNode(subject), graph.CreateUriNode(new Uri(lastModifiedPredicate)),
                                                   graph.CreateLiteralNode(DateTime.Now.ToString()));

            // if new file the datemeta does not exist, then create it. Store id in variable metaId.
            var metaId = StatementIdByPredicate(resourceMeta, lastModifiedPredicate) ?? _metaStore.CreateMetaForFile(fileName, lastModifiedStatement);

            // now update wherever id comes from
            _metaStore.UpdateMetaForFile(fileName, metaId, lastModifiedStatement);
        }

        private void UpdateContentType(string fileName, Uri uri, string contentType)
        {
            // Null or empty request content type is stored as application/octet-stream.
            if (contentType == null || contentType.Equals(string.Empty)) contentType = "application/octet-stream";

            var resourceMeta = _metaStore.ReadMetaForFile(fileName);
            var graph = new Graph();
            var contentTypePredicate = Namespaces.SyleroSeldavex + "contentType";

            var contentTypeStatement = new Triple(graph.CreateUriNode(uri), graph.CreateUriNode(new Uri(contentTypePredicate)),
                                                  graph.CreateLiteralNode(contentType));

            // if new file the contentType statement does not exist, then create it. Store id in variable metaId.
            var metaId = StatementIdByPredicate(resourceMeta, contentTypePredicate) ??
                         _metaStore.CreateMetaForFile(fileName, contentTypeStatement);

            // now update the statement
            _metaStore.UpdateMetaForFile(fileName, metaId, contentTypeStatement);
        }


        /// <summary>
        /// Try to generate metadata statements fron incomingstream. Only useful for pictures and audio/video files
        /// 
        /// dont forget to dispose inputStream if resultstream gets modified. has no effect if context is pointing
        /// to BinaryDSEContext, so disposing is made there
        /// </summary>
        /// <param name="context">current context</param>
        /// <param name="inputStream">content of request</param>
        /// <param name="resourceName">name of the resource</param>
        /// <param name="fileName">name of the addressed file</param>
        private void UpdateMetaStatementsFromFile(IWebOperationContext context, Stream inputStream, string resourceName,
                                                  string fileName)
        {
            Uri subject = BinaryDseTools.GetResourceUri(resourceName, fileName, context);
            var statements = _metaStore.ReadMetaForFile(fileName);
            // The cast throws InvalidCastException unless the request stream is a MemoryStream;
            // callers of Create and Update must hand one in. Rewinding to 0 is needed because the
            // file store has already read the stream to its end.
            var stream = (MemoryStream)inputStream;
            stream.Seek(0, SeekOrigin.Begin);

            IFileMetaDataReader reader = new MetaDataReaderFactory().GetReader(context);
            // No reader for this request means no extracted meta; the other statements remain as
            // they were.
            if (reader == null) return;

            var floatingGraph = new Graph();
            // Keys of the mapped dictionary must be absolute uri strings, because each one becomes
            // a predicate node through new Uri.
            var meta = MetaDataMapper.MapMetaToOntology(reader.ReadFileMeta(stream));

            foreach (var predicate in meta.Keys)
            {
                var statement = new Triple(floatingGraph.CreateUriNode(subject), floatingGraph.CreateUriNode(new Uri(predicate)),
                                          floatingGraph.CreateLiteralNode(meta[predicate]));

                string statementId = StatementIdByPredicate(statements, predicate);
                if (statementId == null)
                    _metaStore.CreateMetaForFile(fileName, statement);
                else
                    _metaStore.UpdateMetaForFile(fileName, statementId, statement);
            }
        }

        private static string StatementIdByPredicate(IDictionary<string, Triple> statements, string predicate)
        {
            // Returns null when no statement has the predicate, which callers use to decide
            // between create and update.
            return (from key in statements.Keys where statements[key].Predicate.ToString().Equals(predicate) select key).
                FirstOrDefault();
        }
        #endregion
    }
}
