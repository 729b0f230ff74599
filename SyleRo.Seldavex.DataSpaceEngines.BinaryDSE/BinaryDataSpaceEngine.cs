/*
 * Serves binary resources through the data space engine's create, read, update and delete calls by
 * handing each request to a handler that an IHandlerFactory picks from the URI parts and request
 * context. Each CRUD method forwards to that handler with a null data storage and returns the
 * handler's stream as the response body. Handler exceptions become HTTP status codes on the
 * outgoing response instead of propagating. When no handler matches, the status is 400.
 */
#region Using

using System;
using System.IO;
using System.Net;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;
using SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.Handler;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler;

#endregion

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE
{
    public class BinaryDataSpaceEngine : AbstractDataSpaceEngine
    {
        /// <summary>
        /// Built by appending the engine name to the Seldavex data space engine namespace; static,
        /// so one value is shared by all instances.
        /// </summary>
        public static Uri RdfConceptUri = new Uri(Namespaces.SyleroSeldavexDses + "BinaryDataSpaceEngine");

        /// <summary>
        /// Set once in a constructor and asked for a handler on every CRUD call.
        /// </summary>
        private readonly IHandlerFactory _binaryDseHandlerFactory;

        public BinaryDataSpaceEngine()
        {
            _binaryDseHandlerFactory = new BinaryDseHandlerFactory();
        }

        /// <summary>
        /// A null factory makes every CRUD call throw NullReferenceException, because GetHandler is
        /// called before each try block.
        /// </summary>
        public BinaryDataSpaceEngine(IHandlerFactory handlerFactory)
        {
            _binaryDseHandlerFactory = handlerFactory;
        }

        /// <summary>
        /// Only answers 201 Created with a location built from the first URI part; the input stream
        /// and meta storage are not read and no body is returned, and uriParts must hold at least
        /// one element.
        /// </summary>
        public override Stream ConfigureResource(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            Uri createdUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            context.OutgoingResponse.SetStatusAsCreated(createdUri);
            return null;
        }

        public override Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // GetHandler sits outside the try, so factory exceptions reach the caller;
            // BinaryDseHandlerFactory has already set 400 when it returns null, and the fallback
            // below sets it again so other factories get the same result.
            IHandler handler = _binaryDseHandlerFactory.GetHandler(uriParts, context, null);
            if (handler != null)
            {
                try
                {
                    return handler.Create(uriParts, inputStream, context, seldavexMeta, null);
                }
                catch (Exception ex)
                {
                    // Create has no separate not-found case: every handler failure becomes 500
                    // with the exception message as the status description.
                    context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    context.OutgoingResponse.StatusDescription = ex.Message;
                    return null;
                }
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            return null;
        }

        public override Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            IHandler handler = _binaryDseHandlerFactory.GetHandler(uriParts, context, null);
            if (handler != null)
            {
                try
                {
                    return handler.Read(uriParts, inputStream, context, seldavexMeta, null);
                }
                catch (FileNotFoundException)
                {
                    // This clause must come before the general one, since C# rejects a catch made
                    // unreachable by an earlier broader type; a missing file then gets 404 with a
                    // fixed description instead of 500.
                    context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    context.OutgoingResponse.StatusDescription = "File not found!";
                    return null;
                }
                catch (Exception ex)
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    context.OutgoingResponse.StatusDescription = ex.Message;
                    return null;
                }
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            return inputStream;
        }

        public override Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            IHandler handler = _binaryDseHandlerFactory.GetHandler(uriParts, context, null);
            if (handler != null)
            {
                try
                {
                    return handler.Update(uriParts, inputStream, context, seldavexMeta, null);
                }
                catch (FileNotFoundException)
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    context.OutgoingResponse.StatusDescription = "File not found!";
                    return null;
                }
                catch (Exception ex)
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    context.OutgoingResponse.StatusDescription = ex.Message;
                    return null;
                }
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            return inputStream;
        }

        public override Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            IHandler handler = _binaryDseHandlerFactory.GetHandler(uriParts, context, null);
            if (handler != null)
            {
                try
                {
                    // Delete takes no input stream; whatever stream the handler returns becomes
                    // the response body.
                    return handler.Delete(uriParts, context, seldavexMeta, null);
                }
                catch (FileNotFoundException)
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    context.OutgoingResponse.StatusDescription = "File not found!";
                    return null;
                }
                catch (Exception ex)
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    context.OutgoingResponse.StatusDescription = ex.Message;
                    return null;
                }
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            return null;
        }
    }
}
