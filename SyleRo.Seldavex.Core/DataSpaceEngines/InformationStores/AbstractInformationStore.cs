/*
 * Defines a base for information stores that holds the store's Uri and declares two parallel sets
 * of abstract operations: one for items keyed by string ids and one for metadata triples keyed by
 * string meta ids. CreateInitialMetaData builds a default description of the store as RDF triples
 * whose subject is the store Uri. That description uses Dublin Core element predicates and
 * predicates from the Seldavex meta namespace. Most objects are blank-node placeholders; only
 * date, identifier, title and itx get literal values.
 */
using SyleRo.Seldavex.Core.Meta.N3;
using VDS.RDF;

namespace SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Core.Web;

    public abstract class AbstractInformationStore : IInformationStore
    {
        /// <summary>
        /// This property is settable, and CreateInitialMetaData reads it when it is called, so the
        /// triples use whatever Uri is set at that moment.
        /// </summary>
        public Uri Uri { get; set; }

        protected AbstractInformationStore(Uri uri)
        {
            Uri = uri;
        }

        /// <summary>
        /// The item operations take and return plain objects with string ids. The subclass decides
        /// how items are stored and what the bool results report.
        /// </summary>
        public abstract string Create(object item);

        public abstract object Read(string itemId);

        public abstract bool Update(string itemId, object item);

        public abstract bool Delete(string itemId);

        public abstract bool Exists(string itemId);

        /// <summary>
        /// The meta operations mirror the item operations but work on RDF triples. The
        /// parameterless ReadMeta returns every triple keyed by its meta id.
        /// </summary>
        public abstract string CreateMeta(Triple stmt);

        public abstract Triple ReadMeta(string metaId);

        public abstract IDictionary<string, Triple> ReadMeta();
        
        public abstract bool UpdateMeta(string metaId, Triple stmt);

        public abstract bool DeleteMeta(string metaId);

        public abstract bool ExistsMeta(string metaId);

        /// <summary>
        /// Every triple shares one subject node created from Uri in a single Graph. Each call
        /// produces a new set, with a fresh date and itx.
        /// </summary>
        protected virtual ICollection<Triple> CreateInitialMetaData()
        {
            var metaData = new MetaData();
            var rdf = new Graph();
            var subj = rdf.CreateUriNode(Uri);
            var pred1 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "contributor"));
            metaData.Add(new Triple(subj, pred1, rdf.CreateBlankNode()));
            var pred2 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "coverage"));
            metaData.Add(new Triple(subj, pred2, rdf.CreateBlankNode()));
            var pred3 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "creator"));
            metaData.Add(new Triple(subj, pred3, rdf.CreateBlankNode()));
            var pred4 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "date"));
            // DateTime.Now is local time, formatted by the ToW3CDtf extension.
            metaData.Add(new Triple(subj, pred4, rdf.CreateLiteralNode(DateTime.Now.ToW3CDtf())));
            var pred5 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "description"));
            metaData.Add(new Triple(subj, pred5, rdf.CreateBlankNode()));
            var pred6 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "format"));
            metaData.Add(new Triple(subj, pred6, rdf.CreateBlankNode()));
            var pred7 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "identifier"));
            // identifier holds the full Uri string, while title holds only its last path segment.
            metaData.Add(new Triple(subj, pred7, rdf.CreateLiteralNode(Uri.ToString())));
            var pred8 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "title"));
            // Example: for a Uri ending in /stores/books, lastSlash points at the slash before
            // books, so title is "books". A trailing slash gives an empty title, and a string with
            // no slash gives -1, so Substring(0) returns the whole string.
            int lastSlash = Uri.ToString().LastIndexOf("/");
            string title = Uri.ToString().Substring(lastSlash + 1);
            metaData.Add(new Triple(subj, pred8, rdf.CreateLiteralNode(title)));
            var pred9 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "language"));
            metaData.Add(new Triple(subj, pred9, rdf.CreateBlankNode()));
            var pred10 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "publisher"));
            metaData.Add(new Triple(subj, pred10, rdf.CreateBlankNode()));
            var pred11 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "relation"));
            metaData.Add(new Triple(subj, pred11, rdf.CreateBlankNode()));
            var pred12 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "rights"));
            metaData.Add(new Triple(subj, pred12, rdf.CreateBlankNode()));
            var pred13 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "source"));
            metaData.Add(new Triple(subj, pred13, rdf.CreateBlankNode()));
            var pred14 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "subject"));
            metaData.Add(new Triple(subj, pred14, rdf.CreateBlankNode()));
            var pred15 = rdf.CreateUriNode(new Uri(Namespaces.DublinCoreDces + "type"));
            metaData.Add(new Triple(subj, pred15, rdf.CreateBlankNode()));
            // The lastModified, lastModifier and approvalStatus entries start as blank nodes, so a
            // new store has no values for them yet.
            var pred16 = rdf.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "lastModified"));
            metaData.Add(new Triple(subj, pred16, rdf.CreateBlankNode()));
            var pred17 = rdf.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "lastModifier"));
            metaData.Add(new Triple(subj, pred17, rdf.CreateBlankNode()));
            var pred18 = rdf.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "approvalStatus"));
            metaData.Add(new Triple(subj, pred18, rdf.CreateBlankNode()));
            var pred21 = rdf.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "unitCost"));
            metaData.Add(new Triple(subj, pred21, rdf.CreateBlankNode()));
            var pred22 = rdf.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "itx"));
            // itx receives a new GUID string on each call, so two stores built from the same Uri
            // still get different itx values.
            metaData.Add(new Triple(subj, pred22, rdf.CreateLiteralNode(Guid.NewGuid().ToString())));
            var pred23 = rdf.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "index"));
            metaData.Add(new Triple(subj, pred23, rdf.CreateBlankNode()));
            var pred24 = rdf.CreateUriNode(new Uri(Namespaces.SyleroSeldavexMeta + "unitType"));
            metaData.Add(new Triple(subj, pred24, rdf.CreateBlankNode()));

            // The result comes from the statements collected in MetaData rather than from the
            // graph, which was used only to create nodes.
            return metaData.GetStatements().Values.ToList();
        }
    }
}
