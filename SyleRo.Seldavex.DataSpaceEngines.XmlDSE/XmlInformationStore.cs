/*
 * Manages XML information stores, each being one XML document plus an optional schema, an optional
 * XSLT and RDF metadata triples, all held through an IXmlInformationStoreDataStorage. Static
 * methods create, read, update and delete whole stores, defaulting to file storage under App_Data.
 * Instance methods add, read, update and delete single items inside the store's document. Item
 * operations derive the primary-key XPath and its namespace prefixes from the metadata on every
 * call. When a schema is stored, they validate either the single item or the whole document
 * according to the validation scope, restoring the previous content if whole-document validation
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using VDS.RDF;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.Configuration;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores;
using SyleRo.Seldavex.Core.Exceptions;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE
{
    public class XmlInformationStore : AbstractInformationStore
    {
        /// <summary>
        /// Built from Core.Tools.BaseDir with a trailing separator; if BaseDir is C:\app the result
        /// is C:\app\App_Data\. Every overload that creates its own file storage uses it.
        /// </summary>
        private static readonly string Path = string.Format(@"{0}\{1}\", Core.Tools.BaseDir, @"App_Data");
        /// <summary>
        /// Metadata predicate linking the store's URI to nodes that each describe one XPath
        /// namespace.
        /// </summary>
        public static Uri RdfPredicateForXPathNamespacesDefinition = new Uri(Namespaces.SyleroSeldavexDsesXmldse +
                                                                             "namespaces");

        /// <summary>
        /// Predicate whose literal object gives the prefix on a namespace-description node.
        /// </summary>
        public static Uri PredicateForXPathNamespacesPrefixDefinition =
            new Uri(Namespaces.SyleroSeldavexDsesXmldse + "prefix");

        /// <summary>
        /// Predicate whose literal object gives the namespace URI on the same node; both literals
        /// must be present for the namespace to be registered.
        /// </summary>
        public static Uri PredicateForXPathNamespacesUriDefinition =
            new Uri(Namespaces.SyleroSeldavexDsesXmldse + "uri");

        private IXmlInformationStoreDataStorage _dataStorage;

        public XmlInformationStore(IXmlInformationStoreDataStorage dataStorage, Uri uri)
            : base(uri)
        {
            DataStorage = dataStorage;
        }

        #region DataStorage Interaction

        public static XmlInformationStore Create(Uri uri)
        {
            IXmlInformationStoreDataStorage dataStorage = new XmlInformationStoreFileDataStorage(Path);
            return Create(dataStorage, uri);
        }

        /// <summary>
        /// Throws ArgumentException if the URI already exists, so an existing store is never
        /// overwritten. The empty root declares the dm prefix for the Seldavex namespace. The store
        /// is then reopened through Read and seeded with the CreateInitialMetaData triples, each
        /// written by a separate CreateMeta call.
        /// </summary>
        public static XmlInformationStore Create(IXmlInformationStoreDataStorage dataStorage, Uri uri)
        {
            if (dataStorage.Exists(uri))
                throw new ArgumentException("Information store '" + uri + "' already exists");

            var xml = new XElement(XmlList.GetContainerTitle(uri.ToString()));
            xml.Add(new XAttribute(XNamespace.Xmlns + "dm", Namespaces.SyleroSeldavex));
            dataStorage.Create(uri, xml);
            XmlInformationStore store = Read(dataStorage, uri);
            ICollection<Triple> initMeta = store.CreateInitialMetaData();
            foreach (Triple triple in initMeta)
                store.CreateMeta(triple);
            return store;
        }

        /// <summary>
        /// Reads an xml information store
        /// </summary>
        /// <param name="uri">uri that designates information store</param>
        /// <returns>the xml information store or null in case store not exist</returns>
        public static XmlInformationStore Read(Uri uri)
        {
            var fileDataStorage = new XmlInformationStoreFileDataStorage(Path);
            return fileDataStorage.Exists(uri) ? new XmlInformationStore(fileDataStorage, uri) : null;
        }

        public static XmlInformationStore Read(IXmlInformationStoreDataStorage dataStorage, Uri uri)
        {
            return dataStorage.Exists(uri) ? new XmlInformationStore(dataStorage, uri) : null;
        }

        public static bool Exists(Uri uri)
        {
            IXmlInformationStoreDataStorage dataStorage = new XmlInformationStoreFileDataStorage(Path);
            return Exists(dataStorage, uri);
        }

        public static bool Exists(IXmlInformationStoreDataStorage dataStorage, Uri uri)
        {
            return dataStorage.Exists(uri);
        }

        public static bool Update(Uri uri, XmlList xml)
        {
            IXmlInformationStoreDataStorage dataStorage = new XmlInformationStoreFileDataStorage(Path);
            return Update(dataStorage, uri, xml);
        }

        /// <summary>
        /// Returns false without touching storage when the store is absent. The stored schema and
        /// XSLT are replaced or deleted to match the passed XmlList, so a null Schema or Xslt
        /// removes the stored one.
        /// </summary>
        public static bool Update(IXmlInformationStoreDataStorage dataStorage, Uri uri, XmlList xml)
        {
            if (!dataStorage.Exists(uri))
                return false;

            if (xml.Schema != null)
            {
                // The schema is parsed before anything is written, so a malformed schema throws
                // and the store stays unchanged. During that parse, DTDs are ignored and no
                // external resources are resolved.
                var schemaReaderSettings = new XmlReaderSettings
                                               {
                                                   DtdProcessing = DtdProcessing.Ignore,
                                                   XmlResolver = null
                                               };
                XmlSchema.Read(XmlReader.Create(Core.Tools.StringToStream(xml.Schema), schemaReaderSettings), null);
                dataStorage.UpdateSchema(uri, xml.Schema);
            }
            else
                dataStorage.DeleteSchema(uri);

            if (xml.Xslt != null)
            {
                // Loading the XSLT only checks that it is well-formed XML. If this throws, the
                // schema has already been written.
                XDocument.Load(XmlReader.Create(new StringReader(xml.Xslt)));
                dataStorage.UpdateXslt(uri, xml.Xslt);
            }
            else
            {
                dataStorage.DeleteXslt(uri);
            }

            // Adds the dm namespace declaration only when the content has no prefix for it, so a
            // document that already maps the namespace keeps its own prefix.
            if (xml.Content.GetPrefixOfNamespace(XNamespace.Get(Namespaces.SyleroSeldavex)) == null)
                xml.Content.Add(new XAttribute(XNamespace.Xmlns + "dm", Namespaces.SyleroSeldavex));
            dataStorage.Update(uri, xml.Content);
            return true;
        }

        public static bool Delete(Uri uri)
        {
            IXmlInformationStoreDataStorage dataStorage = new XmlInformationStoreFileDataStorage(Path);
            return Delete(dataStorage, uri);
        }

        /// <summary>
        /// Auxiliary data is removed before the document, and the return value is that of the final
        /// content delete.
        /// </summary>
        public static bool Delete(IXmlInformationStoreDataStorage dataStorage, Uri uri)
        {
            if (!dataStorage.Exists(uri))
                return false;
            dataStorage.DeleteXslt(uri);
            dataStorage.DeleteSchema(uri);
            dataStorage.DeleteAllMeta(uri);
            return dataStorage.Delete(uri);
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Finds the primary-key XPath and the namespace resolver once, then adds the item. Without
        /// a stored schema, the item is added directly. With a schema and list scope, the item is
        /// added first and the whole document is validated; on failure the saved content is
        /// restored and the exception rethrown. With any other scope, the item alone is validated
        /// before it is written, so an invalid item never reaches storage.
        /// </summary>
        public override string Create(object item)
        {
            string xpathToPrimaryKey = FindXPathForPrimaryKeyLocationOrNullIfNoExist();

            IXmlNamespaceResolver namespaceResolver =
                CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined();

            if (item is XElement)
            {
                var schema = DataStorage.ReadSchema(Uri);
                if (schema != null)
                {
                    string newElementId;


                    if (IsSchemaValidationScopeList())
                    {
                        XElement originValue = DataStorage.Read(Uri);
                        newElementId = DataStorage.Add(Uri, (XElement) item, xpathToPrimaryKey, namespaceResolver);
                        XmlList updatedXml = ReadAll();
                        try
                        {
                            updatedXml.Validate();
                        }
                        catch (Exception)
                        {
                            DataStorage.Update(Uri, originValue);
                            throw;
                        }
                    }
                    else
                    {
                        // Wraps the single item with the stored schema so Validate checks only
                        // this element.
                        var xmlToValidate = new XmlList("http://dummy", (XElement) item, schema);
                        xmlToValidate.Validate();
                        newElementId = DataStorage.Add(Uri, (XElement) item, xpathToPrimaryKey, namespaceResolver);
                    }
                    return newElementId;
                }
            }

            return DataStorage.Add(Uri, (XElement) item, xpathToPrimaryKey, namespaceResolver);
        }

        /// <summary>
        /// Always returns a manager, which is empty when no namespace triples exist. For each
        /// object node of a namespaces triple, it reads that node's own triples and registers the
        /// prefix and uri literals. If either literal is missing, FirstOrDefault yields null,
        /// reading Object throws NullReferenceException, and that node is skipped. Example: the
        /// triples (store, namespaces, _:n), (_:n, prefix, "a") and (_:n, uri, "urn:x") register
        /// the prefix a for urn:x.
        /// </summary>
        private IXmlNamespaceResolver CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined()
        {
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            var graph = new Graph();
            graph.Assert(ReadMeta().Values);
            IEnumerable<Triple> triplesWithRedNamespaceTypePredicate =
                graph.GetTriplesWithSubjectPredicate(graph.CreateUriNode(Uri),
                                                     graph.CreateUriNode(RdfPredicateForXPathNamespacesDefinition));

            if (triplesWithRedNamespaceTypePredicate.Count() == 0) return namespaceManager;
            foreach (Triple redNamespaceTriple in triplesWithRedNamespaceTypePredicate)
            {
                INode namespaceNode = redNamespaceTriple.Object;
                // Reassigning the variable does not change the loop, which keeps enumerating the
                // sequence it obtained before the first iteration.
                triplesWithRedNamespaceTypePredicate = graph.GetTriplesWithSubject(namespaceNode);
                if (triplesWithRedNamespaceTypePredicate.Count() == 0) continue;

                try
                {
                    string prefix =
                        ((ILiteralNode)triplesWithRedNamespaceTypePredicate.
                            FirstOrDefault(x => x.Predicate.ToString().
                                                    Equals(
                                                        PredicateForXPathNamespacesPrefixDefinition.ToString())).Object).
                            Value;
                    string uri =
                        ((ILiteralNode)triplesWithRedNamespaceTypePredicate.
                            FirstOrDefault(
                                x => x.Predicate.ToString().Equals(PredicateForXPathNamespacesUriDefinition.ToString())).
                            Object).Value;
                    namespaceManager.AddNamespace(prefix,uri);
                }
                catch (NullReferenceException)
                {
                }
            }
            return namespaceManager;
        }

        /// <summary>
        /// Returns the literal value of a primarykey triple on the store's URI; if several exist,
        /// the first one the graph returns is used. Null means no primary-key XPath is defined, and
        /// that null is passed on to storage.
        /// </summary>
        private string FindXPathForPrimaryKeyLocationOrNullIfNoExist()
        {
            var graph = new Graph();
            graph.Assert(ReadMeta().Values);
            IEnumerable<Triple> triples =
                graph.GetTriplesWithSubjectPredicate(graph.CreateUriNode(Uri),
                                                     graph.CreateUriNode(new Uri(Namespaces.SyleroSeldavexDsesXmldse + "primarykey")));
            return triples.Count() == 0 ? null : ((ILiteralNode)triples.First().Object).Value;
        }

        /// <summary>
        /// Any value other than the list-scope constant, including the element default, selects
        /// per-item validation.
        /// </summary>
        private bool IsSchemaValidationScopeList()
        {
            return GetSchemaValidationScope().Equals(Core.Onthology.ValidationScopeListValue);
        }

        /// <summary>
        /// Passes the item id, the primary-key XPath and the resolver to storage; what comes back
        /// for an unknown id is decided by the storage.
        /// </summary>
        public override object Read(string itemId)
        {
            string xpathToPrimaryKey = FindXPathForPrimaryKeyLocationOrNullIfNoExist();

            IXmlNamespaceResolver namespaceResolver =
                CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined();
            return DataStorage.Read(Uri, itemId, xpathToPrimaryKey, namespaceResolver);
        }

        /// <summary>
        /// Combines the stored document, schema and XSLT under the store's URI. List-scope changes
        /// call it to validate the full document after a write.
        /// </summary>
        public XmlList ReadAll()
        {
            var xmlList = new XmlList(Uri.ToString(), DataStorage.Read(Uri), DataStorage.ReadSchema(Uri), DataStorage.ReadXslt(Uri));
            return xmlList;
        }

        /// <summary>
        /// Uses the same validation split as Create. List scope updates first, validates the whole
        /// document and restores the saved content on failure; other scopes validate the
        /// replacement element before writing. The primary-key XPath and resolver are recomputed
        /// from metadata on each storage call.
        /// </summary>
        public override bool Update(string itemId, object item)
        {
            var schema = DataStorage.ReadSchema(Uri);
            if (schema != null)
            {
                bool updated;
                if (IsSchemaValidationScopeList())
                {
                    XElement originValue = DataStorage.Read(Uri);
                    updated = DataStorage.Update(Uri, itemId, (XElement) item, FindXPathForPrimaryKeyLocationOrNullIfNoExist(),
                                       CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined());
                    XmlList xml = ReadAll();
                    try
                    {
                        xml.Validate();
                    }
                    catch (Exception)
                    {
                        DataStorage.Update(Uri, originValue);
                        throw;
                    }
                }
                else
                {
                    var xmlToValidate = new XmlList("http://dummy", (XElement) item, schema);
                    xmlToValidate.Validate();
                    updated = DataStorage.Update(Uri, itemId, (XElement) item, FindXPathForPrimaryKeyLocationOrNullIfNoExist(),
                                       CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined());
                }
                return updated;
            }
            // With or without a schema the storage result is returned.
            return DataStorage.Update(Uri, itemId, (XElement) item, FindXPathForPrimaryKeyLocationOrNullIfNoExist(),
                                      CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined());
        }

        /// <summary>
        /// Only list scope validates, after the delete, restoring the saved content on failure.
        /// With any other scope, the delete result is returned without validation.
        /// </summary>
        public override bool Delete(string itemId)
        {
            var schema = DataStorage.ReadSchema(Uri);
            if (schema != null)
            {
                XElement originValue = DataStorage.Read(Uri);
                var deleted = DataStorage.Delete(Uri, itemId, FindXPathForPrimaryKeyLocationOrNullIfNoExist(),
                                   CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined());

                if (IsSchemaValidationScopeList())
                {
                    XmlList xml = ReadAll();
                    try
                    {
                        xml.Validate();
                    }
                    catch (Exception)
                    {
                        DataStorage.Update(Uri, originValue);
                        throw;
                    }
                }

                return deleted;
            }
            return DataStorage.Delete(Uri, itemId, FindXPathForPrimaryKeyLocationOrNullIfNoExist(),
                                      CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined());
        }

        public override bool Exists(string itemId)
        {
            return DataStorage.Exists(Uri, itemId, FindXPathForPrimaryKeyLocationOrNullIfNoExist(),
                                      CreateNamespaceResolverIfXPathForPrimaryKeyLocationIsDefined());
        }

        /// <summary>
        /// These metadata methods pass the store's URI to the matching storage call. Changes take
        /// effect in the primary-key and namespace lookups on the next item operation.
        /// </summary>
        public override string CreateMeta(Triple stmt)
        {
            return DataStorage.CreateMeta(Uri, stmt);
        }

        public override IDictionary<string, Triple> ReadMeta()
        {
            return DataStorage.ReadMeta(Uri);
        }

        public override bool UpdateMeta(string metaId, Triple statement)
        {
            return DataStorage.UpdateMeta(Uri, metaId, statement);
        }

        public override bool DeleteMeta(string metaId)
        {
            return DataStorage.DeleteMeta(Uri, metaId);
        }

        public override bool ExistsMeta(string metaId)
        {
            return DataStorage.ExistsMeta(Uri, metaId);
        }

        public override Triple ReadMeta(string metaId)
        {
            return DataStorage.ReadMeta(Uri, metaId);
        }

        /// <summary>
        /// Reads the validation-scope triples on the store's URI. With none, it falls back to the
        /// element scope unless the syleRo/dataGridService config section sets a scope attribute.
        /// More than one throws ArgumentException, and exactly one yields its literal text.
        /// </summary>
        private string GetSchemaValidationScope()
        {
            IDictionary<string, Triple> metaData = DataStorage.ReadMeta(Uri);
            var graph = new Graph();
            graph.Assert(metaData.Values);
            IEnumerable<Triple> metaDataWithScopeDefinition =
                graph.GetTriplesWithSubjectPredicate(graph.CreateUriNode(Uri),
                                                     graph.CreateUriNode(new Uri(Core.Onthology.ValidationScope)));


            IEnumerable<INode> scopesByDefinition =
                metaDataWithScopeDefinition.Select(triple => triple.Object);
            int scopeCount = scopesByDefinition.Count();
            if (scopeCount == 0)
            {
                string defaultScope = Core.Onthology.ValidationScopeElementValue;
                var section = (SeldavexSectionHandler)System.Configuration.ConfigurationManager.GetSection("syleRo/dataGridService");
                if (section.DefaultSchemaScopeConfigSection.ScopeAttribute != null)
                    defaultScope = section.DefaultSchemaScopeConfigSection.ScopeAttribute;

                return defaultScope;
            }
            if (scopeCount > 1)
                throw new ArgumentException("Schema scope definition is ambigious for '" + Uri + "'");

            // The literal's text compares equal to the scope constants.
            return ((ILiteralNode)scopesByDefinition.First()).Value;
        }

        #endregion

        /// <summary>
        /// Set only by the constructor, so each instance stays bound to the storage it was created
        /// with.
        /// </summary>
        private IXmlInformationStoreDataStorage DataStorage
        {
            get { return _dataStorage; }
            set { _dataStorage = value; }
        }
    }
}
