namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using SyleRo.Seldavex.Core;
    using SyleRo.Seldavex.Core.DataSpaceEngines;
    using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores;
    using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
    using SyleRo.Seldavex.Core.Web.Interfaces;
    using XmlDSE;
    using XmlDSE.Handler;

    /// <summary>
    /// The XML Datenraum Engine. Handles requests that operate on the XML resources.
    /// It supports XPath based filtering.
    /// </summary>
    public class XmlDataSpaceEngine : AbstractDataSpaceEngine
    {
        /// <summary>
        /// The Data Storage to load the Information Item from.
        /// </summary>
        private IXmlInformationStoreDataStorage _dataStorage;

        /// <summary>
        /// Gets or sets the data storage.
        /// </summary>
        /// <value>
        /// The data storage.
        /// </value>
        protected IXmlInformationStoreDataStorage DataStorage
        {
            get
            {
                return this._dataStorage;
            }

            set
            {
                this._dataStorage = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlDataSpaceEngine"/> class.
        /// </summary>
        public XmlDataSpaceEngine()
        {
            // Without a storage argument, stores are kept as files under the App_Data folder of
            // the base directory.
            string path = string.Format("{0}\\{1}\\", Tools.BaseDir, "App_Data");
            this.DataStorage = new XmlInformationStoreFileDataStorage(path);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlDataSpaceEngine"/> class.
        /// </summary>
        /// <param name="dataStorage">The data storage.</param>
        public XmlDataSpaceEngine(IXmlInformationStoreDataStorage dataStorage)
        {
            this.DataStorage = dataStorage;
        }

        /// <summary>
        /// Initializes the contents of an information item. This can be used either for lazy
        /// initialization (e.g. Where the directories should not be created yet.) or can be used as
        /// an integration point for individual initialization of resources.
        /// </summary>
        /// <param name="uriParts">The URI parts that were parsed.</param>
        /// <param name="inputStream">The input stream that was provided to the WebDataSpaceService.</param>
        /// <param name="context">The WebOperationContext which provides HTTP request relevant information.</param>
        /// <param name="seldavexMeta">The SELDAVEX meta storage gives access to global configuration settings.</param>
        /// <returns>
        /// If a non-Null response is returned by this method, it is used as the hub operations
        ///             response.
        /// </returns>
        public override Stream ConfigureResource(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // The store URL comes from the first URI part only; an empty uriParts array throws
            // here.
            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // Configuring is done only once per store; for an existing store this returns null and
            // the request goes on.
            if (!XmlInformationStore.Exists(this.DataStorage, uri))
            {
                try
                {
                    var informationStore = XmlInformationStore.Create(this.DataStorage, uri);
                    if (inputStream != null)
                    {
                        // The input body is optional metadata; without a body the store is created
                        // bare.
                        CreateAdditionalMetaDataFromInputStream(inputStream, informationStore);
                    }

                    // 201 Created with the URI is set only when creation and metadata parsing both
                    // succeed.
                    context.OutgoingResponse.SetStatusAsCreated(uri);
                }
                catch (System.Xml.XmlException e)
                {
                    // Malformed XML in the body gives 400 with the parser message also sent as the
                    // body. The store created just before is removed, so a later configure runs anew.
                    XmlInformationStore.Delete(this.DataStorage, uri);
                    context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                    context.OutgoingResponse.StatusDescription = e.Message;
                    inputStream = Tools.StringToStream(e.Message);
                }
                    return inputStream;
            }
            return null;
        }

        private static void CreateAdditionalMetaDataFromInputStream(Stream inputStream, AbstractInformationStore store)
        {
            // An empty body adds no metadata.
            var xmlDescription = Tools.StreamToString(inputStream);
            if (String.IsNullOrEmpty(xmlDescription))
                return;

            var xmlElement = System.Xml.Linq.XElement.Parse(xmlDescription);
            System.Xml.Linq.XNamespace xdseNs = Namespaces.SyleroSeldavexDsesXmldse;
            var primaryKey = xmlElement.Element(xdseNs + "primarykey");
            // Metadata is stored only when a primarykey element exists; without it the namespaces
            // are not stored either.
            if (primaryKey == null)
                return;

            var keyValue = primaryKey.Value;

            var graph = new VDS.RDF.Graph();

            // Store primary key.
            store.CreateMeta(
                new VDS.RDF.Triple(
                    graph.CreateUriNode(store.Uri),
                    graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexDsesXmldse + "primarykey")),
                    graph.CreateLiteralNode(keyValue)));

            // Store the namespaces.
            var namespaces = Tools.GetNamespacesAndPrefixes(xmlElement);
            // Each namespace is stored as a blank node linked to the store, holding the prefix and
            // URI as two literals that can later be read back together.
            foreach (var entry in namespaces)
            {
                var nsDefinitionNode = graph.CreateBlankNode();
                store.CreateMeta(
                    new VDS.RDF.Triple(graph.CreateUriNode(store.Uri),
                    graph.CreateUriNode(XmlInformationStore.RdfPredicateForXPathNamespacesDefinition),
                    nsDefinitionNode));

                // Prefix.
                store.CreateMeta(new VDS.RDF.Triple(
                    nsDefinitionNode,
                    graph.CreateUriNode(XmlInformationStore.PredicateForXPathNamespacesPrefixDefinition),
                    graph.CreateLiteralNode(entry.Key)));

                // Uri.
                store.CreateMeta(new VDS.RDF.Triple(
                    nsDefinitionNode,
                    graph.CreateUriNode(XmlInformationStore.PredicateForXPathNamespacesUriDefinition),
                    graph.CreateLiteralNode(entry.Value.ToString())));
            }
        }

        /// <summary>
        /// A request to create a new sub-element of this resource, using the PUT or POST
        ///         method, and the resource does not already exist. This method is always followed by
        ///         a ConstructOnPath call.
        /// </summary>
        /// <param name="uriParts"> The URI parts that were parsed.</param>
        /// <param name="inputStream">The input stream that was provided to the WebDataSpaceService.</param>
        /// <param name="context">The WebOperationContext which provides HTTP request relevant information.</param>
        /// <param name="seldavexMeta">The SELDAVEX meta storage gives access to global configuration settings.</param>
        /// <returns>
        /// If a non-Null response is returned by this method, it is used as the hub operations
        ///             response. You should generally handle the HTTP response headers yourself, but may
        ///             want to leave the response body with the original source data in some cases.
        /// </returns>
        public override Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // The factory picks a handler from the URI parts; null means the request form is not
            // supported and is answered with 400.
            IHandler handler = new XmlDseHandlerFactory().GetHandler(uriParts, context, DataStorage);
            if(handler != null)
            {
                try
                {
                    return handler.Create(uriParts, inputStream, context, seldavexMeta, DataStorage);
                }
                catch (Exception e)
                {
                    // A status text already set by the handler is kept; the exception message is
                    // used only when none was set.
                    if (String.IsNullOrEmpty(context.OutgoingResponse.StatusDescription))
                        context.OutgoingResponse.StatusDescription = e.Message;
                    context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    // The exception is rethrown after 500 is set so the host still sees the
                    // failure.
                    throw;
                }
            }
            else
            {
                context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                return inputStream;
            }
        }

        /// <summary>
        /// A request to read (GET) the information item or a sub-element of it using a remaining
        /// path after ought to be fetched. The URI structure is defined by the URI-Building Mini
        /// Language through either relative or absolute links in the result.
        /// </summary>
        /// <param name="uriParts">The URI parts that were parsed.</param>
        /// <param name="inputStream">The input stream that was provided to the WebDataSpaceService.</param>
        /// <param name="context">The WebOperationContext which provides HTTP request relevant information.</param>
        /// <param name="seldavexMeta">The SELDAVEX meta storage gives access to global configuration settings.</param>
        /// <returns>A stream with data, or null if the result is already populated into the response.</returns>
        public override Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // This uses uriParts[0] before the Length check below, so an empty array throws here
            // and the check never guards it.
            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            if (uriParts.Length >= 1 && !XmlInformationStore.Exists(this.DataStorage, uri))
            {
                // A missing store ends the read with 404 before any handler is chosen.
                context.OutgoingResponse.SetStatusAsNotFound();
                return inputStream;
            }
            
            IHandler handler = new XmlDseHandlerFactory().GetHandler(uriParts, context, DataStorage);
            if(handler != null)
            {
                try
                {
                    return handler.Read(uriParts, inputStream, context, seldavexMeta, DataStorage);
                }
                catch (Exception e)
                {
                    if (String.IsNullOrEmpty(context.OutgoingResponse.StatusDescription))
                        context.OutgoingResponse.StatusDescription = e.Message;
                    context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    throw;
                }
            }
            else
            {
                context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                return inputStream;
            }
        }

        /// <summary>
        /// A request to change an existing information store resource (or sub-part of it), by
        /// passing the input stream to the information store resource. This method is always
        /// followed by a call to ConstructOnPath.
        /// </summary>
        /// <param name="inputStream">The input stream that was provided to the WebDataSpaceService.</param>
        /// <param name="uriParts">The URI parts that were parsed.</param>
        /// <param name="context">The WebOperationContext which provides HTTP request relevant information.</param>
        /// <param name="seldavexMeta">The SELDAVEX meta storage gives access to global configuration settings.</param>
        /// <returns>
        /// If a non-Null response is returned by this method, it is used as the hub operations
        ///             response. Treat this just as conventional .NET Repository Update methods.
        /// </returns>
        public override Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // Update does not check whether the store exists; that is left to the handler.
            IHandler handler = new XmlDseHandlerFactory().GetHandler(uriParts, context, DataStorage);
            if(handler != null)
            {
                try
                {
                    return handler.Update(uriParts, inputStream, context, seldavexMeta, DataStorage);
                }
                catch (Exception e)
                {
                    if (String.IsNullOrEmpty(context.OutgoingResponse.StatusDescription))
                        context.OutgoingResponse.StatusDescription = e.Message;
                    context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    throw;
                }
            }
            else
            {
                context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                return inputStream;
            }
        }

        /// <summary>
        /// A request to delete a sub-element of an information store resource, or optionally an
        /// information store resource.
        /// </summary>
        /// <param name="uriParts">The URI parts that were parsed.</param>
        /// <param name="context">The WebOperationContext which provides HTTP request relevant information.</param>
        /// <param name="seldavexMeta">The SELDAVEX meta storage gives access to global configuration settings.</param>
        /// <returns>
        /// If a non-Null response is returned by this method, it is used as the hub operations
        /// response. Treat this just as conventional .NET Repository Delete methods.
        /// </returns>
        public override Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            var uri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // Unlike Read, a missing store does not return here; 404 is set and the handler still
            // runs and may change the status.
            if (uriParts.Length >= 1 && !XmlInformationStore.Exists(this.DataStorage, uri))
            {
                context.OutgoingResponse.SetStatusAsNotFound();
                context.OutgoingResponse.StatusDescription = "List " + uri + " not found";
            }

            IHandler handler = new XmlDseHandlerFactory().GetHandler(uriParts, context, DataStorage);
            if(handler != null)
            {
                try
                {
                    return handler.Delete(uriParts, context, seldavexMeta, DataStorage);
                }
                catch (Exception e)
                {
                    if (String.IsNullOrEmpty(context.OutgoingResponse.StatusDescription))
                        context.OutgoingResponse.StatusDescription = e.Message;
                    context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    throw;
                }
            }
            else
            {
                context.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                // Delete returns null on 400 because it receives no input stream to pass back.
                return null;
            }
        }
    }
}
