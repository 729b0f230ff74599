/*
 * Picks a handler for a split request URI, its web context and its storage.
 */
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public interface IHandlerFactory
    {
        IHandler GetHandler(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage);
    }
}
