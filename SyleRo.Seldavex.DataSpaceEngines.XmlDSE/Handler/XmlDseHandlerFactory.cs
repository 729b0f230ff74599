/*
 * Chooses a handler for an incoming request by asking each candidate, in a fixed order, whether it
 * is responsible for the URI parts, context and data storage; the first that agrees is returned.
 */
using System.Collections.Generic;
using System.Linq;
using SyleRo.Seldavex.Core.Exceptions;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class XmlDseHandlerFactory : IHandlerFactory
    {
        public IHandler GetHandler(string[] uriParts, IWebOperationContext context,
                                   IXmlInformationStoreDataStorage dataStorage)
        {
            // A new set of handlers is built on every call, and list order sets priority, so more
            // specific handlers are asked before XmlHandler, which comes last.
            var handlerList = new List<IHandler>()
                                  {
                                      new SubscriptionHandler(),
                                      new XsltHandler(),
                                      new SchemaHandler(),
                                      new MetaHandler(),
                                      new RdfRepresentationHandler(),
                                      new UriPatternHandler(),
                                      new RelationshipHandler(),
                                      new XmlHandler()
                                  };

            // Returns null when no handler claims the request.
            return handlerList.FirstOrDefault(handler => handler.IsResponsibleForRequest(uriParts, context, dataStorage));
        }
    }
}
