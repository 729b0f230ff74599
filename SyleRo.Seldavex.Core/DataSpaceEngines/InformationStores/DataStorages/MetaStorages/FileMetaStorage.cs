/*
 * Persists meta statements by rewriting one file whole. Every operation takes a lock shared by the
 * whole process, loads the file into a dictionary, changes that copy and saves it back. New ids
 * are one more than the highest id in the file. On save, blank nodes get a per-process tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Writing.Formatting;

namespace SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages
{
    /// <summary>
    /// Keeps all its state in one text file, a statement a line: the statement id, a space, and
    /// the statement in N-Triples. A missing file reads as empty. Blank nodes made in this process
    /// get a tag of the process before they are written, so that they keep their identity in the
    /// file and never meet a blank node minted after a restart.
    /// </summary>
    public class FileMetaStorage : IMetaStorage
    {
        /// <summary>
        /// Static, so all instances share it, even those for different paths; it serialises threads
        /// of this process only, not other processes writing the file.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Starts with "p", which is the prefix Persistent checks to spot a node that already
        /// carries a tag.
        /// </summary>
        private static readonly string ProcessTag = "p" + Guid.NewGuid().ToString("N");

        private readonly string _path;

        public FileMetaStorage(string path)
        {
            _path = path;
        }

        public IDictionary<string, Triple> ReadAll()
        {
            lock (FileLock)
            {
                // Each call parses the file afresh and returns a new dictionary, so callers can
                // change it without touching the file.
                return Load();
            }
        }

        public Triple Read(string id)
        {
            Triple statement;
            return ReadAll().TryGetValue(id, out statement) ? statement : null;
        }

        public string Create(Triple statement)
        {
            lock (FileLock)
            {
                var statements = Load();
                // Every stored id must parse as an int; e.g. ids 1, 2 and 5 give "6", and an empty
                // file gives "1".
                var id = (statements.Keys.Select(int.Parse).DefaultIfEmpty(0).Max() + 1).ToString();
                statements.Add(id, statement);
                Save(statements);
                return id;
            }
        }

        public bool Update(string id, Triple statement)
        {
            lock (FileLock)
            {
                var statements = Load();
                // An unknown id leaves the file unwritten.
                if (!statements.ContainsKey(id))
                    return false;
                statements[id] = statement;
                Save(statements);
                return true;
            }
        }

        public bool Delete(string id)
        {
            return DeleteAll(new[] { id });
        }

        public bool DeleteAll()
        {
            lock (FileLock)
            {
                // Leaves an empty file rather than removing it.
                Save(new Dictionary<string, Triple>());
                return true;
            }
        }

        /// <summary>
        /// True when every id was there to delete.
        /// </summary>
        public bool DeleteAll(IEnumerable<string> ids)
        {
            lock (FileLock)
            {
                // Materialised before loading, so the ids are enumerated once, inside the lock.
                var toDelete = ids.ToList();
                var statements = Load();
                // The non-short-circuit & removes every id even after a miss; e.g. ids 1 and 9
                // with only 1 stored removes 1 and returns false.
                var all = toDelete.Aggregate(true, (found, id) => statements.Remove(id) & found);
                // The file is rewritten even when nothing was removed.
                Save(statements);
                return all;
            }
        }

        public bool Exists(string id)
        {
            return ReadAll().ContainsKey(id);
        }

        private Dictionary<string, Triple> Load()
        {
            var statements = new Dictionary<string, Triple>();
            if (!File.Exists(_path))
                return statements;
            var parser = new NTriplesParser();
            foreach (var line in File.ReadAllLines(_path, Encoding.UTF8).Where(l => l.Trim().Length > 0))
            {
                // The id ends at the first space; the rest of the line is the statement.
                var separator = line.IndexOf(' ');
                // Each line is parsed alone into its own graph, and only its first triple is kept.
                var graph = new Graph();
                parser.Load(graph, new StringReader(line.Substring(separator + 1)));
                statements.Add(line.Substring(0, separator), graph.Triples.First());
            }
            return statements;
        }

        private void Save(Dictionary<string, Triple> statements)
        {
            var formatter = new NTriplesFormatter();
            // Subject and object go through Persistent; the predicate is left as it is.
            var lines = statements.Select(pair => pair.Key + " " + formatter.Format(
                new Triple(Persistent(pair.Value.Subject), pair.Value.Predicate, Persistent(pair.Value.Object))));
            // Replaces the whole file, as UTF-8 without a byte order mark.
            File.WriteAllLines(_path, lines, new UTF8Encoding(false));
        }

        private static INode Persistent(INode node)
        {
            var blankNode = node as IBlankNode;
            // A node whose internal id already starts with "p" is left as it is, so a tagged node
            // is not tagged a second time.
            if (blankNode == null || blankNode.InternalID.StartsWith("p"))
                return node;
            // E.g. internal id "b1" becomes the process tag followed by "b1".
            return new BlankNode(ProcessTag + blankNode.InternalID);
        }
    }
}
