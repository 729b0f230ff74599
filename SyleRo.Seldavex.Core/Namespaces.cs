/*
 * The central set of vocabulary URIs and prefixes used by the metadata store, the resource listing
 * and RDF output.
 */
namespace SyleRo.Seldavex.Core
{
    using System.Collections.Generic;
    using System.Xml.Linq;

    /// <summary>
    /// Namespace URIs and the prefixes used for them in RDF and Atom output. Static fields
    /// initialise in declaration order, so SyleroSeldavex must stay above the fields built from it. If
    /// it moved below them, they would be built from null and hold only their suffix, such as
    /// "crud#".
    /// </summary>
    public static class Namespaces
    {
        public static readonly string SyleroSeldavex = "http://www.sylero.net/2008/02/seldavex/";
        public static readonly string SyleroSeldavexPrefix = "seldavex";

        public static readonly string SyleroCrud = SyleroSeldavex + "crud#";
        public static readonly string SyleroCrudPrefix = "crud";

        /// <summary>
        /// ListsHandler appends engine short names to this, as in SyleroSeldavexDses +
        /// "XmlDataSpaceEngine".
        /// </summary>
        public static readonly string SyleroSeldavexDses = SyleroSeldavex + "DataSpaceEngines/";

        /// <summary>
        /// Equal to SyleroSeldavexDses + "XmlDataSpaceEngine/", though it is written out rather
        /// than built from that field.
        /// </summary>
        public static readonly string SyleroSeldavexDsesXmldse = SyleroSeldavex + "DataSpaceEngines/XmlDataSpaceEngine/";

        public static readonly string SyleroSeldavexDsesWebdavdse = SyleroSeldavex +
                                                                       "DataSpaceEngines/WebdavDataSpaceEngine/";

        /// <summary>
        /// With "DataSpaceEngine" appended, this forms the predicate that
        /// BaseInitializationDataSpaceEngine writes and ListsHandler filters on.
        /// </summary>
        public static readonly string SyleroSeldavexMeta = SyleroSeldavex + "meta/";
        public static readonly string SyleroSeldavexMetaPrefix = "dm";

        public static readonly string DublinCoreDces = "http://purl.org/dc/elements/1.1/";
        public static readonly string DublinCoreDcesPrefix = "dc";

        public static readonly string DublinCoreTerms = "http://purl.org/dc/terms/";
        public static readonly string DublinCoreTermsPrefix = "dct";

        public static readonly string MusicOntology = "http://purl.org/ontology/mo/";
        public static readonly string MusicOntologyPrefix = "mo";

        public static readonly string RdfSyntax = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        public static readonly string RdfSyntaxPrefix = "rdf";

        public static readonly string FoafVocabulary = "http://xmlns.com/foaf/0.1/";
        public static readonly string FoafVocabularyPrefix = "foaf";

        public static readonly string RdfsSyntax = "http://www.w3.org/2000/01/rdf-schema#";
        public static readonly string RdfsSyntaxPrefix = "rdfs";

        public static readonly string OwlSyntax = "http://www.w3.org/2002/07/owl#";
        public static readonly string OwlSyntaxPrefix = "owl";

        public static readonly string XmlsSyntax = "http://www.w3.org/2001/XMLSchema";
        public static readonly string XmlsSyntaxPrefix = "xs";
        public static readonly string XmlSyntax = "http://www.w3.org/2000/xmlns/";
        public static readonly string XmlSyntaxPrefix = "xmlns";


        /// <summary>
        /// These are XNamespace values, so adding a local name yields an XName directly.
        /// </summary>
        public static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        public static readonly XNamespace Atompub = "http://www.w3.org/2007/app";

        /// <summary>
        /// Builds a new dictionary on each call, keyed by URI so lookups go from URI to prefix.
        /// DublinCoreTerms, MusicOntology, the engine URIs, XmlSyntax and the Atom namespaces are
        /// not included.
        /// </summary>
        public static IDictionary<string, string> All()
        {
            var namespaces = new Dictionary<string, string>
                                 {
                                     {RdfSyntax, RdfSyntaxPrefix},
                                     {RdfsSyntax, RdfsSyntaxPrefix},
                                     {OwlSyntax, OwlSyntaxPrefix},
                                     {SyleroSeldavexMeta, SyleroSeldavexMetaPrefix},
                                     {FoafVocabulary, FoafVocabularyPrefix},
                                     {DublinCoreDces, DublinCoreDcesPrefix},
                                     {SyleroSeldavex, SyleroSeldavexPrefix},
                                     {SyleroCrud, SyleroCrudPrefix},
                                     {XmlsSyntax, XmlsSyntaxPrefix}                 
                                 };
            return namespaces;
        }
    }
}
