/*
 * Keeps each XML container as a group of files in a base directory: the items as one .xml
 * document, RDF triples in a .meta file handled by FileMetaStorage, an optional .xsd schema and an
 * optional .xslt stylesheet. All four file names come from the container title that XmlList
 * derives from the uri. Item operations read the whole document, change it in memory and write the
 * whole file back, so each change costs a full read and a full write. An item is found either by
 * its dm:ID attribute in the SELDAVEX namespace or, when a key path is given, by comparing that
 * path's value with the id. Apart from the base directory and the logger, no state is kept between
 * calls, and opening files for the item document goes through GetFileStream, which retries while
 * the file is locked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;

using VDS.RDF;

using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Exceptions;
using SyleRo.Seldavex.Core.Logging;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE
{
    public class XmlInformationStoreFileDataStorage : IXmlInformationStoreDataStorage
    {
        /// <summary>
        /// The logger is named after the runtime type, so a subclass logs under its own name.
        /// </summary>
        private readonly Logging _logging;

        /// <summary>
        /// The base directory is stored as given and not checked; each path is built by prefixing
        /// it to the container title.
        /// </summary>
        public XmlInformationStoreFileDataStorage(string basedir)
        {
            _logging = new Logging(GetType().Name);
            _logging.Log.Debug("FileMetaStorage initialized");

            BaseDir = basedir;
        }

        private string BaseDir { get; set; }

        #region IXmlInformationStoreDataStorage Members

        /// <summary>
        /// Only the .xml item document counts; a container whose .meta, .xsd or .xslt file exists
        /// but whose .xml does not is reported as missing.
        /// </summary>
        public bool Exists(Uri uri)
        {
            return File.Exists(GetInformationStoreFilePath(uri));
        }

        /// <summary>
        /// Returns false without touching the disk if the document already exists. Otherwise the
        /// caller's element gets an xmlns:dm declaration, but only when no prefix is mapped to the
        /// SELDAVEX namespace yet, and it is written as the new document's root.
        /// </summary>
        public bool Create(Uri uri, XElement xml)
        {
            _logging.Log.DebugFormat("Create XML element in File: \"{0}\"", GetInformationStoreFilePath(uri));

            if (Exists(uri))
                return false;

            // Add SELDAVEX namespace if not existent
            if (xml.GetPrefixOfNamespace(XNamespace.Get(Namespaces.SyleroSeldavex)) == null)
                xml.Add(new XAttribute(XNamespace.Xmlns + "dm", Namespaces.SyleroSeldavex));

            // Add the XML
            var fileStream = GetFileStream(GetInformationStoreFilePath(uri), FileMode.CreateNew, FileAccess.Write,
                FileShare.None);
            // FileMode.CreateNew makes the open fail rather than overwrite if another writer
            // created the file after the Exists check.
            WriteXmlToStream(fileStream, xml);
            fileStream.Close();

            return true;
        }

        /// <summary>
        /// Returns null when the document does not exist. The file is opened with FileShare.None
        /// and closed before returning, so callers can open it again for writing right afterwards.
        /// </summary>
        public XElement Read(Uri uri)
        {
            _logging.Log.DebugFormat("Read File: \"{0}\"", GetInformationStoreFilePath(uri));

            if (!Exists(uri))
                return null;

            FileStream fileStream = GetFileStream(GetInformationStoreFilePath(uri), FileMode.Open, FileAccess.Read,
                FileShare.None);
            var result = ReadXmlFromStream(fileStream);
            fileStream.Close();
            return result;
        }

        /// <summary>
        /// FileMode.Create replaces the whole document, or creates it if missing, and the method
        /// always returns true; failures surface as exceptions.
        /// </summary>
        public bool Update(Uri uri, XElement xml)
        {
            _logging.Log.DebugFormat("Update XML element in File: \"{0}\"", GetInformationStoreFilePath(uri));

            using (FileStream fileStream = GetFileStream(GetInformationStoreFilePath(uri), FileMode.Create, FileAccess.Write,
                FileShare.None))
                WriteXmlToStream(fileStream, xml);

            return true;
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so true is also returned when there was
        /// nothing to delete; false only means an exception was caught and logged.
        /// </summary>
        public bool Delete(Uri uri)
        {
            _logging.Log.DebugFormat("Delete File: \"{0}\"", GetInformationStoreFilePath(uri));

            try
            {
                File.Delete(GetInformationStoreFilePath(uri));
                return true;
            }
            catch (Exception e)
            {
                _logging.Log.ErrorFormat("Failed to delete File: \"{0}\" (\"{1}\")",
                    GetInformationStoreFilePath(uri), e);
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Returns the newly generated id. With a key path, the id is written into the first node
        /// that path selects inside the item; without one, it becomes a dm:ID attribute on the item
        /// and the root gets the namespace declaration if needed. The item is then appended as the
        /// last child of the root and the whole file is rewritten.
        /// </summary>
        public string Add(Uri uri, XElement xml, string xpath, IXmlNamespaceResolver resolver)
        {
            if (!Exists(uri))
                throw new NoSuchContainerException(uri.ToString());
            if (xml == null)
                throw new ArgumentException("XML item can not be null");

            // The document is read and its stream closed before the write below opens the file
            // again, because both opens use FileShare.None.
            XElement xElement = Read(uri);
            string newId = Core.Tools.GenerateSeldavexId();

            if (xpath != null)
            {
                SetIdInXmlItem(xml, xpath, newId, resolver);
            }
            else
            {
                // Add SELDAVEX namespace if not existent
                if (xElement.GetPrefixOfNamespace(XNamespace.Get(Namespaces.SyleroSeldavex)) == null)
                    xElement.Add(new XAttribute(XNamespace.Xmlns + "dm", Namespaces.SyleroSeldavex));

                // Add the SELDAVEX ID
                xml.Add(new XAttribute(XNamespace.Get(Namespaces.SyleroSeldavex) + "ID", newId));
            }

            // Add XML
            xElement.Add(xml);

            // Write XML to with new item; the stream is closed even when the writer throws.
            using (FileStream fileStream = GetFileStream(GetInformationStoreFilePath(uri), FileMode.Create, FileAccess.Write,
                FileShare.None))
                WriteXmlToStream(fileStream, xElement);

            return newId;
        }

        /// <summary>
        /// Returns false when no item matches the id, and true after rewriting the file. The first
        /// lookup only checks presence; the document is then read again and every element matching
        /// the id is removed, not just the first.
        /// </summary>
        public bool Delete(Uri uri, string itemId, string xpath, IXmlNamespaceResolver resolver)
        {
            if (!Exists(uri))
                throw new NoSuchContainerException(uri.ToString());

            // Read XML of this uri
            XElement item = Read(uri, itemId, xpath, resolver);

            if (item == null)
                return false;

            // Delete item
            XElement xElement = Read(uri);
            // Without a key path, items are found by their dm:ID attribute. The prefix is looked
            // up on the root element, because the file may map the namespace to a prefix other
            // than "dm"; "dm" serves when the root does not declare it.
            if (xpath == null)
            {
                var prefix = xElement.GetPrefixOfNamespace(Namespaces.SyleroSeldavex) ?? "dm";
                string nodeExpression = string.Concat("//*[@", prefix, ":ID=", ToXPathLiteral(itemId), "]");
                var nt = new NameTable();
                var xnsManager = new XmlNamespaceManager(nt);
                xnsManager.AddNamespace(prefix, Namespaces.SyleroSeldavex);
                // Remove on the selected sequence detaches all matches, so duplicate ids are all
                // deleted together.
                System.Xml.XPath.Extensions.XPathSelectElements(xElement, nodeExpression, xnsManager)
                    .Remove();
            }
            else
            {
                System.Xml.XPath.Extensions.XPathSelectElements(xElement, string.Concat("/*[", xpath, " = ", ToXPathLiteral(itemId), "]"),
                        resolver)
                    .Remove();
            }

            // Write XML with deleted item
            FileStream fileStream = GetFileStream(GetInformationStoreFilePath(uri), FileMode.Create, FileAccess.Write,
                FileShare.None);
            WriteXmlToStream(fileStream, xElement);
            fileStream.Close();

            return true;
        }

        /// <summary>
        /// Throws NoSuchContainerException when the container is missing instead of returning
        /// false, then reports whether an item lookup by id finds an element.
        /// </summary>
        public bool Exists(Uri uri, string itemId, string xpath, IXmlNamespaceResolver resolver)
        {
            if (!Exists(uri))
                throw new NoSuchContainerException(uri.ToString());

            var item = Read(uri, itemId, xpath, resolver);
            return item != null;
        }

        /// <summary>
        /// The old item is deleted first, and its result is ignored, so an id that did not exist
        /// yet still ends up added. The given id is then forced into the new element, either as
        /// dm:ID or through the key path, so the replacement keeps the same id.
        /// </summary>
        public bool Update(Uri uri, string itemId, XElement xml, string xpath, IXmlNamespaceResolver resolver)
        {
            if (!Exists(uri))
                throw new NoSuchContainerException(uri.ToString());

            // Delete element with this itemId (actually an update should be made, but this is much easier to implement ;)...
            Delete(uri, itemId, xpath, resolver);

            // Now we can insert an XML (with the supposed id) with the given ID
            if (xml == null)
                throw new ArgumentException("XML item can not be empty");

            // An existing dm:ID attribute on the new element is overwritten rather than
            // duplicated, because an element cannot hold two attributes with the same name.
            if (xpath == null)
            {
                var idAttribute =
                    xml.Attributes()
                        .FirstOrDefault(
                            a => a.Name == XNamespace.Get(Namespaces.SyleroSeldavex) + "ID");
                if (idAttribute != null)
                {
                    xml.Attribute(XNamespace.Get(Namespaces.SyleroSeldavex) + "ID").Value = itemId;
                }
                else
                {
                    xml.Add(new XAttribute(XNamespace.Get(Namespaces.SyleroSeldavex) + "ID", itemId));
                }
            }
            else
            {
                SetIdInXmlItem(xml, xpath, itemId, resolver);
            }

            // Add the element to the XML doc and save it
            var xElement = Read(uri);
            // The document is read again only after Delete has rewritten the file; reading it
            // earlier would bring the old item back when the file is saved.
            xElement.Add(xml);
            using (FileStream fileStream = GetFileStream(GetInformationStoreFilePath(uri), FileMode.Create, FileAccess.Write,
                FileShare.None))
                WriteXmlToStream(fileStream, xElement);

            return true;
        }

        /// <summary>
        /// Returns the first matching element, or null when none matches.
        /// </summary>
        public XElement Read(Uri uri, string itemId, string xpath, IXmlNamespaceResolver resolver)
        {
            // Read the whole XML
            XElement xElement = Read(uri);

            // Select the item

            XElement node;
            // Without a key path the search uses //, so an element carrying the dm:ID at any depth
            // can match, not only a direct child of the root.
            if (xpath == null)
            {
                // A root that does not declare the namespace still has its items' dm:ID found.
                var prefix = xElement.GetPrefixOfNamespace(Namespaces.SyleroSeldavex) ?? "dm";
                string nodeExpression = string.Concat("//*[@", prefix, ":ID=", ToXPathLiteral(itemId), "]");
                var nt = new NameTable();
                var xnsManager = new XmlNamespaceManager(nt);
                xnsManager.AddNamespace(prefix, Namespaces.SyleroSeldavex);
                node = System.Xml.XPath.Extensions.XPathSelectElement(xElement, nodeExpression, xnsManager);
            }
            else
            {
                node = System.Xml.XPath.Extensions.XPathSelectElement(xElement, string.Concat("/*[", xpath, " = ", ToXPathLiteral(itemId), "]"),
                    resolver);
            }

            return node;
        }

        #endregion

        /// <summary>
        /// Quotes a value for use as an XPath string literal, since XPath 1.0 has no escape
        /// character. "abc" becomes 'abc'; O'Neil becomes "O'Neil"; a value holding both quote
        /// kinds, such as a'b"c, is split at each apostrophe into concat('a',"'",'b"c').
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
                return "''";
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Writes the id into the first node the key path selects within the item, whether that
        /// node is an element or an attribute. It throws ArgumentException if the path selects
        /// nothing, or if the first node it selects is neither an element nor an attribute.
        /// </summary>
        private static void SetIdInXmlItem(XNode xml, string xpath, string newId,
            IXmlNamespaceResolver namespaceResolver)
        {
            var nodeList =
                (IEnumerable) xml.XPathEvaluate(xpath, namespaceResolver);

            int count = 0;
            foreach (var _node in nodeList)
            {
                count++;
                if (_node is XElement)
                {
                    ((XElement) _node).SetValue(newId);
                }
                else if (_node is XAttribute)
                {
                    ((XAttribute) _node).SetValue(newId);
                }
                else
                    throw new ArgumentException("No primary key node found (xpath: " + xpath + ")");
                // Only the first node is changed; later nodes selected by the same path keep their
                // values.
                break;
            }

            if (count == 0)
            {
                throw new ArgumentException("No primary key node found (xpath: " + xpath + ")");
            }
        }

        #region IXmlInformationStoreDataStorage Members

        /// <summary>
        /// Each metadata method builds a new FileMetaStorage on the container's .meta path and
        /// hands the call to it, so this class keeps no metadata of its own between calls.
        /// </summary>
        public IDictionary<string, Triple> ReadMeta(Uri uri)
        {
            IMetaStorage metaStorage = new FileMetaStorage(GetInformationStoreMetaFilePath(uri));
            return metaStorage.ReadAll();
        }

        public Triple ReadMeta(Uri uri, string statementId)
        {
            IMetaStorage metaStorage = new FileMetaStorage(GetInformationStoreMetaFilePath(uri));
            return metaStorage.Read(statementId);
        }

        public bool DeleteMeta(Uri uri, string statementId)
        {
            IMetaStorage metaStorage = new FileMetaStorage(GetInformationStoreMetaFilePath(uri));
            return metaStorage.Delete(statementId);
        }

        public bool DeleteAllMeta(Uri uri)
        {
            IMetaStorage metaStorage = new FileMetaStorage(GetInformationStoreMetaFilePath(uri));
            return metaStorage.DeleteAll();
        }

        public bool UpdateMeta(Uri uri, string statementId, Triple statement)
        {
            IMetaStorage metaStorage = new FileMetaStorage(GetInformationStoreMetaFilePath(uri));
            return metaStorage.Update(statementId, statement);
        }

        public string CreateMeta(Uri uri, Triple statement)
        {
            IMetaStorage metaStorage = new FileMetaStorage(GetInformationStoreMetaFilePath(uri));
            return metaStorage.Create(statement);
        }

        public bool ExistsMeta(Uri uri, string statementId)
        {
            IMetaStorage metaStorage = new FileMetaStorage(GetInformationStoreMetaFilePath(uri));
            return metaStorage.Exists(statementId);
        }

        /// <summary>
        /// Returns false and keeps the existing file when a schema is already stored.
        /// </summary>
        public bool CreateSchema(Uri uri, string schema)
        {
            var path = GetInformationStoreSchemaFilePath(uri);

            if (File.Exists(path))
            {
                return false;
            }
            // DTDs are refused and no resolver is set, so parsing the schema text does not pull in
            // external documents.
            var readerSettings = new XmlReaderSettings {DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null};
            var xmlSchema = XmlSchema.Read(XmlReader.Create(Core.Tools.StringToStream(schema), readerSettings),
                null);
            // The parsed schema object is written back out indented, so the stored file is a
            // reformatted copy of the text rather than the exact string passed in.
            var xw = XmlWriter.Create(path, new XmlWriterSettings {Indent = true});
            xmlSchema.Write(xw);
            xw.Close();
            return true;
        }

        /// <summary>
        /// Returns the stored schema text as it is on disk, or null when the container has no
        /// schema.
        /// </summary>
        public string ReadSchema(Uri uri)
        {
            if (!File.Exists(GetInformationStoreSchemaFilePath(uri))) return null;

            TextReader textReader = new StreamReader(GetInformationStoreSchemaFilePath(uri));
            var schema = textReader.ReadToEnd();
            textReader.Close();
            return schema;
        }

        public bool UpdateSchema(Uri uri, string schema)
        {
            // The old file must be removed first, because CreateSchema refuses to overwrite an
            // existing file; the text is read as a schema before, so a text that CreateSchema
            // refuses leaves the old file in place.
            XmlSchema.Read(XmlReader.Create(Core.Tools.StringToStream(schema), new XmlReaderSettings {DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null}), null);
            DeleteSchema(uri);
            return CreateSchema(uri, schema);
        }

        /// <summary>
        /// Returns false when there is no schema file; otherwise true, or false if the delete threw
        /// and was logged.
        /// </summary>
        public bool DeleteSchema(Uri uri)
        {
            if (!File.Exists(GetInformationStoreSchemaFilePath(uri))) return false;

            try
            {
                File.Delete(GetInformationStoreSchemaFilePath(uri));
                return true;
            }
            catch (Exception e)
            {
                _logging.Log.ErrorFormat("Failed to delete File: \"{0}\" (\"{1}\")",
                    GetInformationStoreSchemaFilePath(uri), e);
                Console.WriteLine(e);
                return false;
            }
        }

        #endregion

        #region PM Members

        /// <summary>
        /// Parsing fails with an exception before anything is deleted when the text is not
        /// well-formed XML.
        /// </summary>
        public void UpdateXslt(Uri uri, string xslt)
        {
            // Same order as UpdateSchema, since CreateXslt returns false when the file exists, and
            // the stylesheet is likewise read first. The result of the create is discarded.
            new XmlDocument().Load(XmlReader.Create(new StringReader(xslt)));
            DeleteXslt(uri);
            CreateXslt(uri, xslt);
        }

        /// <summary>
        /// Returns false when there is no stylesheet file; otherwise true, or false if the delete
        /// threw and was logged.
        /// </summary>
        public bool DeleteXslt(Uri uri)
        {
            var path = GetInformationStoreXsltFilePath(uri);

            if (!File.Exists(path)) return false;

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                _logging.Log.ErrorFormat("Failed to delete File: \"{0}\" (\"{1}\")",
                    path, e);
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Returns the stored stylesheet text, or null when none exists.
        /// </summary>
        public string ReadXslt(Uri uri)
        {
            var path = GetInformationStoreXsltFilePath(uri);
            if (!File.Exists(path)) return null;

            TextReader textReader = new StreamReader(path);
            var schema = textReader.ReadToEnd();
            textReader.Close();
            return schema;
        }


        /// <summary>
        /// Returns false and keeps the existing file when a stylesheet is already stored; otherwise
        /// the text must parse as XML and is saved indented.
        /// </summary>
        public bool CreateXslt(Uri uri, string xslt)
        {
            var path = GetInformationStoreXsltFilePath(uri);
            if (File.Exists(path))
            {
                return false;
            }

            // http://support.microsoft.com/kb/814423/en-us - Stylesheets must be loaded into an XmlDocument
            var xslTransform = new XmlDocument();
            xslTransform.Load(XmlReader.Create(new StringReader(xslt)));

            var xw = XmlWriter.Create(path, new XmlWriterSettings {Indent = true});
            xslTransform.Save(xw);
            xw.Close();
            return true;
        }

        #endregion

        #region PM-help functions

        /// <summary>
        /// All four path helpers join the base directory and container title with a backslash; for
        /// example, base directory C:\data and title books give C:\data\books.xsd, and the other
        /// helpers differ only in the extension.
        /// </summary>
        private string GetInformationStoreSchemaFilePath(Uri uri)
        {
            string filename =
                string.Format("{0}\\{1}.xsd", BaseDir,
                    XmlList.GetContainerTitle(uri.ToString()));
            return filename;
        }

        private string GetInformationStoreXsltFilePath(Uri uri)
        {
            string filename =
                string.Format("{0}\\{1}.xslt", BaseDir, XmlList.GetContainerTitle(uri.ToString()));
            return filename;
        }

        private string GetInformationStoreFilePath(Uri uri)
        {
            string filename =
                string.Format("{0}\\{1}.xml", BaseDir, XmlList.GetContainerTitle(uri.ToString()));
            return filename;
        }

        private string GetInformationStoreMetaFilePath(Uri uri)
        {
            string filename =
                string.Format("{0}\\{1}.meta", BaseDir, XmlList.GetContainerTitle(uri.ToString()));
            return filename;
        }

        /// <summary>
        /// this is the safest way to get a filestream because it tries several times in case of an 
        /// exception occured because of file lockings and those things
        /// </summary>
        /// <param name="fileName">Name of the File</param>
        /// <param name="fileMode">File Mode (e.g., FileMode.Open)</param>
        /// <param name="fileAccess">File Access (e.g., FileAccess.Read)</param>
        /// <param name="fileShare">File Share (e.g., FileShare.None)</param>
        /// <returns>the filestream if success, otherwise, the last exception will be thrown</returns>
        private FileStream GetFileStream(string fileName, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
        {
            // Only IOException triggers a retry, and it is rethrown after enough failures; any
            // other exception leaves the method at once.
            FileStream fileStreamLocal = null;
            bool success = false;
            int attemptCount = 0;
            while (!success)
            {
                try
                {
                    fileStreamLocal =
                        new FileStream(fileName, fileMode, fileAccess, fileShare);

                    success = true;
                }
                catch (IOException)
                {
                    Console.WriteLine("XmlInformationStoreFileDataStorage: \"" + fileName + "\" is locked |" +
                                      attemptCount);

                    ++attemptCount;
                    // The warning is logged once, when the 500th failure is counted.
                    if (attemptCount == 500)
                        _logging.Log.WarnFormat("File was locked for 500 times: \"{0}\"", fileName);

                    // The error is raised on the 1001st failure; with 10 ms sleeps in between,
                    // that is at least about ten seconds of waiting before giving up.
                    if (attemptCount > 1000)
                    {
                        _logging.Log.ErrorFormat("File is locked: \"{0}\"", fileName);
                        throw;
                    }

                    Thread.Sleep(10);
                }
            }
            return fileStreamLocal;
        }

        /// <summary>
        /// Writes UTF-8, indented.
        /// </summary>
        private static void WriteXmlToStream(Stream fileStream, XNode xElement)
        {
            var writerSettings = new XmlWriterSettings {Encoding = System.Text.Encoding.UTF8, Indent = true};
            var writer = XmlWriter.Create(fileStream, writerSettings);
            xElement.WriteTo(writer);
            // Closing the writer flushes its output but leaves the stream open, so the caller
            // still has to close it.
            writer.Close();
        }

        /// <summary>
        /// Whitespace is ignored on load, so the indentation added when writing does not come back
        /// as text nodes and build up over repeated rewrites.
        /// </summary>
        private static XElement ReadXmlFromStream(Stream fs)
        {
            var settings = new XmlReaderSettings
            {
                IgnoreWhitespace = true
            };
            var reader = XmlReader.Create(fs, settings);
            var result = XElement.Load(reader);
            reader.Close();
            return result;
        }

        #endregion
    }
}
