using System.ServiceModel.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.Core.Web
{
    /// <summary>
    /// Wraps WCF's WebOperationContext. Several wrappers are made per request, so the response
    /// side keeps no state of its own and passes straight through to WCF's response.
    /// </summary>
    public class WebOperationContextWrapper : IWebOperationContext
    {
        private readonly IIncomingWebRequestContext _incomingRequest;
        private readonly IOutgoingWebResponseContext _outgoingResponse;

        public WebOperationContextWrapper(WebOperationContext context)
        {
            _incomingRequest = new IncomingWebRequestContextWrapper(context.IncomingRequest);
            _outgoingResponse = new OutgoingWebResponseContextWrapper(context.OutgoingResponse);
        }

        public IIncomingWebRequestContext IncomingRequest { get { return _incomingRequest; } }
        public IOutgoingWebResponseContext OutgoingResponse { get { return _outgoingResponse; } }
    }
}
