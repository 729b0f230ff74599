using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.Meta.N3;
using SyleRo.Seldavex.Core.Exceptions;
using System.IO;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE
{
    /// <summary>
    /// Represents an xml list. It is a nearly direct map to the 
    /// Index&lt;xml&gt; of the xml seldavex and should contain every
    /// content of it, if you call the commands of xmlList like
    /// the <see cref="Get"/> command, filtering is created.
    /// It contains a requestStack and a list of nodes
    /// to retrieve the whole index it has to contain a node
    /// with and Id that has the same value as the Uri-Part that
    /// is transferred to the XmlDataSpaceEngine. The rest of
    /// the stack contains the id of the following nodes
    /// that have to be searched for. E.g.:
    /// Uri: http://localhost/XmlDSE/Uri1/list1
    /// RequestStack: |list1|X|Y|
    /// List: <?xml version="1.0" encoding="utf-8"?>
    /// <doc id="list1">
    ///   <item id="X">
    ///     <subitem id="Y"/>
    ///   </item>
    /// </doc>
    /// 
    /// So it is possible to search for random parts of the xml seldavex.
    /// One can restrict the search results using attributes that can
    /// be translated to xpath queries.
    /// </summary>
    public class XmlList
    {
        #region private members
        /// <summary>
        /// The xmlList
        /// </summary>
        private XElement _list;

        /// <summary>
        /// Contains the exceptions that occure during validation.
        /// </summary>
        private XmlSchemaException _validationException = null;

        /// <summary>
        /// The for this node specific metadata is represented by
        /// a <see cref="MetaData"/> object.
        /// </summary>
        private MetaData _metaData;

        /// <summary>
        /// Holds the Uri, under that this xmlList resides
        /// </summary>
        private string _uri;

        /// <summary>
        /// Holds the title of this xmlList. It is automatically
        /// set, if the data of this node is set to a valid value
        /// </summary>
        private string _label;

        /// <summary>
        /// The schema for this XmlList.
        /// </summary>
        private string _schema;

        /// <summary>
        /// The xslt transformation instructions.
        /// </summary>
        private string _xslt;

        #endregion

        #region constructor
        /// <summary>
        /// This constructor should be not called, it is just for
        /// convenient reasons, so a <see cref="XmlList"/> can be set
        /// with a initializer
        /// </summary>
        /// <param name="uri">The uri where this node resides</param>
        public XmlList(string uri)
        {
            // Uri is assigned before the title is derived from it; a null uri makes
            // GetContainerTitle throw, so this constructor needs a non-null uri.
            Uri = uri;
            Title = GetContainerTitle(uri);
        }

        /// <summary>
        /// Creates a new <see cref="XmlList"/>
        /// </summary>
        /// <param name="uri">The uri of this node</param>
        /// <param name="list">The parsed xmlList</param>
        public XmlList(string uri, XElement list)
            : this(uri)
        {
            // The element is kept by reference, not copied; later edits through Content or Add act
            // on the caller's element.
            _list = list;
        }

        /// <summary>
        /// Creates a new <see cref="XmlList"/>
        /// </summary>
        /// <param name="uri">The uri of this node</param>
        /// <param name="list">The parsed xmlList</param>
        /// <param name="schema">The schema validating this xmlList</param>
        public XmlList(string uri, XElement list, string schema)
            : this(uri, list)
        {
            Schema = schema;
        }

        /// <summary>
        /// Xslt is only read by TransformUsingXslt, which needs it set to a stylesheet before it is
        /// called.
        /// </summary>
        public XmlList(string uri, XElement list, string schema, string xslt)
            : this(uri, list, schema)
        {
            Xslt = xslt;
        }
        #endregion

        #region public
        #region properties
        /// <summary>
        /// Gets or sets the meta data.
        /// </summary>
        /// <value>The meta data.</value>
        public MetaData MetaData
        {
            get { return _metaData; }
            set { _metaData = value; }
        }

        /// <summary>
        /// Gets or sets the uri under which this dataContainer is found.
        /// </summary>
        public string Uri
        {
            get { return _uri; }
            set { _uri = value; }
        }

        /// <summary>
        /// Gets or sets the label of this list.
        /// </summary>
        public string Title
        {
            get { return _label; }
            protected set { _label = value; }
        }

        /// <summary>
        /// Gets or sets the schema.
        /// </summary>
        public string Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }

        /// <summary>
        /// Gets or sets the XSLT to transform the content.
        /// </summary>
        public string Xslt
        {
            get { return _xslt; }
            set { _xslt = value; }
        }

        /// <summary>
        /// An xml Representation of this list. <see cref="Xml"/>
        /// </summary>
        public XElement Content
        {
            get
            {
                return _list;
            }
            set
            {
                _list = value;
            }
        }

        #endregion

        #region validation
        /// <summary>
        /// Call this function to be notified, when a validation error
        /// occures.
        /// </summary>
        private void ValidationError(Object sender, ValidationEventArgs e)
        {
            // Only the last reported error is kept; earlier ones are overwritten, so Validate
            // throws at most one exception.
            _validationException = e.Exception;
        }

        /// <summary>
        /// Call this function to validate the xmlList
        /// </summary>
        /// <exception cref="XmlSchemaException"/>
        public void Validate()
        {
            // Reset first so an error from an earlier call is not thrown again after a run that
            // passes.
            _validationException = null;

            // With no schema the content is not checked at all and Validate returns without
            // throwing.
            if (!string.IsNullOrEmpty(Schema))
            {
                // A schema is defined, so we validate
                // against that schema.
                XmlReader reader = XmlReader.Create(new StringReader(Schema));

                XmlSchemaSet schemas = new XmlSchemaSet();
                // Add the schema for xml. with xlink:href and other attributes
                schemas.Add(null, reader);
                // The xml namespace schema is added so instance attributes like xml:base, xml:lang
                // and xml:space can be resolved.
                schemas.Add("http://www.w3.org/XML/1998/namespace", XmlReader.Create(Tools.StringToStream(XmlNamespaceSchema)));

                // The built-in seldavex schema is added only when the supplied schema does not already
                // cover that namespace, so a user schema for it wins.
                if (!schemas.Contains(Namespaces.SyleroSeldavex))
                    schemas.Add(Namespaces.SyleroSeldavex, XmlReader.Create(new StringReader(DefaultSeldavexSchema)));

                // We take the list and ensure that the namespaces that
                // are defined in this document are emitted to the xml stream,
                // so the validator has references to resolve.
                XElement xmlList = Content;
                // Serialising to a string emits the namespace declarations carried on the element,
                // which the validator needs.
                string xmlString = xmlList.ToString();
                StringReader stringReader = new StringReader(xmlString);
                XmlReader xmlReader = XmlReader.Create(stringReader);

                // Set a validator
                var settings = new XmlReaderSettings
                                   {
                                       ValidationType = ValidationType.Schema,
                                       Schemas = schemas
                                   };
                // Because a handler is attached, schema errors are collected instead of being
                // thrown from Read, so the whole document is read.
                settings.ValidationEventHandler += ValidationError;
                
                XmlReader validator = XmlReader.Create(xmlReader, settings);
                
                while (validator.Read()); 

                // Errors collected during the read are thrown below, after the reader is closed.
                validator.Close();
	            }
            
            if (_validationException != null)
                throw _validationException;
        }
        #endregion

        #region xmlManipulating
        /// <summary>
        /// Adds a new child to this xmlList
        /// </summary>
        /// <param name="xml">An xml element that should be added.</param>
        public void Add(XElement xml)
        {
            // The first added element becomes the root; every later one is added as its child.
            if (Content == null)
                _list = xml;
            else
                Content.Add(xml);
        }

        /// <summary>
        /// This method returns a subList according to the query. If the query
        /// does not match any node in the tree null is returned.
        /// </summary>
        /// <param name="query">See xpath Expression. Has to be translatable to a uri.</param>
        /// <returns>The nodes that match the query.</returns>
        public XElement Get(string query)
        {
            // Rejecting a query that does not compile gives InvalidQueryException instead of an
            // XPathException from the select below.
            if(!IsValidQuery(query))
                throw new InvalidQueryException(query);

            XElement list = Content;
            // We have to wrap the result in a new xml.
            // This enables the whole subTree including
            // namespace declarations etc. to be queryable
            // also in xpath queries that start with /
            // e.g. /child::*, otherwise the topmost item
            // would be the root element ("list1" in the above example)
            // so to say "one level up". This should be not confusing.
            // This wrapping ensures that Content is the topmost element
            // in queries.
            XDocument doc = new XDocument();
            // If Content already has a parent, XDocument.Add puts a copy into the document, so
            // returned nodes may not belong to Content.
            doc.Add(list);
            XNamespace dgsns = Namespaces.SyleroSeldavex;
            // Prefixes used in the query must be declared on the root element of Content, or be
            // seldavex, to resolve.
            IEnumerable<XElement> queryResult = doc.XPathSelectElements(query, GetNameSpaceManager());

            // If there is no element, return null...
            int count = queryResult.Count();

            // Count() runs the query once here; a single match is returned as the element itself,
            // so there is no wrapper.
            if (count == 0)
                return null;
            // If there is exactly one element, return it.
            else if (count == 1)
                return queryResult.FirstOrDefault();
            // If the query result consists of more than one element,
            // we produce a wrapping result element.
            else
            {
                // Two or more matches are wrapped in a seldavex:result element that declares the seldavex
                // prefix; FilterByIds tells the cases apart by this name.
                XElement result = new XElement(dgsns + "result",
                    new XAttribute(XNamespace.Xmlns + Namespaces.SyleroSeldavexPrefix, dgsns));
                
                foreach (XElement child in queryResult)
                {
                    // Adding an element that already has a parent adds a copy, so the matched
                    // nodes stay in the document.
                    result.Add(child);
                }

                return result;
            }

        }

        /// <summary>
        /// Gets an XmlNamespaceManager for the namespaces of this document.
        /// </summary>
        /// <returns>An initializied XmlNamespaceManager, provided namespace 
        /// declarations were found.</returns>
        public XmlNamespaceManager GetNameSpaceManager()
        {
            NameTable nt = new NameTable();
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(nt);

            // Register all namesspaces
            foreach (var ns in GetNamespaces())
            {   
                // The default namespace is registered under the empty prefix; XPath 1.0 does not
                // apply it to unprefixed names, so such elements need an explicit prefix in
                // queries.
                nsMgr.AddNamespace(ns.Key, ns.Value.NamespaceName);
            }

            XNamespace dgsns = Namespaces.SyleroSeldavex;
            // seldavex is added only if the document has not bound that prefix itself, so a document
            // binding of seldavex wins.
            if (nsMgr.LookupNamespace("seldavex") == null)
                nsMgr.AddNamespace("seldavex", dgsns.ToString());
            return nsMgr;
        }

        /// <summary>
        /// Transforms the content of this XmlList using the configured XSLT stylesheet.
        /// </summary>
        public XElement TransformUsingXslt()
        {
            XNamespace ns = Namespaces.RdfSyntax;
            XNamespace ns2 = Namespaces.DublinCoreTerms;
            XElement rdf = new XElement(ns + "RDF",
                new XAttribute(XNamespace.Xmlns + Namespaces.RdfSyntaxPrefix, ns),
                new XAttribute(XNamespace.Xmlns + Namespaces.DublinCoreTermsPrefix, ns2)
                );
            // Each transformed child becomes a dcterms:hasPart of one rdf:Description whose
            // rdf:about is this list's Uri.
            XElement description = new XElement(ns + "Description", new XAttribute(ns + "about", Uri));
            rdf.Add(description);

            XslCompiledTransform transform = new XslCompiledTransform();
            // The stylesheet is compiled again on every call; a null or malformed Xslt makes this
            // throw.
            transform.Load(XmlReader.Create(new StringReader(Xslt)));

            // Every direct child node, including text and comments, is transformed on its own into
            // its own hasPart.
            foreach (XNode n in _list.Nodes())
            {
                XElement hasPart = new XElement(ns2 + "hasPart");
                XmlWriter writer = hasPart.CreateWriter();
                transform.Transform(n.CreateReader(), null, writer);
                writer.Close();

                description.Add(hasPart);
            }

            return rdf;
        }
        #endregion

        #region Filter&retrieve
        /// <summary>
        /// Tries to compile the query to check if it is valid xpath-expression.
        /// </summary>
        /// <param name="query">The query string that should be checcked.</param>
        /// <returns>True if the xpath-expression is valid.</returns>
        private static bool IsValidQuery(string query)
        { 
            XmlDocument xd = new XmlDocument();
            XPathNavigator xpathnav = xd.CreateNavigator();
            bool retVal = true;
            try
            {
                // Only syntax is checked here; prefixes are not resolved, so an unknown prefix
                // still fails later in Get.
                xpathnav.Compile(query);
            }
            catch(XPathException)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the title of the container according to its container uri.
        /// </summary>
        public static string GetContainerTitle(string containerUri)
        {
            int startPos = containerUri.LastIndexOf("/");
            string title = containerUri.Substring(startPos + 1);
            return title;
        }

        /// <summary>
        /// Filters the content of this <see cref="XmlList"/> based on the supplied IDs.
        /// </summary>
        /// <param name="ids">An enumerable collection of IDs to filter the content by.</param>
        /// <returns>Returns the reduced content.</returns>
        public XElement FilterByIds(IEnumerable<string> ids)
        {
            // No ids gives an empty element named after Title, not null. Title must be a valid XML
            // name here and below.
            if(ids.Count() == 0)
                return new XElement(Title);

            var nsUris = GetNamespaces();
            string seldavexPrefix = Namespaces.SyleroSeldavexPrefix;
            // The prefix the document actually binds to the seldavex namespace is used; seldavex,
            // which GetNameSpaceManager binds to it, is used when it does not declare that
            // namespace.
            if (nsUris.ContainsValue(Namespaces.SyleroSeldavex))
            {
                seldavexPrefix = Content.GetPrefixOfNamespace(XNamespace.Get(Namespaces.SyleroSeldavex));
            }
            
            // "child::*/child::*" selects always the leafs, so the recognized ID is displayed even if the ID is on any level.
            string query = "child::*/child::*[";
            query += String.Join(" or ", ids.Select(id => "@" + seldavexPrefix + ":ID=" + ToXPathLiteral(id)).ToArray()) + "]";
            
            XElement result = Get(query);
            if (result != null)
            {
                // Both the wrapped and the single result are re-rooted under an element named
                // Title, so callers always get the same shape. Null is returned when nothing
                // matches.
                if (result.Name == (XNamespace.Get(Namespaces.SyleroSeldavex) + "result"))
                {
                    var resultChildren = result.Elements();
                    result = new XElement(Title);
                    result.Add(resultChildren.ToArray());
                }
                else
                {
                    result = new XElement(Title, result);
                }
            }
            return result;
        }
        #endregion
        #endregion

        #region private
        /// <summary>
        /// Gets all namespaces with their corresponding prefixes 
        /// </summary>
        public Dictionary<String, XNamespace> GetNamespaces()
        {
            // This may throw if _list already has a parent. A null _list gives a document with no
            // root and so an empty dictionary.
            var doc  = new XDocument(_list);
            if (doc.Root != null)
            {
                // Generic, dynamic, extensible solution for retrieving all namespace declarations:
                var dictionary = (from a in doc.Root.Attributes()
                                  where a.IsNamespaceDeclaration
                                  group a by a.Name.Namespace == XNamespace.None ? String.Empty : a.Name.LocalName into g
                                  select new { Prefix = g.Key, NamespaceName = XNamespace.Get(g.First().Value) })
                        .ToDictionary(g => g.Prefix, g => g.NamespaceName);
                // Only declarations on the root element are seen; declarations on deeper elements
                // are not returned.
                return dictionary;
            }
            else
                return new Dictionary<String, XNamespace>();
        }

        /// <summary>
        /// Builds an xpath string literal for the given value, quoting it so that
        /// apostrophes and quotation marks in the value are kept as text.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
                return "''";
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // Values with both quote kinds are split at each apostrophe: a'b"c becomes
            // concat('a',"'",'b"c').
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }
        #endregion

        #region static
        /// <summary>
        /// The schema to parse eg the xml:base attribute and others
        /// </summary>
        public static string XmlNamespaceSchema = @"
            <xs:schema targetNamespace='http://www.w3.org/XML/1998/namespace' xmlns:xs='http://www.w3.org/2001/XMLSchema' xml:lang='en'>            
             <xs:attribute name='lang' type='xs:language'>
              <xs:annotation>
               <xs:documentation>In due course, we should install the relevant ISO 2- and 3-letter
                     codes as the enumerated possible values . . .</xs:documentation>
              </xs:annotation>
             </xs:attribute>

             <xs:attribute name='space' default='preserve'>
              <xs:simpleType>
               <xs:restriction base='xs:NCName'>
                <xs:enumeration value='default'/>
                <xs:enumeration value='preserve'/>
               </xs:restriction>
              </xs:simpleType>
             </xs:attribute>

             <xs:attribute name='base' type='xs:anyURI'>
              <xs:annotation>
               <xs:documentation>See http://www.w3.org/TR/xmlbase/ for
                                 information about this attribute.</xs:documentation>
              </xs:annotation>
             </xs:attribute>

             <xs:attributeGroup name='specialAttrs'>
              <xs:attribute ref='xml:base'/>
              <xs:attribute ref='xml:lang'/>
              <xs:attribute ref='xml:space'/>
             </xs:attributeGroup>

            </xs:schema>
        ";

        /// <summary>
        /// This declares only the seldavex ID attribute as a string, so seldavex:ID validates when the user
        /// schema does not define that namespace.
        /// </summary>
        private static readonly string DefaultSeldavexSchema = @"<?xml version=""1.0"" encoding=""utf-8""?>" +
           @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" targetNamespace=""" + Namespaces.SyleroSeldavex + @""" xmlns=""" + Namespaces.SyleroSeldavex + @""" elementFormDefault=""qualified"">" +
           @" <xs:attribute name=""ID"" type=""xs:string""/>" +
           @" </xs:schema>";

        #endregion //static
    }
}
