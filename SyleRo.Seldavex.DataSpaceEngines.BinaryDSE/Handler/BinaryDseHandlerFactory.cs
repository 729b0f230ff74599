/*
 * Picks the handler for a binary request: each call builds a new BinaryHandler and
 * BinaryMetaHandler for the first URI part and returns the first that claims the request; if
 * neither does, it sets 400 and returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SyleRo.Seldavex.Core.Web.Interfaces;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE;
using SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.Handler
{
    public class BinaryDseHandlerFactory : IHandlerFactory
    {
        public IHandler GetHandler(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage = null)
        {
            var handlers = new List<IHandler>
            {
                new BinaryHandler(uriParts[0]),
                new BinaryMetaHandler(uriParts[0])
            };
            
            // List order settles ties: BinaryHandler wins when both accept.
            foreach (IHandler handler in handlers.Where(handler => handler.IsResponsibleForRequest(uriParts, context, null)))
            {
                return handler;
            }

            context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            return null;
        }
    }
}
