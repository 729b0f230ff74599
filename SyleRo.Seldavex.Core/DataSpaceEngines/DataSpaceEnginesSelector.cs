using System.Collections.Generic;
using System.Linq;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.DataSpaceEngines.Initialization;
using SyleRo.Seldavex.Core.Web.Interfaces;
using VDS.RDF;

namespace SyleRo.Seldavex.Core.DataSpaceEngines
{
    public enum SearchType
    {
        Exact
    }

    /// <summary>
    /// Chooses the engines for a request: the root and "lists" go to the initialization engine;
    /// a resource gets the engines recorded for its URL in the service meta, in their order.
    /// </summary>
    public class DataSpaceEnginesSelector
    {
        public IEnumerable<IDataSpaceEngine> GetDataSpaceEnginesForRequest(IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            var uriParts = context.IncomingRequest.UriParts;
            if (uriParts.Length == 0 || (uriParts.Length == 1 && uriParts[0] == "lists"))
                return new List<IDataSpaceEngine> { new XmlInitializationDataSpaceEngine() };
            return FindDataSpaceEnginesForResourceInMetadata(uriParts[0], context, seldavexMeta, SearchType.Exact);
        }

        public IEnumerable<IDataSpaceEngine> FindDataSpaceEnginesForResourceInMetadata(string resourceName, IWebOperationContext context, IMetaStorage seldavexMeta, SearchType searchType)
        {
            var resourceUrl = ResourceUrlBuilder.GetResourceUrl(resourceName, context).ToString();
            var engines = new List<IDataSpaceEngine>();
            foreach (var statement in seldavexMeta.ReadAll().Values)
            {
                if (statement.Subject.ToString() != resourceUrl || statement.Predicate.ToString() != Onthology.DataSpaceEngine)
                    continue;
                // The object is the engine's assembly-qualified type name; the plug-in is found
                // by its simple name, as ListsHandler shows it.
                var typeName = ((ILiteralNode)statement.Object).Value.Split(',').First().Split('.').Last();
                System.Type engineType;
                if (DataSpaceEnginesRegistry.RegisteredDataSpaceEngines.TryGetValue(typeName, out engineType))
                    engines.Add((IDataSpaceEngine)System.Activator.CreateInstance(engineType));
            }
            return engines;
        }
    }
}
