/*
 * Contract for handlers that decide whether they serve a split request URI and then create, read,
 * update or delete through the given storage, returning a response body stream.
 */
using System.IO;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public interface IHandler
    {
        /// <summary>
        /// Lets a handler accept or refuse a request from its URI segments, web context and storage
        /// alone.
        /// </summary>
        bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage);
        Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage);
        Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage);
        Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage);
        /// <summary>
        /// Delete takes no request body, unlike the other three operations.
        /// </summary>
        Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage);
    }
}
