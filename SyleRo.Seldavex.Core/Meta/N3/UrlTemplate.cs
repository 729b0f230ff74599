using System;
using System.Collections.Generic;
using VDS.RDF;

namespace SyleRo.Seldavex.Core.Meta.N3
{
    /// <summary>
    /// A URL template of a list: Url such as "books/{id}" and an XPath with the same {id}
    /// placeholders. As RDF: subject dm:urlTemplate _:t, _:t dm:url Url, _:t dm:xPath XPath.
    /// </summary>
    public class UrlTemplate
    {
        public UrlTemplate(string subject, string url, string xPath)
        {
            Subject = subject;
            Url = url;
            XPath = xPath;
            UrlSegment = url.Split('/')[0];
        }

        public string Subject { get; private set; }
        public string Url { get; private set; }
        /// <summary>
        /// The first segment of Url: the list it belongs to.
        /// </summary>
        public string UrlSegment { get; private set; }
        public string XPath { get; private set; }

        public IEnumerable<Triple> ToRdf()
        {
            var graph = new Graph();
            var template = graph.CreateBlankNode();
            return new[]
                {
                    new Triple(graph.CreateUriNode(new Uri(Subject)), graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "urlTemplate")), template),
                    new Triple(template, graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "url")), graph.CreateLiteralNode(Url)),
                    new Triple(template, graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "xPath")), graph.CreateLiteralNode(XPath))
                };
        }
    }
}
