/*
 * Holds one statement as strings. ToString renders an rdf:Description whose about attribute is
 * Subject. It contains an element named by Predicate, which in turn contains an element named by
 * Object, so both must be valid XML names.
 */
using System;
using System.Xml.Linq;

namespace SyleRo.Seldavex.Core.Meta.N3
{
    public class RdfStatement
    {
    	public string Subject { get; set; }
        public string Predicate { get; set; }
        public string Object { get; set; }
        public bool IsObjectLiteral { get; set; }

        public override String ToString()
        {
            XNamespace rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

            var desc = new XElement(rdf + "Description",
                            new XAttribute(rdf + "about", Subject),
                                new XElement(Predicate),
                                    new XElement(Object));

            return desc.ToString();
        }
    }
}
