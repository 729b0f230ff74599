using System.Collections.Generic;
using System.IO;
using System.Text;
using SyleRo.Seldavex.Core.Exceptions;
using VDS.RDF;
using VDS.RDF.Parsing;

namespace SyleRo.Seldavex.Core.Meta.N3
{
    /// <summary>
    /// Reads N3 statements into MetaData. URL templates come in as their plain statements
    /// (dm:urlTemplate, dm:url, dm:xPath).
    /// </summary>
    public class MetaDataParser
    {
        public MetaData Parse(Stream input)
        {
            var graph = new Graph();
            try
            {
                new Notation3Parser().Load(graph, new StreamReader(input, Encoding.UTF8, true, 4096, true));
            }
            catch (RdfParseException e)
            {
                throw new N3ParseException(e.Message);
            }

            // Blank node labels are local to one document, so each gets a new blank node here.
            var blankNodes = new Dictionary<INode, INode>();
            var metaData = new MetaData();
            foreach (var triple in graph.Triples)
                metaData.Add(new Triple(Fresh(triple.Subject, blankNodes), triple.Predicate, Fresh(triple.Object, blankNodes)));
            return metaData;
        }

        private static INode Fresh(INode node, IDictionary<INode, INode> blankNodes)
        {
            if (node.NodeType != NodeType.Blank)
                return node;
            INode fresh;
            if (!blankNodes.TryGetValue(node, out fresh))
                blankNodes[node] = fresh = new Graph().CreateBlankNode();
            return fresh;
        }
    }
}
