using System.IO;

namespace SyleRo.Seldavex.Core.Requests
{
    public interface ISeldavexRequestParser
    {
        /// <summary>
        /// Throws SeldavexRequestParseException on a malformed body.
        /// </summary>
        SeldavexRequest Parse(Stream request);
    }
}
