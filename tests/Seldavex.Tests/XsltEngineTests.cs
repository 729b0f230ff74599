/*
 * Checks a resource built from an XML engine and an XSLT engine, whose posted XML items are read
 * back through a stylesheet named by an XSLT triple in the resource's meta. The first test serves
 * that stylesheet from a local HttpListener on a background thread, then posts items and the
 * triple before reading. The second test shows that reads fail without the triple while deletion
 * still works.
 */
using System.Net;
using System.Text;
using System.Threading;
using Xunit;
using static Seldavex.Tests.ServiceHostFixture;

namespace Seldavex.Tests
{
    [Collection("service")]
    public class XsltEngineTests
    {
        /// <summary>
        /// Emits one h1 per poem child of the root element, inside a single html element.
        /// </summary>
        private const string Stylesheet = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><html><xsl:for-each select=\"/*/poem\"><h1><xsl:value-of select=\"title\" /></h1></xsl:for-each></html></xsl:template></xsl:stylesheet>";

        private static string NewPoems()
        {
            var name = NewName("poems");
            CreateResource(name, Engine("XmlDataSpaceEngine"), Engine("XsltDataSpaceEngine"));
            return name;
        }

        [Fact]
        public void GetTransformsTheWholeListWithTheStylesheetFromItsMeta()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:3828/");
            listener.Start();
            var server = new Thread(() =>
            {
                // Answers exactly two requests, one for each GET below; every path under the
                // prefix gets the same stylesheet body.
                for (var i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    var bytes = Encoding.UTF8.GetBytes(Stylesheet);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            server.Start();
            try
            {
                var poems = NewPoems();
                Assert.Equal(201, Send("POST", "/" + poems, "<poem><title>Erlkoenig</title></poem>").Status);
                Assert.Equal(201, Send("POST", "/" + poems, "<poem><title>Prometheus</title></poem>").Status);
                // N-Triples statement whose subject is the resource URL, whose predicate is the
                // XSLT meta term and whose object is the stylesheet URL on the local listener.
                Send("POST", "/" + poems + "/meta", "<" + BaseUrl + "/" + poems + "> <http://www.sylero.net/2008/02/seldavex/meta/XSLT> <http://127.0.0.1:3828/poems.xslt> .");

                var transformed = Send("GET", "/" + poems);
                Assert.Equal(200, transformed.Status);
                Assert.Equal("application/xml", transformed.ContentType);
                // Spaces and line breaks are stripped so output formatting cannot fail the match;
                // titles here contain no spaces, so nothing they need is lost.
                Assert.Equal("<html><h1>Erlkoenig</h1><h1>Prometheus</h1></html>", transformed.Body.Replace("\n", "").Replace(" ", "").Replace("\r", ""));
                // Each read sets the process-wide certificate check, without adding it again.
                var checks = ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length;
                Assert.Equal(200, Send("GET", "/" + poems).Status);
                Assert.Equal(checks, ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length);
            }
            finally
            {
                // The timeout keeps the test from hanging if fewer than two requests arrive;
                // closing the listener then frees the port.
                server.Join(10000);
                listener.Close();
            }
        }

        [Fact]
        public void WithoutAnXsltTripleGetFailsAndDeleteStillRemovesTheResource()
        {
            var poems = NewPoems();
            Assert.Equal(201, Send("POST", "/" + poems, "<poem><title>Erlkoenig</title></poem>").Status);
            // With no XSLT triple in the meta, the read returns status 500.
            Assert.Equal(500, Send("GET", "/" + poems).Status);
            Assert.Equal(200, Send("DELETE", "/" + poems).Status);
            // The list of resources no longer names the deleted one.
            Assert.DoesNotContain(poems, Send("GET", "/lists").Body);
        }
    }
}
