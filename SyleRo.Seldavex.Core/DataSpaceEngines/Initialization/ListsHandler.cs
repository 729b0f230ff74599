/*
 * Builds an AtomPub service document listing every resource in the metadata store, with the engine
 * types recorded for each. It answers only for an empty path or the single segment "lists". Read
 * stores the context in a field that WriteResource uses to turn URLs into paths, so Read must come
 * first. Triples are grouped by runs of the same subject in the order the store returns them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;

using VDS.RDF;

namespace SyleRo.Seldavex.Core.DataSpaceEngines.Initialization
{
    class ListsHandler
    {
        readonly XNamespace _atomNamespace = Namespaces.Atom;
        readonly XNamespace _atomPubNamespace = Namespaces.Atompub;
        readonly XNamespace _seldavexNamespace = Namespaces.SyleroSeldavex;

        IWebOperationContext _context;

        public bool IsResponsibleForRequest(string[] uriParts, IWebOperationContext context)
        {
            // [] and ["lists"] match; ["lists","x"] and ["other"] do not.
            return uriParts.Length == 0 || (uriParts.Length == 1 && uriParts[0] == "lists");
        }

        public Stream Read(string[] uriParts, Stream inputStream, IWebOperationContext context, IMetaStorage seldavexMeta)
        {
            // Kept for WriteResource, which has no context parameter.
            _context = context;
            var workspace = new XElement(_atomPubNamespace + "workspace", new XElement(_atomNamespace + "title", "SyleRo/DataGridService"));
            var service = new XElement(_atomPubNamespace + "service", workspace);
            service.SetAttributeValue(XNamespace.Xmlns + "atom", _atomNamespace);
            // Makes AtomPub the default namespace of the output, next to the atom and seldavex
            // prefixes.
            service.SetAttributeValue("xmlns", _atomPubNamespace);
            service.SetAttributeValue(XNamespace.Xmlns + "seldavex", _seldavexNamespace);

            WriteResourcesFromMeta(workspace, seldavexMeta);              

            context.OutgoingResponse.StatusCode = HttpStatusCode.OK;            
            context.OutgoingResponse.ContentType = "text/xml";
            return service.ToXmlStream();
        }
        
        private void WriteResourcesFromMeta(XContainer workspace, IMetaStorage seldavexMeta)
        {
            var dses = seldavexMeta.ReadAll();
            var uri = "";
            var dataspaceengines = new List<string>();
            foreach (var dse in dses.Values)
            {                
                // Grouping depends on triples with the same subject being adjacent. A subject
                // whose run is broken by another subject is written as more than one collection.
                if (dse.Subject.ToString() != uri)
                {
                    // On the first triple this flushes the empty starting URI with an empty list,
                    // which WriteResource drops.
                    WriteResource(workspace, uri, dataspaceengines);
                    uri = dse.Subject.ToString();
                    dataspaceengines.Clear();
                }
                if (dse.Predicate.ToString() != Namespaces.SyleroSeldavexMeta + "DataSpaceEngine")
                    continue;
                // "Some.Namespace.XmlDataSpaceEngine, Assembly" becomes "XmlDataSpaceEngine" after
                // the comma and dot splits, and then SyleroSeldavexDses plus that name.
                var dseName = dse.Object.ToString().Split(',').First();
                dseName = dseName.Split('.').Last();
                dataspaceengines.Add(Namespaces.SyleroSeldavexDses + dseName);

            }
            // Flushes the last group, which the loop only writes when the subject changes.
            WriteResource(workspace, uri, dataspaceengines);
        }

        private void WriteResource(XContainer workspace, string resourceUri, ICollection<string> dataspaceengines)
        {
            // A resource with no DataSpaceEngine triples is left out of the listing.
            if (dataspaceengines.Count == 0) return;
            var resource = new XElement(_atomPubNamespace + "collection", new XAttribute("href", resourceUri));
            workspace.Add(resource);
            var resourcePath = ResourceUrlBuilder.GetResourcePath(resourceUri, _context);
            resource.Add(new XElement(_atomNamespace + "title", resourcePath));
            var dses = new XElement(_seldavexNamespace + "dataspaceengines");
            resource.Add(dses);
            foreach (var dse in dataspaceengines)
                dses.Add(new XElement(_seldavexNamespace + "dataspaceengine", new XAttribute(_seldavexNamespace + "type", dse)));
        }
    }
}
