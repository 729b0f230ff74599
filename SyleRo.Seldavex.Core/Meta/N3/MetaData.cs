/*
 * Keeps metadata in memory as RDF triples keyed by integer id, along with a list of URL templates.
 * It can serialise the triples to RDF/XML, and it answers subject-predicate queries by building a
 * fresh graph on each call, so results always reflect the current statements.
 */
namespace SyleRo.Seldavex.Core.Meta.N3
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using VDS.RDF;
    using VDS.RDF.Writing;

    public class MetaData
    {
        /// <summary>
        /// Keys need not be contiguous. Ids passed to Add(stmt, id) may leave gaps or replace an
        /// entry.
        /// </summary>
        private readonly Dictionary<int, Triple> _statements;
        private readonly ICollection<UrlTemplate> _urlTemplates;

        public MetaData()
        {
            _statements = new Dictionary<int, Triple>();
            _urlTemplates = new LinkedList<UrlTemplate>();
        }

        #region Public methods

        /// <summary>
        /// Returns the live dictionary, so callers' changes alter this store directly.
        /// </summary>
        public Dictionary<int, Triple> GetStatements()
        {
            return _statements;
        }

        public ICollection<UrlTemplate> GetUrlTemplates()
        {
            return _urlTemplates;
        }

        /// <summary>
        /// Stores the triple under the largest key plus one: keys {1, 4} give 5.
        /// </summary>
        public int Add(Triple stmt)
        {
            int id = (_statements.Count == 0) ? 1 : _statements.Keys.Max() + 1;
            Add(stmt, id);
            return id;
        }

        public void Add(Triple stmt, int id)
        {
            // The indexer replaces any triple already under this id instead of throwing.
            _statements[id] = stmt;
        }

        public void Add(UrlTemplate ut)
        {
            _urlTemplates.Add(ut);
        }

        public bool IsEmpty()
        {
            return (_statements.Count == 0 && _urlTemplates.Count == 0);
        }

        public bool Contains(Triple stmt)
        {
            if (stmt == null)
                throw new NullReferenceException("Argument can not be null");
            var statements = GetStatements();
            // A linear scan comparing each stored triple with Equals.
            return statements.Keys.Any(key => statements[key].Equals(stmt));
        }

        public bool Contains(int id)
        {
            return GetStatements().ContainsKey(id);
        }

        public bool Contains(UrlTemplate ut)
        {
            if (ut == null)
                throw new NullReferenceException("Argument can not be null");
            // A template matches only when all four fields are equal.
            return GetUrlTemplates().Any(t => t.Subject.Equals(ut.Subject) && t.Url.Equals(ut.Url) && t.UrlSegment.Equals(ut.UrlSegment) && t.XPath.Equals(ut.XPath));
        }

        public string ToRdf()
        {
            string ret;

            // The base URI and prefixes let the writer use short names for the Dublin Core and
            // meta namespaces.
            Graph graph = new Graph { BaseUri = new Uri(Namespaces.SyleroSeldavexMeta) };
            graph.NamespaceMap.AddNamespace(Namespaces.DublinCoreDcesPrefix, new Uri(Namespaces.DublinCoreDces));
            graph.NamespaceMap.AddNamespace(Namespaces.SyleroSeldavexMetaPrefix, new Uri(Namespaces.SyleroSeldavexMeta));

            AssertStatementsToGraph(graph);        

            using (var ms = new MemoryStream())
            {
                using (var sw = new StreamWriter(new NonClosingMemoryStream(ms)))
                {
                    var rdfWriter = new RdfXmlWriter();
                    rdfWriter.Save(graph, sw);
                    // Rewinds the buffer so the reader starts from the first byte written.
                    ms.Position = 0;
                    using (var sr = new StreamReader(ms))
                    {
                        ret = sr.ReadToEnd();
                    }
                }
            }
            return ret;
        }

        private void AssertStatementsToGraph(IGraph graph)
        {
            graph.Assert(_statements.Values);
        }

        public ICollection<Triple> Select(Triple stmt)
        {            
            throw new NotImplementedException("Not implemented");
        }

        public IEnumerable<Triple> SelectBySubjectAndPredicate(INode subj, INode pred)
        {            
            // The graph is rebuilt per call, so the cost grows with the number of stored
            // statements.
            var graph = new Graph();
            AssertStatementsToGraph(graph);
            var ret = graph.GetTriplesWithSubjectPredicate(subj, pred);
            return ret;
        }

        /// <summary>
        /// Clears only the statements; the URL templates remain, so IsEmpty can still return false.
        /// </summary>
        public void Clear()
        {
            _statements.Clear();
        }

        #endregion
    }
}
