namespace SyleRo.Seldavex.Core.Web.Interfaces
{
    /// <summary>
    /// The request and response of the current WCF web operation, as the engines see them.
    /// </summary>
    public interface IWebOperationContext
    {
        IIncomingWebRequestContext IncomingRequest { get; }
        IOutgoingWebResponseContext OutgoingResponse { get; }
    }
}
