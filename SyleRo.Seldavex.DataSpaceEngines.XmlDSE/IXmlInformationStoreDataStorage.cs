/*
 * Storage operations keyed by a list URI: the whole XML document, its schema and XSLT as strings,
 * metadata triples addressed by string statement ids, and single items inside the document located
 * by item id, an XPath and a namespace resolver.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using VDS.RDF;

namespace SyleRo.Seldavex.DataSpaceEngines.XmlDSE
{
    public interface IXmlInformationStoreDataStorage
    {
        bool Exists(Uri uri);
        bool Create(Uri uri, XElement xml);
        XElement Read(Uri uri);
        bool Update(Uri uri, XElement xml);
        bool Delete(Uri uri);

        bool CreateSchema(Uri uri, string schema);
        string ReadSchema(Uri uri);
        bool UpdateSchema(Uri uri, string schema);
        bool DeleteSchema(Uri uri);

        IDictionary<string, Triple> ReadMeta(Uri uri);
        Triple ReadMeta(Uri uri, string statementId);
        bool DeleteMeta(Uri uri, string statementId);
        bool DeleteAllMeta(Uri uri);
        bool UpdateMeta(Uri uri, string statementId, Triple statement);
        /// <summary>
        /// Returns the new statement's id as a string; the other meta methods take such an id as
        /// statementId.
        /// </summary>
        string CreateMeta(Uri uri, Triple statement);
        bool ExistsMeta(Uri uri, string statementId);

        /// <summary>
        /// Add returns a string rather than a bool, unlike the other item-level methods.
        /// </summary>
        string Add(Uri uri, XElement xml, string xpath, IXmlNamespaceResolver resolver);
        bool Delete(Uri uri, string itemId, string xpath, IXmlNamespaceResolver resolver);
        bool Exists(Uri uri, string itemId, string xpath, IXmlNamespaceResolver resolver);
        bool Update(Uri uri, string itemId, XElement xml, string xpath, IXmlNamespaceResolver resolver);
        XElement Read(Uri uri, string itemId, string xpath, IXmlNamespaceResolver resolver);

        void UpdateXslt(Uri uri, string xslt);
        bool DeleteXslt(Uri uri);

        string ReadXslt(Uri uri);
    }
}
