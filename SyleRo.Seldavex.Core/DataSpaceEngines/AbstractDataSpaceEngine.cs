/*
 * Provides a base request handler in which every operation except ConfigureResource answers 405
 * Method Not Allowed with no body and returns a null stream, so a subclass overrides only the
 * operations it supports. ConfigureResource answers 201 Created using a URL built from the first
 * URI segment. The protected helpers set error statuses on the outgoing response or remove a
 * store's engine entries from the service metadata, for use by overriding subclasses.
 */
using System;
using System.IO;
using System.Linq;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;
using Triple = VDS.RDF.Triple;

namespace SyleRo.Seldavex.Core.DataSpaceEngines
{
    public abstract class AbstractDataSpaceEngine : IDataSpaceEngine
    {
        /// <summary>
        /// The created URL is built from uriParts[0] only, so uriParts must have at least one
        /// element. The null return means the response carries only the status set here and no
        /// stream.
        /// </summary>
        public virtual Stream ConfigureResource(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            var createdUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            context.OutgoingResponse.SetStatusAsCreated(createdUri);
            return null;
        }

        /// <summary>
        /// Default for Create, Read, Update and Delete: mark the response 405 and return null so
        /// the caller sends no stream.
        /// </summary>
        public virtual Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            SetResponseToMethodNotAllowed(context);
            return null;
        }

        public virtual Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            SetResponseToMethodNotAllowed(context);
            return null;
        }

        public virtual Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            SetResponseToMethodNotAllowed(context);
            return null;
        }

        public virtual Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            SetResponseToMethodNotAllowed(context);
            return null;
        }

        /// <summary>
        /// Removes every metadata entry whose subject equals storeUri and whose predicate equals
        /// Onthology.DataSpaceEngine, both compared as strings, then deletes those entries by their
        /// keys.
        /// </summary>
        protected void DeleteInformationStoreDefinitionFromServiceMetadata(Uri storeUri, IMetaStorage seldavexMeta)
        {
            var metadata = seldavexMeta.ReadAll();
            // The query is deferred, so the filter runs when DeleteAll enumerates ids.
            var ids = metadata.Where(pair => (pair.Value.Subject).ToString().Equals(storeUri.ToString()) && (pair.Value.Predicate.ToString().Equals(Onthology.DataSpaceEngine)))
                .Select(pair => pair.Key);
            seldavexMeta.DeleteAll(ids);
        }

        /// <summary>
        /// SuppressEntityBody is set so the 405 goes out without a body, and the description text
        /// is the only explanation the client gets.
        /// </summary>
        protected void SetResponseToMethodNotAllowed(IWebOperationContext context)
        {
            context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.MethodNotAllowed;
            context.OutgoingResponse.StatusDescription = "No operation defined";
            context.OutgoingResponse.SuppressEntityBody = true;
        }

        /// <summary>
        /// Uses only the exception's message as the status description.
        /// </summary>
        protected void SetResponseToBadRequest(IWebOperationContext context, Exception e)
        {
            SetResponseToBadRequest(context, e.Message);
        }

        protected void SetResponseToBadRequest(IWebOperationContext context, string message)
        {
            context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
            context.OutgoingResponse.SuppressEntityBody = true;
            context.OutgoingResponse.StatusDescription = message;
        }


    }
}
