/*
 * Handles a request to create a resource. The body is read as text, parsed as AtomPub if it
 * contains "collection" and in the legacy format otherwise, and rejected if the metadata store
 * already knows a resource with that title. Otherwise the code picks the engines, defaulting to
 * the registered XmlDataSpaceEngine. It records each engine's type in the metadata store before
 * any engine is called. It then asks each engine in turn to configure the resource and joins their
 * replies.
 */
namespace SyleRo.Seldavex.Core.DataSpaceEngines.Initialization
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
    using SyleRo.Seldavex.Core.Exceptions;
    using SyleRo.Seldavex.Core.Requests;
    using SyleRo.Seldavex.Core.Web;
    using SyleRo.Seldavex.Core.Web.Interfaces;

    using VDS.RDF;

    public class BaseInitializationDataSpaceEngine : AbstractDataSpaceEngine
    {
        public override Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            var strRequest = "";
            try
            {
                // The request stream is read here, and the parser gets a fresh stream built from
                // this text.
                strRequest = inputStream.StreamToString();
                // This is a plain substring test on the whole body, so "collection" appearing
                // anywhere, even inside a title, selects the AtomPub parser.
                var requestParser = strRequest.Contains("collection") ? (ISeldavexRequestParser)new AtomPubRequestParser() : new LegacyRequestParser();
                var request = requestParser.Parse(strRequest.StringToStream());                
                // The duplicate check runs before any metadata is written, so a rejected request
                // leaves the store as it was.
                if (ResourceWithTheSameNameAlreadyExists(request, context, seldavexMeta))
                {
                    SetResponseToBadRequest(context, "Resource [" + request.Title + "] already exists");
                    return null;
                }
                var newDses = FindDsesForTheNewlyCreatedResource(request);
                // Metadata is written before the engines run. Only SeldavexRequestParseException
                // is caught below, so if an engine fails, the triples already written stay in the
                // store.
                SetDsesForResourceInSeldavexMeta(request, context, seldavexMeta, newDses);
                return IterateOverDataSpaceEngines(request, inputStream, newDses, context, seldavexMeta);
            }
            catch (SeldavexRequestParseException ex)
            {
                // A parse failure gives a bad-request status and a null body rather than an
                // exception.
                SetResponseToBadRequest(context, ex);
            }
            return null;
        }

        /// <summary>
        /// Writes one triple per engine: the resource URL as subject, the meta namespace plus
        /// "DataSpaceEngine" as predicate, and the engine's assembly-qualified type name as a
        /// literal. ListsHandler reads these triples back to build its listing.
        /// </summary>
        protected virtual void SetDsesForResourceInSeldavexMeta(SeldavexRequest request, IWebOperationContext context, IMetaStorage seldavexMeta, IEnumerable<SeldavexRequestDataSpaceEngineItem> newDses)
        {
            Graph graph = new Graph();
            Uri listUri = ResourceUrlBuilder.GetResourceUrl(request.Title, context);
            foreach (var triple in newDses.Select(dse => new Triple(graph.CreateUriNode(listUri), graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "DataSpaceEngine")), 
                                                                    graph.CreateLiteralNode(dse.DataSpaceEngine.GetType().AssemblyQualifiedName))))
            {
                seldavexMeta.Create(triple);
            }
        }
        
        private static IEnumerable<SeldavexRequestDataSpaceEngineItem> FindDsesForTheNewlyCreatedResource(SeldavexRequest request)
        {
            var newDses = request.DataSpaceEngines.ToList();
            // An empty engine list falls back to the registry's XmlDataSpaceEngine entry. A null
            // entry there raises NoDataSpaceEngineSpecifiedException, which Create does not catch.
            if (newDses.Count() == 0)
            {
                var dseType = DataSpaceEnginesRegistry.RegisteredDataSpaceEngines["XmlDataSpaceEngine"];
                if (dseType == null)
                    throw new NoDataSpaceEngineSpecifiedException("No DataSpaceEngine specified for [" + request.Title + "]");
                // The default item has no DataSpaceEngineNode, so IterateOverDataSpaceEngines
                // hands it the request stream.
                var dse = new SeldavexRequestDataSpaceEngineItem {DataSpaceEngine = (IDataSpaceEngine) Activator.CreateInstance(dseType)};
                newDses.Add(dse);
            }
            return newDses;
        }

        protected virtual bool ResourceWithTheSameNameAlreadyExists(SeldavexRequest request, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            var dsesSelector = new DataSpaceEnginesSelector();
            // An exact-match lookup on the title, so any engine already recorded for that name
            // counts as a clash.
            var existingDses = dsesSelector.FindDataSpaceEnginesForResourceInMetadata(request.Title, context, seldavexMeta, SearchType.Exact);
            return existingDses.Count() > 0;
        }

        protected virtual Stream IterateOverDataSpaceEngines(SeldavexRequest request, Stream inputStream, IEnumerable<SeldavexRequestDataSpaceEngineItem> dses,
                                                             IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            var outputSeldavexDsesResponse = "";
            foreach (var dse in dses)
            {
                // An engine with its own XML node receives that node as its body instead of the
                // request stream; an engine without one gets the request stream, not an earlier
                // engine's node.
                var engineStream = inputStream;
                if (dse.DataSpaceEngineNode != null)
                    engineStream = dse.DataSpaceEngineNode.ToXmlStream();                
                // The title is split on '/' to form the URI parts, so "music/albums" becomes
                // ["music","albums"]. Each engine's reply ends with "\n", so two engines give
                // "A\nB\n".
                outputSeldavexDsesResponse += dse.DataSpaceEngine.ConfigureResource(request.Title.Split('/'), engineStream, context, seldavexMeta).StreamToString() + "\n";
            }            
            
            return outputSeldavexDsesResponse.StringToStream();            
        }
    }
}
