/*
 * Covers the core pieces. Resource creation, routing and the allowed methods are tested through
 * the shared hosted service. The other tests cover the engine registry's plugin scan, W3C
 * date-time parsing, FileMetaStorage persistence through a file, and the N3 parser. The HTTP tests
 * use fresh names from NewName because created resources outlive the run. Each storage test gets
 * its own temporary file, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Exceptions;
using SyleRo.Seldavex.Core.Meta.N3;
using SyleRo.Seldavex.Core.Web;
using VDS.RDF;
using Xunit;
using static Seldavex.Tests.ServiceHostFixture;

namespace Seldavex.Tests
{
    [Collection("service")]
    public class ResourceCreationTests
    {
        [Fact]
        public void CreatesFromAtomPubAndLegacyBodiesAndRefusesDuplicates()
        {
            var atomName = NewName("atom");
            // An AtomPub collection body answers with the new resource's URL, BaseUrl plus the
            // title.
            Assert.Equal(BaseUrl + "/" + atomName, CreateResource(atomName, Engine("XmlDataSpaceEngine")));
            var legacyName = NewName("legacy");
            // A text/plain body that is only a name also creates a resource.
            var legacy = Send("POST", "/", legacyName, "text/plain");
            Assert.Equal(201, legacy.Status);
            Assert.Equal(BaseUrl + "/" + legacyName, legacy.Location);

            var lists = Send("GET", "/lists").Body;
            Assert.Contains("<atom:title>" + atomName + "</atom:title>", lists);
            Assert.Contains("<atom:title>" + legacyName + "</atom:title>", lists);
            // The lists document names each resource's engine by its type URI.
            Assert.Contains("DataSpaceEngines/XmlDataSpaceEngine", lists);

            var duplicate = Send("POST", "/", legacyName, "text/plain");
            Assert.Equal(400, duplicate.Status);
            // A duplicate title answers 400, and the status description names the title.
            Assert.Equal("Resource [" + legacyName + "] already exists", duplicate.Description);
        }

        [Fact]
        public void MalformedBodiesAndUnknownEnginesAnswerBadRequest()
        {
            // Refused bodies are XML cut off mid-element, a name with a space, an engine type that
            // is not registered, and a collection with no title or engines.
            Assert.Equal(400, Send("POST", "/", "<collection><atom:title", "text/xml").Status);
            Assert.Equal(400, Send("POST", "/", "two words", "text/plain").Status);
            Assert.Equal(400, Send("POST", "/", string.Format(AtomPubCollection, NewName("x"), Engine("NoSuchEngine"))).Status);
            Assert.Equal(400, Send("POST", "/", "<collection xmlns=\"http://www.w3.org/2007/app\" />").Status);
        }

        [Fact]
        public void SelectorRoutesRootListsRecordedAndUnknownResources()
        {
            Assert.Contains("<service", Send("GET", "/").Body);
            Assert.Contains("<service", Send("GET", "/lists").Body);
            var name = NewName("routed");
            CreateResource(name, Engine("XmlDataSpaceEngine"));
            var list = Send("GET", "/" + name);
            Assert.Equal(200, list.Status);
            Assert.StartsWith("<" + name, list.Body);

            var unknown = Send("GET", "/" + name + "x/1");
            Assert.Equal(404, unknown.Status);
            // Only the first path segment is looked up as the resource, so the message names the
            // list plus x, without the /1.
            Assert.Equal("The requested resource \"" + name + "x\" can not be found.", unknown.Description);
        }

        [Fact]
        public void RootRefusesPutAndDelete()
        {
            Assert.Equal(405, Send("PUT", "/", "x").Status);
            Assert.Equal(405, Send("DELETE", "/").Status);
        }

        [Fact]
        public void RegistryFindsTheEnginesInThePluginFolder()
        {
            var engines = DataSpaceEnginesRegistry.RegisteredDataSpaceEngines;
            // Exactly these three engines are found; the keys are sorted because their order is
            // not fixed.
            Assert.Equal(new[] { "BinaryDataSpaceEngine", "XmlDataSpaceEngine", "XsltDataSpaceEngine" }, engines.Keys.OrderBy(k => k));
            Assert.True(typeof(IDataSpaceEngine).IsAssignableFrom(engines["XmlDataSpaceEngine"]));
        }
    }

    public class W3CDtfTests
    {
        [Fact]
        public void ReadsTheSameInstantWhateverTheOffset()
        {
            // The offset is applied and the result is UTC: 14:07:09.4 at +02:00 is 12:07:09.400,
            // and at -05:30 it is 19:37:09.400; .4 seconds is 400 milliseconds.
            Assert.Equal(new DateTime(2008, 2, 1, 12, 7, 9, 400, DateTimeKind.Utc), default(DateTime).FromW3CDtf("2008-02-01T14:07:09.4+02:00"));
            Assert.Equal(new DateTime(2008, 2, 1, 19, 37, 9, 400, DateTimeKind.Utc), default(DateTime).FromW3CDtf("2008-02-01T14:07:09.4-05:30"));
        }
    }

    public class FileMetaStorageTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own temporary file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".meta");

        public void Dispose()
        {
            File.Delete(_path);
        }

        [Fact]
        public void KeepsStatementsIdsAndBlankNodesAcrossInstances()
        {
            // Every step uses a new FileMetaStorage over the same path, so all the state checked
            // must come from the file; a file not yet written reads as empty.
            Assert.Empty(new FileMetaStorage(_path).ReadAll());
            var graph = new Graph();
            var subject = graph.CreateUriNode(new Uri("http://example.org/list"));
            var blank = graph.CreateBlankNode();
            var first = new FileMetaStorage(_path).Create(new Triple(subject, graph.CreateUriNode(new Uri("http://example.org/ns")), blank));
            var second = new FileMetaStorage(_path).Create(new Triple(blank, graph.CreateUriNode(new Uri("http://example.org/prefix")), graph.CreateLiteralNode("b")));
            var third = new FileMetaStorage(_path).Create(new Triple(graph.CreateBlankNode(), graph.CreateUriNode(new Uri("http://example.org/prefix")), graph.CreateLiteralNode("c")));

            var statements = new FileMetaStorage(_path).ReadAll();
            // ReadAll keys come back in creation order.
            Assert.Equal(new[] { first, second, third }, statements.Keys);
            // The blank node shared by the first object and the second subject is still one node
            // after reloading, while the third statement's own blank node stays distinct.
            Assert.Equal(statements[first].Object, statements[second].Subject);
            Assert.NotEqual(statements[second].Subject, statements[third].Subject);
            Assert.Equal("b", ((ILiteralNode)statements[second].Object).Value);
            // A blank node minted after a restart starts its counter anew; it must not meet the stored ones.
            Assert.NotEqual(blank, statements[first].Object);
        }

        [Fact]
        public void UpdatesAndDeletesById()
        {
            var graph = new Graph();
            var storage = new FileMetaStorage(_path);
            var triple = new Triple(graph.CreateUriNode(new Uri("http://example.org/a")), graph.CreateUriNode(new Uri("http://example.org/p")), graph.CreateLiteralNode("1"));
            // The same triple stored three times gets three ids.
            var ids = Enumerable.Range(0, 3).Select(i => storage.Create(triple)).ToList();

            Assert.True(storage.Update(ids[1], new Triple(triple.Subject, triple.Predicate, graph.CreateLiteralNode("2"))));
            // An id never handed out, here 99, makes Update return false.
            Assert.False(storage.Update("99", triple));
            Assert.Equal("2", ((ILiteralNode)storage.Read(ids[1]).Object).Value);
            Assert.True(storage.Delete(ids[0]));
            // A second delete of the same id returns false.
            Assert.False(storage.Delete(ids[0]));
            Assert.False(storage.Exists(ids[0]));
            // Callers delete while they enumerate what ReadAll gave them.
            var all = storage.ReadAll();
            // Where is lazy over the keys from ReadAll, so DeleteAll runs while that collection is
            // enumerated; this passes only if ReadAll hands out a collection that the deletion
            // does not change.
            storage.DeleteAll(all.Keys.Where(id => id == ids[2]));
            Assert.Equal(new[] { ids[1] }, storage.ReadAll().Keys);
            // DeleteAll with no ids removes every statement.
            Assert.True(storage.DeleteAll());
            Assert.Empty(storage.ReadAll());
        }
    }

    public class MetaDataParserTests
    {
        private static MetaData Parse(string n3)
        {
            return new MetaDataParser().Parse(new MemoryStream(Encoding.UTF8.GetBytes(n3)));
        }

        [Fact]
        public void ReadsN3StatementsWithPrefixesAndBlankNodes()
        {
            // The square brackets make a blank node, giving 3 statements: the title, the creator
            // link to the blank node, and the blank node's own title.
            var metaData = Parse("@prefix dc: <http://purl.org/dc/elements/1.1/> . <http://example.org/l> dc:title \"T\" ; dc:creator [ dc:title \"C\" ] .");
            var statements = metaData.GetStatements().Values.ToList();
            Assert.Equal(3, statements.Count);
            var creator = statements.Single(t => t.Predicate.ToString().EndsWith("creator")).Object;
            Assert.Equal(NodeType.Blank, creator.NodeType);
            Assert.Contains(statements, t => t.Subject.Equals(creator));
        }

        [Fact]
        public void GivesEachDocumentItsOwnBlankNodes()
        {
            // The same label _:a parsed from two documents must give two different nodes.
            var first = Parse("_:a <http://example.org/p> \"1\" .").GetStatements().Values.Single();
            var second = Parse("_:a <http://example.org/p> \"1\" .").GetStatements().Values.Single();
            Assert.NotEqual(first.Subject, second.Subject);
        }

        [Fact]
        public void RefusesMalformedInput()
        {
            // A triple with no object and a plain sentence both throw N3ParseException.
            Assert.Throws<N3ParseException>(() => Parse("<http://example.org/a> <http://example.org/p> ."));
            Assert.Throws<N3ParseException>(() => Parse("this is not n3"));
        }

    }
}
