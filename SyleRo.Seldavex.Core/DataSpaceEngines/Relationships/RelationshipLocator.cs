using System;
using System.Collections.Generic;
using System.Linq;
using VDS.RDF;

namespace SyleRo.Seldavex.Core.DataSpaceEngines.Relationships
{
    /// <summary>
    /// Reads relationships between lists from the service meta. A relationship is a node with
    /// dm:source and dm:target (the list URLs), dm:predicate and an optional dm:inversePredicate.
    /// </summary>
    public class RelationshipLocator
    {
        private static readonly string Meta = Namespaces.SyleroSeldavexMeta;

        /// <summary>
        /// The relationship between the two lists in either direction, or null.
        /// </summary>
        public Relationship FindRelationshipInMetaData(IEnumerable<Triple> serviceMeta, string listA, string listB, Uri baseUri)
        {
            var a = ResourceUrlBuilder.GetResourceUrl(listA, baseUri);
            var b = ResourceUrlBuilder.GetResourceUrl(listB, baseUri);
            return ReadRelationships(serviceMeta).FirstOrDefault(r => (r.Source == a && r.Target == b) || (r.Source == b && r.Target == a));
        }

        public IEnumerable<Relationship> FindRelationshipsWithList(IEnumerable<Triple> serviceMeta, Uri listUri)
        {
            return ReadRelationships(serviceMeta).Where(r => r.Source == listUri || r.Target == listUri).ToList();
        }

        private static IEnumerable<Relationship> ReadRelationships(IEnumerable<Triple> serviceMeta)
        {
            var statements = serviceMeta.ToList();
            Func<INode, string, Uri> valueOf = (node, predicate) => statements
                .Where(t => t.Subject.Equals(node) && t.Predicate.ToString() == Meta + predicate)
                .Select(t => ((IUriNode)t.Object).Uri).FirstOrDefault();
            return statements.Where(t => t.Predicate.ToString() == Meta + "source").Select(t => t.Subject).Distinct()
                .Select(node => new Relationship(valueOf(node, "source"), valueOf(node, "target"), valueOf(node, "predicate"), valueOf(node, "inversePredicate")))
                .Where(r => r.Target != null && r.Predicate != null)
                .ToList();
        }
    }

    public class Relationship
    {
        public Relationship(Uri source, Uri target, Uri predicate, Uri inversePredicate)
        {
            Source = source;
            Target = target;
            Predicate = predicate;
            InversePredicate = inversePredicate;
        }

        public Uri Source { get; private set; }
        public Uri Target { get; private set; }
        public Uri Predicate { get; private set; }
        public Uri InversePredicate { get; private set; }

        /// <summary>
        /// True when the relationship is defined from listB to listA, so a request from listA to
        /// listB walks it backwards.
        /// </summary>
        public bool IsInverseBetween(string listA, string listB, Uri baseUri)
        {
            return Source == ResourceUrlBuilder.GetResourceUrl(listB, baseUri) && Target == ResourceUrlBuilder.GetResourceUrl(listA, baseUri);
        }
    }
}
