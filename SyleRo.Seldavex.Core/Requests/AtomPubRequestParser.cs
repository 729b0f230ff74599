/*
 * Turns a create-resource body into a SeldavexRequest. It loads the XML, takes the first
 * app:collection, reads its title, and makes a new plug-in instance from DataSpaceEnginesRegistry
 * for each engine element. Malformed XML, a missing title and an unknown engine all end in
 * SeldavexRequestParseException.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.Exceptions;

namespace SyleRo.Seldavex.Core.Requests
{
    /// <summary>
    /// Reads an app:collection in the shape the lists document shows: atom:title names the
    /// resource, and each seldavex:dataspaceengine names an engine by its seldavex:type URI.
    /// </summary>
    public class AtomPubRequestParser : ISeldavexRequestParser
    {
        public SeldavexRequest Parse(Stream request)
        {
            XElement root;
            try
            {
                root = XElement.Load(request);
            }
            catch (XmlException e)
            {
                throw new SeldavexRequestParseException(e.Message);
            }
            XNamespace seldavex = Namespaces.SyleroSeldavex;
            // DescendantsAndSelf, so the collection may be the root or nested at any depth; only
            // the first one is used.
            var collection = root.DescendantsAndSelf(Namespaces.Atompub + "collection").FirstOrDefault();
            var title = collection == null ? null : collection.Element(Namespaces.Atom + "title");
            // A title of only whitespace counts as missing.
            if (title == null || title.Value.Trim().Length == 0)
                throw new SeldavexRequestParseException("No app:collection with an atom:title");

            // Engine elements are found at any depth below the collection; ToList creates the
            // engines here, so an unknown engine throws now rather than when the caller iterates.
            var engines = collection.Descendants(seldavex + "dataspaceengine").Select(node => new SeldavexRequestDataSpaceEngineItem
                {
                    DataSpaceEngine = CreateDataSpaceEngine((string)node.Attribute(seldavex + "type")),
                    DataSpaceEngineNode = node
                }).ToList();
            return new SeldavexRequest { Title = title.Value.Trim(), DataSpaceEngines = engines };
        }

        private static IDataSpaceEngine CreateDataSpaceEngine(string typeUri)
        {
            // The type URI's last path segment is the registry key; e.g.
            // ".../engines/XmlDataSpaceEngine" gives "XmlDataSpaceEngine". A missing attribute
            // gives an empty name, which no type name matches.
            var name = (typeUri ?? "").Split('/').Last();
            Type engineType;
            if (!DataSpaceEnginesRegistry.RegisteredDataSpaceEngines.TryGetValue(name, out engineType))
                throw new SeldavexRequestParseException("Unknown DataSpaceEngine [" + typeUri + "]");
            // A new instance each time, made through the parameterless constructor that the
            // registry requires.
            return (IDataSpaceEngine)Activator.CreateInstance(engineType);
        }
    }
}
