/*
 * Serves the Seldavex REST API as a WCF service: GET, POST, PUT and DELETE each arrive here and
 * are handed to the data space engines chosen for the request. The constructor reads
 * configuration, makes sure the App_Data\Service folder exists, opens the file meta storage there
 * and keeps the URI segments of the current request. Each request runs the same way. It logs the
 * request, asks DataSpaceEnginesSelector for engines, passes the same URI segments and meta
 * storage to each engine in turn, and stops at the first engine whose response status is not a
 * success. The response is logged in a finally block. When no engine matches, the reply is a 404
 * with no body.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.Configuration;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;
using SyleRo.Seldavex.Interface;

namespace SyleRo.Seldavex
{
    /// <summary>
    /// With PerCall a new instance, and so a new constructor run, serves every request, which is
    /// why the URI segments can be kept in a readonly field.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DataGridService : ISeldavexRest
    {
        public DataGridService()
        {
            _logging = new Logging(GetType().Name, true);

            _logging.Log.Debug("DataGridService Instance started");

            // If the section is absent the cast yields null, so the next line would throw during
            // construction.
            var config = (SeldavexSectionHandler)ConfigurationManager.GetSection("syleRo/dataGridService");
            // The comparison is exact and case-sensitive, so only the value "Db" sets the flag.
            _useDbForServiceMeta = config.DefaultServiceMetaDataStorageConfigSection.StorageType == "Db";

            var dir = Tools.BaseDir;
            if (!Directory.Exists(dir + @"\App_Data"))
            {
                // A failure to create the folder is logged and swallowed, so construction goes on
                // and any error shows up later when storage is used.
                try
                {
                    Directory.CreateDirectory(dir + @"\App_Data");
                }
                catch (Exception e1)
                {
                    _logging.Log.ErrorFormat("Could not create Folder for XML files: {0}", e1);
                    Console.WriteLine(e1.Message);
                }
            }
            // With a base dir of C:\site this gives C:\site\App_Data\Service\, and the meta file
            // below is service.meta inside it.
            var seldavexMetaStorageFolderName = String.Format(@"{0}\{1}", dir, @"App_Data\Service\");
            if (!Directory.Exists(seldavexMetaStorageFolderName))
            {
                try
                {
                    Directory.CreateDirectory(seldavexMetaStorageFolderName);
                }
                catch (Exception e1)
                {
                    _logging.Log.ErrorFormat("Could not create Folder for meta storage: {0}", e1);
                    Console.WriteLine(e1.Message);
                }
            }
            _seldavexMetaStorage = new FileMetaStorage(seldavexMetaStorageFolderName + @"\service.meta");

            // NoContextInitialized always throws, so the wrapper below is only built when a web
            // context exists.
            if (WebOperationContext.Current == null)
            {
                NoContextInitialized();
            }
            var operationContext = new WebOperationContextWrapper(WebOperationContext.Current);

            // A null URI part list becomes an empty array, so later Count and ToArray calls see
            // zero segments instead of null.
            _uriSegments = operationContext.IncomingRequest.UriParts ?? new string[] { };
        }

        /// <summary>
        /// constructor for tests
        /// </summary>
        public DataGridService(IMetaStorage seldavexMetaStorage)
        {
            // The test constructor reads no configuration, creates no folders and never sets
            // _uriSegments, so that field stays null.
            _logging = new Logging(GetType().Name, true);

            _logging.Log.Info("\r\n\r\nDataGridService Instance started");

            _seldavexMetaStorage = seldavexMetaStorage;
        }

        /// <summary>
        /// The response is logged in finally, so it is written even when reading throws.
        /// </summary>
        public Stream ReadAll()
        {
            LogRequest();
            try
            {
                _logging.Log.DebugFormat("Requested all resources");
                return ReadAllResources();
            }
            finally
            {
                LogResponse();
            }
        }

        public Stream CreateAllUris(Stream stream)
        {
            LogRequest();
            try
            {
                // A null rest is passed, and Create never reads that argument, since engines get
                // the URI from _uriSegments.
                return Create(null, stream);
            }
            finally
            {
                LogResponse();
            }
        }

        public Stream UpdateAllUris(Stream stream)
        {
            LogRequest();
            try
            {
                return Update(null, stream);
            }
            finally
            {
                LogResponse();
            }
        }

        public Stream DeleteAllUris()
        {
            LogRequest();
            try
            {
                return Delete(null);
            }
            finally
            {
                LogResponse();
            }
        }

        /// <summary>
        /// The rest argument is only logged, and the result comes from the same ReadAllResources
        /// path as ReadAll.
        /// </summary>
        public Stream Read(string rest)
        {
            if (WebOperationContext.Current == null)
            {
                NoContextInitialized();
            }
            IWebOperationContext context = new WebOperationContextWrapper(WebOperationContext.Current);
            Uri baseUri = context.IncomingRequest.UriTemplateMatch.BaseUri;
            _logging.Log.Info("BaseUri: Host: " + baseUri.Host + ", Path: " + baseUri.AbsolutePath);
            LogRequest();
            try
            {
                _logging.Log.DebugFormat("Requested resource: {0}", rest);
                return ReadAllResources();
            }
            finally
            {
                LogResponse();
            }
        }

        public Stream Create(string rest, Stream stream)
        {
            LogRequest();
            try
            {
                if (WebOperationContext.Current == null)
                {
                    NoContextInitialized();
                }
                IWebOperationContext context = new WebOperationContextWrapper(WebOperationContext.Current);

                // The body is buffered before engine selection, so each engine can read it again
                // from position 0.
                stream = CopyIncomingStreamIntoMemoryStream(context, stream);

                var dses = new DataSpaceEnginesSelector().GetDataSpaceEnginesForRequest(context, _seldavexMetaStorage);
                // Zero engines means no handler owns this URI, so the request ends as a 404.
                if (dses.Count() == 0)
                {
                    return RequestedResourceNotFound();
                }

                return IterateOverDataSpaceEngines(stream, dses, context);
            }
            finally
            {
                LogResponse();
            }
        }

        /// <summary>
        /// Chains engines: each gets the stream the previous one returned, rewound. For engines A
        /// and B, if A sets 201 and B sets 409, B's stream is returned and a warning is logged. If
        /// all succeed, the last engine's stream is returned.
        /// </summary>
        private Stream IterateOverDataSpaceEngines(Stream stream, IEnumerable<IDataSpaceEngine> dses, IWebOperationContext context)
        {
            foreach (var dse in dses)
            {
                // A previous engine may have left the position at the end, so rewinding lets the
                // next one read from the start.
                stream.Position = 0;
                stream = dse.Create(_uriSegments.ToArray(), stream, context, _seldavexMetaStorage);
                if (context.OutgoingResponse.StatusCode == HttpStatusCode.OK || context.OutgoingResponse.StatusCode == HttpStatusCode.Created)
                {
                    continue;
                }
                _logging.Log.Warn("Create not successfull");
                return stream;
            }

            return stream;
        }

        #region PUT

        /// <summary>
        /// Works like Create but selects engines before buffering, also treats a null selection as
        /// not found, and returns null instead of the engine's stream on failure.
        /// </summary>
        public Stream Update(string rest, Stream stream)
        {
            LogRequest();
            try
            {
                if (WebOperationContext.Current == null)
                {
                    NoContextInitialized();
                }
                IWebOperationContext context = new WebOperationContextWrapper(WebOperationContext.Current);

                var dses = new DataSpaceEnginesSelector().GetDataSpaceEnginesForRequest(context, _seldavexMetaStorage);
                if (dses == null || dses.Count() == 0)
                {
                    return RequestedResourceNotFound();
                }

                stream = CopyIncomingStreamIntoMemoryStream(context, stream);

                foreach (var dse in dses)
                {
                    stream.Position = 0;
                    stream = dse.Update(_uriSegments.ToArray(), stream, context, _seldavexMetaStorage);
                    if (context.OutgoingResponse.StatusCode == HttpStatusCode.OK || context.OutgoingResponse.StatusCode == HttpStatusCode.Created)
                    {
                        continue;
                    }
                    _logging.Log.Warn("Update not successfull");
                    return null;
                }

                return stream;
            }
            finally
            {
                LogResponse();
            }
        }

        /// <summary>
        /// Copies at most Content-Length bytes in 4096-byte chunks and stops early when the source
        /// ends. For a length of 10000 the reads are 4096, 4096 and 1808. A negative length is
        /// clamped to 0 and gives an empty stream.
        /// </summary>
        private Stream CopyIncomingStreamIntoMemoryStream(IWebOperationContext context, Stream incomingStream)
        {
            long remaining = Math.Max(0L, Convert.ToInt64(context.IncomingRequest.ContentLength));
            var memoryStream = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (remaining > 0)
            {
                // The cast cannot overflow, because the count is never above the 4096-byte buffer
                // length.
                int read = incomingStream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read <= 0)
                {
                    break;
                }
                memoryStream.Write(buffer, 0, read);
                remaining -= read;
            }
            // The stream is rewound so the first consumer reads the copied body from the start.
            memoryStream.Position = 0;
            
            return memoryStream;
        }
        #endregion

        #region DELETE

        /// <summary>
        /// Unlike Create and Update, only 200 counts as success here, so an engine answering 201
        /// stops the loop with a null result. With no context this path logs a warning, not an
        /// error, before throwing.
        /// </summary>
        public Stream Delete(string rest)
        {
            LogRequest();
            try
            {
                if (WebOperationContext.Current == null)
                {
                    _logging.Log.Warn("No context initialized");
                    throw new WebException("No context initialized");
                }
                IWebOperationContext context = new WebOperationContextWrapper(WebOperationContext.Current);

                var dses = new DataSpaceEnginesSelector().GetDataSpaceEnginesForRequest(context, _seldavexMetaStorage);
                if (dses == null || dses.Count() == 0)
                {
                    return RequestedResourceNotFound();
                }

                // The result stays null unless at least one engine runs.
                Stream stream = null;

                foreach (var dse in dses)
                {
                    stream = dse.Delete(_uriSegments.ToArray(), context, _seldavexMetaStorage);
                    if (context.OutgoingResponse.StatusCode == HttpStatusCode.OK)
                    {
                        continue;
                    }
                    _logging.Log.Warn("Update not successfull");
                    return null;
                }

                return stream;
            }
            finally
            {
                LogResponse();
            }
        }
        #endregion

        #region Logging


        /// <summary>
        /// Newlines in the headers become " | " so each request fits on one log line. Segments
        /// ["a","b"] log as "a/b", and null segments, as with the test constructor, log as "/".
        /// </summary>
        private void LogRequest(string requestBody = "")
        {
            var body = (string.IsNullOrEmpty(requestBody) ? "" : string.Format(" | Body: ({0})", requestBody));
            IIncomingWebRequestContext context = new WebOperationContextWrapper(WebOperationContext.Current).IncomingRequest;
            string header = context.Headers.ToString();
            if (!string.IsNullOrEmpty(header))
                header = header.Replace("\n", " | ");
            var uri = _uriSegments == null ? "/" : string.Join("/", _uriSegments.ToArray());
            _logging.Log.InfoFormat("Request:  {0} {1} | Header: ({2}){3}", context.Method, uri, header, body);
        }

        private void LogResponse()
        {
            IOutgoingWebResponseContext context = new WebOperationContextWrapper(WebOperationContext.Current).OutgoingResponse;
            string header = context.Headers.ToString();
            if (!string.IsNullOrEmpty(header))
                header = header.Replace("\n", " | ");
            // The same status is formatted twice: {0:d} gives the number and {0} the enum name, so
            // a 404 logs as "404 - NotFound".
            _logging.Log.InfoFormat("Response: {0:d} - {0} {1} | Header: ({2})", context.StatusCode, context.StatusDescription, header);
        }

        /// <summary>
        /// Always throws, so callers can treat code after it as having a context.
        /// </summary>
        private void NoContextInitialized()
        {
            _logging.Log.Error("No context initialized");
            throw new WebException("No context initialized");
        }

        /// <summary>
        /// Sets 404 with the body suppressed and returns null, which callers pass straight back as
        /// the response stream.
        /// </summary>
        private Stream RequestedResourceNotFound()
        {
            IWebOperationContext context = new WebOperationContextWrapper(WebOperationContext.Current);
            context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            context.OutgoingResponse.SuppressEntityBody = true;
            // The first segment names the resource; an empty URI names the root, "/".
            context.OutgoingResponse.StatusDescription = "The requested resource \"" + (_uriSegments.Count > 0 ? _uriSegments[0] : "/") + "\" can not be found.";
            _logging.Log.Warn(context.OutgoingResponse.StatusDescription);
            return null;
        }

        #endregion

        public const string SchemaUrl = "schema";
        /// <summary>
        /// Holds the segments of the URI; engines receive them as an array.
        /// </summary>
        private readonly IList<string> _uriSegments;
        /// <summary>
        /// The single meta storage, passed both to the engine selector and to every engine it
        /// returns.
        /// </summary>
        private readonly IMetaStorage _seldavexMetaStorage;
        private readonly Logging _logging;
        private readonly bool _useDbForServiceMeta;
        public const string MetaUrl = "meta";

        /// <summary>
        /// Starts from an empty MemoryStream and gives each engine the stream returned by the
        /// previous one. A 200 or 201 response rewinds the stream so the next engine, or finally
        /// WCF, reads it from the start. Any other status returns null.
        /// </summary>
        private Stream ReadAllResources()
        {
            if (WebOperationContext.Current == null)
            {
                NoContextInitialized();
            }
            IWebOperationContext context = new WebOperationContextWrapper(WebOperationContext.Current);

            IEnumerable<IDataSpaceEngine> dses = new DataSpaceEnginesSelector().GetDataSpaceEnginesForRequest(context, _seldavexMetaStorage);
            if (dses == null || dses.Count() == 0)
            {
                _logging.Log.WarnFormat("DSE not found");
                return RequestedResourceNotFound();
            }

            Stream stream = new MemoryStream();

            foreach (var dse in dses)
            {
                _logging.Log.DebugFormat("requested DSE: \"{0}\"", dse);
                stream.Position = 0;
                stream = dse.Read(_uriSegments.ToArray(), stream, context, _seldavexMetaStorage);
                if (context.OutgoingResponse.StatusCode == HttpStatusCode.OK || context.OutgoingResponse.StatusCode == HttpStatusCode.Created)
                {
                    stream.Position = 0;
                    continue;
                }
                _logging.Log.WarnFormat("read failed in DSE");
                return null;
            }
            return stream;
        }
    }
}
