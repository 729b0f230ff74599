/*
 * Each plug-in engine implements this contract so that one request's configure, create, read,
 * update or delete can be sent to it. Every method gets the split request path, the request
 * context and the service meta storage. All but Delete also get the request body.
 */
using System.IO;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.Core.DataSpaceEngines
{
    /// <summary>
    /// An engine sets status and headers on context.OutgoingResponse and returns the body, or
    /// null.
    /// </summary>
    public interface IDataSpaceEngine
    {
        Stream ConfigureResource(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta);
        Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta);
        Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta);
        Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta);
        Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta);
    }
}
