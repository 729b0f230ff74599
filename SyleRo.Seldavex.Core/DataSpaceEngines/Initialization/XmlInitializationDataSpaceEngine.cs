/*
 * Reads for the XML initialization engine. An empty path or "lists" returns the ListsHandler
 * service document listing all resources; any other path falls through to the base engine's Read.
 */
using System.IO;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.Core.DataSpaceEngines.Initialization
{
    public class XmlInitializationDataSpaceEngine : BaseInitializationDataSpaceEngine
    {
        public override Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            var listsHandler = new ListsHandler();            
            return listsHandler.IsResponsibleForRequest(uriParts, context) ? listsHandler.Read(uriParts, inputStream, context, seldavexMeta) : base.Read(uriParts, inputStream, context, seldavexMeta);
        }
    }
}
