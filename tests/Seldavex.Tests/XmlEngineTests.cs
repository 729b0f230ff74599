/*
 * Exercises the XML data space engine through HTTP against the shared host. The tests cover item
 * and whole-list CRUD, primary-key addressing and meta statements in N3. They also cover schema
 * validation at element and list scope, and a stored XSLT that yields an RDF view. Further tests
 * cover URL templates that map paths to XPath queries, relationships between two lists, and
 * subscriptions with their own statements. Every test starts from lists made with NewList and sets
 * configuration and meta through the same REST paths. The exception is the relationship test,
 * which writes its statements straight into the service's meta file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using VDS.RDF;
using Xunit;
using static Seldavex.Tests.ServiceHostFixture;

namespace Seldavex.Tests
{
    [Collection("service")]
    public class XmlEngineTests
    {
        /// <summary>
        /// Namespace of the meta vocabulary; predicates such as urlTemplate or source are this
        /// string plus a local name.
        /// </summary>
        private static readonly string Meta = Namespaces.SyleroSeldavexMeta;

        /// <summary>
        /// configuration is XML placed inside the engine element, such as a primary-key
        /// declaration.
        /// </summary>
        private static string NewList(string configuration = "")
        {
            var name = NewName("list");
            CreateResource(name, Engine("XmlDataSpaceEngine", configuration));
            return name;
        }

        [Fact]
        public void ItemsAndWholeListsAreCreatedReadReplacedAndDeleted()
        {
            var list = NewList();
            // Items are posted as bare XML elements; the answer's Location names the new item
            // under the list.
            var created = Send("POST", "/" + list, "<book><title>Faust</title></book>");
            Assert.Equal(201, created.Status);
            var item = created.Location;
            Assert.StartsWith(BaseUrl + "/" + list + "/", item);
            Assert.Contains("<title>Faust</title>", Send("GET", "/" + list).Body);

            Assert.Equal(200, Send("PUT", item, "<book><title>Werther</title></book>").Status);
            Assert.Contains("Werther", Send("GET", item).Body);
            Assert.Equal(200, Send("DELETE", item).Status);
            Assert.Equal(404, Send("GET", item).Status);

            // PUT on the list replaces its whole content; the body's root element is named after
            // the list.
            Assert.Equal(200, Send("PUT", "/" + list, "<" + list + "><book><title>Tasso</title></book></" + list + ">").Status);
            Assert.Contains("Tasso", Send("GET", "/" + list).Body);
            Assert.Equal(200, Send("DELETE", "/" + list).Status);
            Assert.DoesNotContain(list, Send("GET", "/lists").Body);
            Assert.Equal(404, Send("GET", "/" + list).Status);
        }

        [Fact]
        public void MalformedItemsAndUnknownItemsAreRefused()
        {
            var list = NewList();
            // Unclosed XML answers 400.
            Assert.Equal(400, Send("POST", "/" + list, "<book><title>").Status);
            Assert.Equal(404, Send("GET", "/" + list + "/nosuchitem").Status);
            Assert.Equal(404, Send("PUT", "/" + list + "/nosuchitem", "<book/>").Status);
        }

        [Fact]
        public void ListWithPrimaryKeyAddressesItemsByKey()
        {
            // The primary key names the child element, here isbn, that holds each item's id.
            var list = NewList("<xdse:primarykey xmlns:xdse=\"http://www.sylero.net/2008/02/seldavex/DataSpaceEngines/XmlDataSpaceEngine/\">isbn</xdse:primarykey>");
            // The new id is written into the key node, and the item is addressed by it.
            var created = Send("POST", "/" + list, "<book><isbn /><title>Faust</title></book>");
            // The id is the last segment of the Location.
            var id = created.Location.Split('/').Last();
            var item = Send("GET", "/" + list + "/" + id).Body;
            Assert.Contains("<isbn>" + id + "</isbn>", item);
            Assert.DoesNotContain(":ID=", item);
            Assert.Equal(200, Send("DELETE", "/" + list + "/" + id).Status);
            Assert.Equal(404, Send("GET", "/" + list + "/" + id).Status);
        }

        [Fact]
        public void MetaStatementsAreCreatedReadUpdatedAndDeleted()
        {
            var list = NewList();
            var subject = "<" + BaseUrl + "/" + list + ">";
            // The subject is the list's own URL and the object a literal.
            var created = Send("POST", "/" + list + "/meta", subject + " <http://purl.org/dc/elements/1.1/rights> \"CC\" .");
            Assert.Equal(201, created.Status);
            // The meta document is RDF/XML with the Dublin Core prefix dc.
            Assert.Contains(">CC</dc:rights>", Send("GET", "/" + list + "/meta").Body);
            Assert.Contains("CC", Send("GET", created.Location).Body);

            Assert.Equal(200, Send("PUT", created.Location, subject + " <http://purl.org/dc/elements/1.1/rights> \"BY\" .").Status);
            Assert.Contains("BY", Send("GET", created.Location).Body);
            // An empty body holds no statement and answers 400.
            Assert.Equal(400, Send("PUT", created.Location, "").Status);
            Assert.Equal(200, Send("DELETE", created.Location).Status);
            Assert.Equal(404, Send("GET", created.Location).Status);
            // Deleting a statement that is already gone answers 404.
            Assert.Equal(404, Send("DELETE", created.Location).Status);
            Assert.Equal(400, Send("POST", "/" + list + "/meta", "not n3 at all").Status);
        }

        [Fact]
        public void SchemaRefusesItemsForElementAndListScope()
        {
            // Accepts a book with exactly one title; xs:anyAttribute with skip lets items carry
            // attributes the schema does not list.
            const string schema = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"book\"><xs:complexType><xs:sequence><xs:element name=\"title\" type=\"xs:string\" /></xs:sequence><xs:anyAttribute processContents=\"skip\" /></xs:complexType></xs:element></xs:schema>";
            var list = NewList();
            Assert.Equal(404, Send("GET", "/" + list + "/meta/schema").Status);
            // Storing the schema answers 201 the first time and 200 when it replaces one.
            Assert.Equal(201, Send("PUT", "/" + list + "/meta/schema", schema).Status);
            Assert.Equal(200, Send("PUT", "/" + list + "/meta/schema", schema).Status);
            Assert.Contains("xs:schema", Send("GET", "/" + list + "/meta/schema").Body);
            Assert.Equal(201, Send("POST", "/" + list, "<book><title>Ok</title></book>").Status);
            // A book with name instead of title fails element-scope validation.
            Assert.Equal(400, Send("POST", "/" + list, "<book><name>Bad</name></book>").Status);
            Assert.Equal(404, Send("DELETE", "/" + list + "/nosuchitem").Status);
            // A schema text that storing refuses, here for its DOCTYPE, leaves the old schema.
            Send("PUT", "/" + list + "/meta/schema", "<!DOCTYPE xs:schema []>" + schema);
            Assert.Contains("xs:schema", Send("GET", "/" + list + "/meta/schema").Body);

            // List scope validates the whole list, whose root the schema must then declare.
            var listScoped = NewList();
            // This statement switches the list to list scope through the ValidationScope
            // predicate.
            Send("POST", "/" + listScoped + "/meta", "<" + BaseUrl + "/" + listScoped + "> <" + Onthology.ValidationScope + "> \"list\" .");
            // Puts a declaration of the list's root element, holding at most 2 books, ahead of the
            // book declaration.
            var listSchema = schema.Replace("<xs:element name=\"book\">", "<xs:element name=\"" + listScoped + "\"><xs:complexType><xs:sequence><xs:element ref=\"book\" maxOccurs=\"2\" /></xs:sequence><xs:anyAttribute processContents=\"skip\" /></xs:complexType></xs:element><xs:element name=\"book\">");
            Assert.Equal(201, Send("PUT", "/" + listScoped + "/meta/schema", listSchema).Status);
            Assert.Equal(201, Send("POST", "/" + listScoped, "<book><title>1</title></book>").Status);
            Assert.Equal(201, Send("POST", "/" + listScoped, "<book><title>2</title></book>").Status);
            // The third book breaks maxOccurs=2 for the whole list, so it is refused and the list
            // keeps 2 items.
            Assert.Equal(400, Send("POST", "/" + listScoped, "<book><title>3</title></book>").Status);
            Assert.Equal(2, XElement.Parse(Send("GET", "/" + listScoped).Body).Elements().Count());

            Assert.Equal(200, Send("DELETE", "/" + list + "/meta/schema").Status);
            // A second delete finds no schema and answers 404.
            Assert.Equal(404, Send("DELETE", "/" + list + "/meta/schema").Status);
        }

        [Fact]
        public void StoredXsltGivesTheRdfView()
        {
            var list = NewList();
            // Without a stored XSLT there is no RDF view.
            Assert.Equal(404, Send("GET", "/" + list + "?format=rdf").Status);
            Send("POST", "/" + list, "<book><title>Faust</title></book>");
            // Maps a book's title to a dc:title literal inside rdf:Description.
            const string xslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><xsl:template match=\"/book\"><rdf:Description><dc:title><xsl:value-of select=\"title\" /></dc:title></rdf:Description></xsl:template></xsl:stylesheet>";
            Assert.Equal(201, Send("PUT", "/" + list + "/meta/xslt", xslt).Status);
            Assert.Contains("xsl:stylesheet", Send("GET", "/" + list + "/meta/xslt").Body);

            var rdf = Send("GET", "/" + list + "?format=rdf");
            Assert.Equal("application/rdf+xml", rdf.ContentType);
            var graph = new Graph();
            // A leading U+FEFF would stop the RDF/XML parser, so it is trimmed first.
            graph.LoadFromString(rdf.Body.TrimStart('\uFEFF'), new VDS.RDF.Parsing.RdfXmlParser());
            Assert.Contains(graph.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).Value == "Faust");

            Assert.Equal(200, Send("DELETE", "/" + list + "/meta/xslt").Status);
            Assert.Equal(404, Send("GET", "/" + list + "/meta/xslt").Status);
        }

        [Fact]
        public void UrlTemplateServesAndReplacesTheMatchedElement()
        {
            var list = NewList();
            Send("POST", "/" + list, "<book><isbn>42</isbn><title>Faust</title></book>");
            // A blank node on the list carries a URL pattern and an XPath sharing the {n}
            // placeholder; for the path ending isbn/42 the query becomes
            // /listname/book[isbn='42'].
            var template = "@prefix dm: <" + Meta + "> . <" + BaseUrl + "/" + list + "> dm:urlTemplate [ dm:url \"" + list + "/isbn/{n}\" ; dm:xPath \"/" + list + "/book[isbn='{n}']\" ] .";
            Assert.Equal(201, Send("POST", "/" + list + "/meta", template).Status);

            Assert.Contains("Faust", Send("GET", "/" + list + "/isbn/42").Body);
            // PUT on the templated path replaces the element the XPath matched.
            Assert.Equal(200, Send("PUT", "/" + list + "/isbn/42", "<book><isbn>42</isbn><title>Urfaust</title></book>").Status);
            Assert.Contains("Urfaust", Send("GET", "/" + list).Body);
            // A value the XPath does not find leaves the path to the other handlers.
            Assert.Equal(404, Send("GET", "/" + list + "/isbn/43").Status);

            // An unquoted placeholder takes the value as a number, never as part of the query.
            var numbered = "@prefix dm: <" + Meta + "> . <" + BaseUrl + "/" + list + "> dm:urlTemplate [ dm:url \"" + list + "/nr/{n}\" ; dm:xPath \"/" + list + "/book[position()={n}]\" ] .";
            Assert.Equal(201, Send("POST", "/" + list + "/meta", numbered).Status);
            // nr/1 turns into position()=1, the first book.
            Assert.Contains("Urfaust", Send("GET", "/" + list + "/nr/1").Body);
            Assert.Equal(404, Send("GET", "/" + list + "/nr/New%20York").Status);
        }

        [Fact]
        public void RelationshipLinksItemsOfTwoListsBothWays()
        {
            var books = NewList();
            var authors = NewList();
            var graph = new Graph();
            var relationship = graph.CreateBlankNode();
            // Relationship statements go straight into the service's meta file while the host
            // runs, so the service has to read them when the request comes.
            var serviceMeta = new FileMetaStorage(SyleRo.Seldavex.Core.Tools.BaseDir + @"\App_Data\Service\" + @"\service.meta");
            // Each pair gives a predicate, the meta namespace plus the part before =, and a URI
            // object, the part after it, all on one blank node.
            foreach (var pair in new[] { "source=" + BaseUrl + "/" + books, "target=" + BaseUrl + "/" + authors, "predicate=http://example.org/writtenBy", "inversePredicate=http://example.org/wrote" })
                serviceMeta.Create(new Triple(relationship, graph.CreateUriNode(new System.Uri(Meta + pair.Split('=')[0])), graph.CreateUriNode(new System.Uri(pair.Split('=')[1]))));

            var book = Send("POST", "/" + books, "<book><title>Faust</title></book>").Location.Split('/').Last();
            // POST of an item body under the book's authors path creates a new author and links
            // it.
            var newAuthor = Send("POST", "/" + books + "/" + book + "/" + authors, "<author><name>Goethe</name></author>");
            Assert.Equal(201, newAuthor.Status);
            var existing = Send("POST", "/" + authors, "<author><name>Schiller</name></author>").Location;
            // An empty POST whose Content-Location names an existing author links that author
            // instead of creating one.
            Assert.Equal(201, Send("POST", "/" + books + "/" + book + "/" + authors, "", headers: new Dictionary<string, string> { { "Content-Location", existing } }).Status);

            var related = Send("GET", "/" + books + "/" + book + "/" + authors).Body;
            Assert.Contains("Goethe", related);
            Assert.Contains("Schiller", related);
            // The inverse path, from an author to books, shows the book.
            var inverse = Send("GET", "/" + authors + "/" + existing.Split('/').Last() + "/" + books).Body;
            Assert.Contains("Faust", inverse);

            // Unlinking one author removes the link from both sides.
            Assert.Equal(200, Send("DELETE", "/" + books + "/" + book + "/" + authors + "/" + existing.Split('/').Last()).Status);
            Assert.DoesNotContain("Schiller", Send("GET", "/" + books + "/" + book + "/" + authors).Body);
            Assert.DoesNotContain("Faust", Send("GET", "/" + authors + "/" + existing.Split('/').Last() + "/" + books).Body);
            // A single link is removed from the target list's side as well.
            var goethe = newAuthor.Location.Split('/').Last();
            Assert.Equal(200, Send("DELETE", "/" + authors + "/" + goethe + "/" + books + "/" + book).Status);
            Assert.DoesNotContain("Faust", Send("GET", "/" + authors + "/" + goethe + "/" + books).Body);
            Assert.DoesNotContain("Goethe", Send("GET", "/" + books + "/" + book + "/" + authors).Body);
            // Links the new author again, so a link is left for the whole-relation delete to
            // remove.
            Send("POST", "/" + books + "/" + book + "/" + authors, "", headers: new Dictionary<string, string> { { "Content-Location", newAuthor.Location } });
            Assert.Equal(404, Send("DELETE", "/" + books + "/" + book + "/" + authors + "/nosuchauthor").Status);
            // DELETE on the relation path removes all of the book's links to authors.
            Assert.Equal(200, Send("DELETE", "/" + books + "/" + book + "/" + authors).Status);
            Assert.DoesNotContain("Goethe", Send("GET", "/" + books + "/" + book + "/" + authors).Body);

            var unrelated = NewList();
            // For a list with no relationship to books, reading answers 404 and deleting answers
            // 400.
            Assert.Equal(404, Send("GET", "/" + books + "/" + book + "/" + unrelated).Status);
            Assert.Equal(400, Send("DELETE", "/" + books + "/" + book + "/" + unrelated + "/1").Status);
        }

        [Fact]
        public void SubscriptionsAndTheirStatementsAreManaged()
        {
            var list = NewList();
            var listUrl = "<" + BaseUrl + "/" + list + ">";
            var subscriptions = "/" + list + "/meta/subscriptions";
            // Creates a subscription from N3 about the list; the answer's Location names it under
            // the subscriptions path.
            var created = Send("POST", subscriptions, listUrl + " <http://example.org/notify> \"mailto:a@example.org\" . " + listUrl + " <http://example.org/on> \"create\" .");
            Assert.Equal(201, created.Status);
            var subscription = created.Location;
            Assert.StartsWith(BaseUrl + "/" + list + "/meta/subscriptions/", subscription);
            Assert.Contains("mailto:a@example.org", Send("GET", subscription).Body);
            Assert.Contains(subscription, Send("GET", subscriptions).Body);

            // A statement posted to a subscription has the subscription as subject and gets its
            // own Location.
            var statement = Send("POST", subscription, "<" + subscription + "> <http://example.org/on> \"delete\" .").Location;
            Assert.Contains(">delete<", Send("GET", subscription).Body);
            var single = new Graph();
            single.LoadFromString(Send("GET", statement).Body, new VDS.RDF.Parsing.RdfXmlParser());
            // A single statement reads back as RDF/XML holding just that triple.
            Assert.Equal("delete", ((ILiteralNode)single.Triples.Single().Object).Value);

            // A statement is reached only under its own subscription, and keeps it as subject.
            var other = Send("POST", subscriptions, listUrl + " <http://example.org/notify> \"mailto:b@example.org\" .").Location;
            // The same statement id under another subscription is not found.
            var foreign = other + "/" + statement.Split('/').Last();
            Assert.Equal(404, Send("PUT", foreign, "<" + other + "> <http://example.org/on> \"x\" .").Status);
            Assert.Equal(404, Send("DELETE", foreign).Status);
            Assert.Equal(404, Send("DELETE", subscription + "/nosuchstatement").Status);
            // Moving the statement's subject to the list is refused, and the statement stays as it
            // was.
            Assert.Equal(400, Send("PUT", statement, listUrl + " <http://example.org/on> \"x\" .").Status);
            Assert.Contains(">delete<", Send("GET", subscription).Body);
            // Replacing a subscription with statements about the list is refused, and PUT on the
            // collection is not allowed.
            Assert.Equal(400, Send("PUT", subscription, listUrl + " <http://example.org/on> \"x\" .").Status);
            Assert.Equal(405, Send("PUT", subscriptions, "x").Status);
            // Replacement with the subscription as subject answers 201 and keeps it listed.
            Assert.Equal(201, Send("PUT", subscription, "<" + subscription + "> <http://example.org/on> \"update\" .").Status);
            Assert.Contains(subscription, Send("GET", subscriptions).Body);

            // Deleting the subscription removes it and its entry in the collection.
            Assert.Equal(200, Send("DELETE", subscription).Status);
            Assert.Equal(404, Send("GET", subscription).Status);
            Assert.DoesNotContain(subscription, Send("GET", subscriptions).Body);
        }
    }
}
