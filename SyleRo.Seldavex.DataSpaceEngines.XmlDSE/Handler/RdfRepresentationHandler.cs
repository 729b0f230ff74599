/*
 * Serves a list's content as RDF/XML when the request's query asks for format rdf. Read loads the
 * list and runs its stored XSLT over it. It parses the transformed XML into a graph, adds the
 * list's own meta statements to that graph and writes the result to a fresh stream. Create, Update
 * and Delete throw NotSupportedException.
 */
using System.IO;
using System.Text;
using System.Xml;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Writing;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE.Handler
{
    public class RdfRepresentationHandler : IHandler
    {
        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context, IXmlInformationStoreDataStorage dataStorage)
        {
            // The choice rests only on the query string, whatever the path or method; any other
            // format value, or none, is not claimed.
            return context.IncomingRequest.UriTemplateMatch.QueryParameters["format"] == "rdf" ;
        }

        public Stream Create(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            throw new System.NotSupportedException();
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            var listUri = ResourceUrlBuilder.GetResourceUrl(uriParts[0], context);
            // Only a path of one segment, the list itself, gets a representation; deeper paths
            // fall through to the bare 404 at the end.
            if (uriParts.Length == 1)
            {
                var store = XmlInformationStore.Read(dataStorage, listUri);
                var list = store.ReadAll();
                // Without a stored XSLT no RDF can be derived, so the answer is 404 with no body
                // and a null stream.
                if(list.Xslt == null)
                {
                    context.OutgoingResponse.SetStatusAsNotFound("No rdf representation available");
                    context.OutgoingResponse.SuppressEntityBody = true;
                    return null;
                }
                context.OutgoingResponse.ContentType = "application/rdf+xml";
                var xmlToRdf = list.TransformUsingXslt();
                var graph = new Graph();
                var parser = new RdfXmlParser();

                //Workaround for RdfXMLParser Bug : http://www.dotnetrdf.org/issues/browse/RDFN-51
                XmlDocument doc = new XmlDocument();
                var reader = xmlToRdf.CreateReader();
                doc.Load(reader);

                // The transform output fills the graph first; Assert then adds the list's meta
                // triples to the same graph, so the response carries both.
                parser.Load(graph, doc);
                graph.Assert(store.ReadMeta().Values);
                var stream = new MemoryStream();
                var writer = new StreamWriter(new NonClosingMemoryStream(stream), Encoding.UTF8);
                var rdfXmlWriter = new RdfXmlWriter();
                rdfXmlWriter.Save(graph, writer);
                // Closing the writer flushes its buffered UTF-8 text into stream; rewinding
                // afterwards lets the caller read the document from its first byte.
                writer.Close();
                stream.Position = 0;
                return stream;                
            }
            context.OutgoingResponse.SetStatusAsNotFound();
            return null;
        }

        public Stream Update(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            throw new System.NotSupportedException();
        }

        public Stream Delete(string[] uriParts, IWebOperationContext context, IMetaStorage seldavexMeta, IXmlInformationStoreDataStorage dataStorage)
        {
            throw new System.NotSupportedException();
        }
    }
}
