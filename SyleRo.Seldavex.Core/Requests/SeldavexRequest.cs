using System.Collections.Generic;
using System.Xml.Linq;
using SyleRo.Seldavex.Core.DataSpaceEngines;

namespace SyleRo.Seldavex.Core.Requests
{
    /// <summary>
    /// A request to create a resource: its title and the engines that serve it.
    /// </summary>
    public class SeldavexRequest
    {
        public string Title { get; set; }
        public IEnumerable<SeldavexRequestDataSpaceEngineItem> DataSpaceEngines { get; set; }
    }

    /// <summary>
    /// An engine of a new resource, with the request's element for that engine, if any.
    /// </summary>
    public class SeldavexRequestDataSpaceEngineItem
    {
        public IDataSpaceEngine DataSpaceEngine { get; set; }
        public XElement DataSpaceEngineNode { get; set; }
    }
}
