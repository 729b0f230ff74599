/*
 * Resolves requests for paths below an XML resource. It matches the path against URL templates
 * stored in the resource's RDF meta data and evaluates the XPath that each matching template maps
 * to. FindUrlTemplates reads url/xPath pairs from the meta triples and keeps the pairs whose
 * segments fit the path. ConvertUrlTemplateToXPath binds the placeholder segments, and
 * SubstitutePlaceholders writes their values into the XPath as quoted or numeric literals.
 * IsResponsibleForRequest, Read and Update each rebuild the same path string and run this pipeline
 * on the resource's full document, so they agree on which element a path selects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using VDS.RDF;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Meta.N3;
using SyleRo.Seldavex.Core.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class UriPatternHandler : IHandler
    {
        /// <summary>
        /// The handler is responsible only when there are at least two path parts, the first part
        /// names an existing XML resource, and at least one matching template's XPath selects
        /// something. Select is lazy, so Any stops at the first non-null result.
        /// </summary>
        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            if (uriParts.Length > 1)
            {
                string resourceName = uriParts[0];
                var resourceUrl = ResourceUrlBuilder.GetResourceUrl(resourceName, context);
                if (XmlInformationStore.Exists(dataStorage, resourceUrl))
                {
                    var informationStore = XmlInformationStore.Read(dataStorage, resourceUrl);
                    var xml = informationStore.ReadAll();
                    // Rebuilds the request path with a leading slash; for example, parts
                    // ["books","7"] give "/books/7". Read and Update build the query the same way,
                    // so all three methods match templates against identical text.
                    var query = "/" + uriParts[0];
                    for (int i = 1; i < uriParts.Length; i++)
                        query += "/" + uriParts[i];
                    var urlTemplates = FindUrlTemplates(informationStore.ReadMeta().Values, query);

                    return
                        urlTemplates.Select(urlTemplate => ConvertUrlTemplateToXPath(urlTemplate, query))
                            .Select(xml.Get)
                            .Any(xPathResult => xPathResult != null);
                }
            }
            return false;
        }

        /// <summary>
        /// Creating data through a template URL is not supported, and the caller gets
        /// NotSupportedException.
        /// </summary>
        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            throw new NotSupportedException();
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            context.OutgoingResponse.ContentType = "text/xml";
            var resourceUrl = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var informationStore = XmlInformationStore.Read(dataStorage, resourceUrl);
            var xml = informationStore.ReadAll();
            var query = "/" + uriParts[0];
            for (int i = 1; i < uriParts.Length; i++)
                query += "/" + uriParts[i];
            var urlTemplates = FindUrlTemplates(informationStore.ReadMeta().Values, query);
            if (urlTemplates.Count() > 0)
            {
                // Templates are tried in the order FindUrlTemplates returned them, and the first
                // XPath that selects a node wins. That node's serialized XML is returned as UTF-8
                // bytes with status 200.
                foreach (var xPathResult in urlTemplates.Select(urlTemplate => ConvertUrlTemplateToXPath(urlTemplate, query)).Select(xml.Get).Where(xPathResult => xPathResult != null))
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    return new MemoryStream(Encoding.UTF8.GetBytes(xPathResult.ToString()));
                }
            }
            // Reached when no template matches or every XPath selects nothing; the response is 404
            // and the unread input stream is handed back.
            context.OutgoingResponse.SetStatusAsNotFound();
            return inputStream;
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            context.OutgoingResponse.ContentType = "text/xml";
            // Update never writes a response body, so this is set before any exit path; each path
            // returns either null or the input stream.
            context.OutgoingResponse.SuppressEntityBody = true;
            var resourceUrl = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            var informationStore = XmlInformationStore.Read(dataStorage, resourceUrl);
            var xml = informationStore.ReadAll();
            var query = "/" + uriParts[0];
            for (int i = 1; i < uriParts.Length; i++)
                query += "/" + uriParts[i];
            var urlTemplates = FindUrlTemplates(informationStore.ReadMeta().Values, query);
            if (urlTemplates.Count() > 0)
            {
                foreach (var xPathResult in urlTemplates.Select(urlTemplate => ConvertUrlTemplateToXPath(urlTemplate, query)).Select(xml.Get).Where(xPathResult => xPathResult != null))
                {
                    // An element named result in the Seldavex namespace is treated as a set of
                    // several matches. One request body cannot replace that set, so the request is
                    // refused with 400.
                    if (xPathResult.Name == XNamespace.Get(Namespaces.SyleroSeldavex) + "result")
                    {
                        context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                        context.OutgoingResponse.StatusDescription = "PUT operation on multiple XPath results is not defined";
                        return null;
                    }
                    // The selected element is swapped in place for the request body, which is
                    // parsed as a single XML element. The whole document is then validated and
                    // written back, and only the first template that selects a node is applied.
                    xPathResult.ReplaceWith(XElement.Parse(inputStream.StreamToString()));
                    xml.Validate();
                    XmlInformationStore.Update(resourceUrl, xml);
                    context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                    return null;
                }
            }
            context.OutgoingResponse.SetStatusAsNotFound();
            return inputStream;
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each meta triple with predicate urlTemplate points at a node whose url and xPath
        /// literals together form one rule. A node lacking either literal is skipped, and the
        /// remaining rules are then filtered against the query.
        /// </summary>
        private static IEnumerable<UrlTemplate> FindUrlTemplates(IEnumerable<Triple> statements, string query)
        {
            var graph = new Graph();
            INode url = graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "url"));
            INode xPath = graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "xPath"));
            graph.Assert(statements);
            IEnumerable<Triple> urlTemplates = graph.GetTriplesWithPredicate(graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "urlTemplate")));
            ICollection<UrlTemplate> urlTemplatesRule = new LinkedList<UrlTemplate>();
            foreach (var triple in urlTemplates)
            {
                // The subject's string form has its angle brackets removed before it is kept in
                // the rule.
                var subject = triple.Subject.ToString().Replace("<", "").Replace(">", "");
                string schemeUrl = null;
                string schemeXPath = null;
                IEnumerable<Triple> triples = graph.GetTriplesWithSubject(triple.Object);
                foreach (Triple triple1 in triples)
                {
                    if (triple1.Predicate.Equals(url))
                        schemeUrl = ((ILiteralNode)triple1.Object).Value;
                    else if (triple1.Predicate.Equals(xPath))
                        schemeXPath = ((ILiteralNode)triple1.Object).Value;
                }
                if (schemeUrl == null || schemeXPath == null)
                    continue;
                var rule = new UrlTemplate(subject, schemeUrl, schemeXPath);
                urlTemplatesRule.Add(rule);
            }

            var matchedTemplates = new List<UrlTemplate>();
            foreach (var urlTemplateRule in urlTemplatesRule)
            {
                var segments = urlTemplateRule.Url.Split('/');
                // Removing the leading slash (only on the first pass, since query is reassigned)
                // splits "/books/7" into ["books","7"]. Those segments line up with a template
                // such as "books/{id}".
                if (query.StartsWith("/"))
                    query = query.Substring(1);
                var querySegments = query.Split('/');
                if (segments.Length != querySegments.Length)
                    continue;
                // A segment matches when IsSameText holds or when the template segment is a {…}
                // placeholder, which accepts any value. For example, "books/{id}" matches
                // "books/7", while "books/7/x" already failed the length check above.
                bool match = !querySegments.Where((t, i) => !segments[i].IsSameText(t) && !(segments[i].StartsWith("{") && segments[i].EndsWith("}"))).Any();

                if (match)
                    matchedTemplates.Add(urlTemplateRule);
            }
            return matchedTemplates;
        }

        private static string ConvertUrlTemplateToXPath(UrlTemplate template, string query)
        {
            var segments = template.Url.Split('/');
            if (query.StartsWith("/"))
                query = query.Substring(1);
            var querySegments = query.Split('/');
            string xPath = template.XPath;
            if (segments.Length != querySegments.Length)
                throw new ArgumentException("Template doesn't match the query");
            var values = new Dictionary<string, string>();
            for (int i = 0; i < querySegments.Length; i++)
            {
                if (segments[i].IsSameText(querySegments[i]))
                {
                    continue;
                }
                if (segments[i].StartsWith("{") && segments[i].EndsWith("}"))
                {
                    // When a placeholder name appears twice, the value from its first position is
                    // kept. Values are URL-decoded, so "a%20b" becomes "a b".
                    if (!values.ContainsKey(segments[i]))
                        values.Add(segments[i], HttpUtility.UrlDecode(querySegments[i]));
                }
                else
                    throw new ArgumentException("Template doesn't match the query");
            }
            return SubstitutePlaceholders(xPath, values);
        }

        private static string SubstitutePlaceholders(string xPath, IDictionary<string, string> values)
        {
            // Group 1 is an optional opening quote, and the backreference demands the same quote
            // after the braces. The quotes are therefore replaced together with the placeholder,
            // and ToXPathLiteral re-quotes the value. Placeholders without a bound value are left
            // unchanged.
            return Regex.Replace(xPath, "(['\"]?)(\\{[^{}]*\\})\\1", m =>
            {
                string value;
                if (!values.TryGetValue(m.Groups[2].Value, out value))
                    return m.Value;
                // An unquoted placeholder stands for a number, so the value goes in as one.
                return m.Groups[1].Length > 0 ? ToXPathLiteral(value) : "number(" + ToXPathLiteral(value) + ")";
            });
        }

        /// <summary>
        /// XPath 1.0 string literals have no escape character, so the value is wrapped in whichever
        /// quote it lacks. A value containing both quotes is split at each apostrophe and rebuilt
        /// with concat; for example, It's "x" becomes concat('It',"'",'s "x"').
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }
    }
}
