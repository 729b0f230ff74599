using System.IO;
using System.Linq;
using SyleRo.Seldavex.Core.Exceptions;

namespace SyleRo.Seldavex.Core.Requests
{
    /// <summary>
    /// The legacy body is the new resource's title as plain text; it names no engine, so the
    /// default engine serves the resource.
    /// </summary>
    public class LegacyRequestParser : ISeldavexRequestParser
    {
        public SeldavexRequest Parse(Stream request)
        {
            var title = (request.StreamToString() ?? "").Trim();
            if (title.Length == 0 || title.Any(char.IsWhiteSpace) || title.Contains("<"))
                throw new SeldavexRequestParseException("The body must hold the title of the resource");
            return new SeldavexRequest { Title = title, DataSpaceEngines = Enumerable.Empty<SeldavexRequestDataSpaceEngineItem>() };
        }
    }
}
