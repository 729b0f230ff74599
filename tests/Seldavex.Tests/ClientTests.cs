/*
 * Tests the REST client against a local HttpListener and the scenario store, and tests the main
 * window against the shared hosted service. EchoOnce serves exactly one request on its own thread
 * and echoes back the method, the X-Test and Authorization headers and the body, so each assertion
 * shows what the client actually sent. Each send is followed by a Join before the next EchoOnce.
 * The window test reaches private controls and a private handler by reflection, so renaming those
 * members breaks it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SyleRo.Seldavex;
using SyleRo.Seldavex.RESTClient;
using Xunit;

namespace Seldavex.Tests
{
    public class RestClientTests
    {
        /// <summary>
        /// Answers one request with the status, a Location and the request's method and body echoed back.
        /// </summary>
        private static Thread EchoOnce(HttpListener listener, int status = 201)
        {
            // GetContext blocks until a request arrives, so the thread is started before the
            // client sends.
            var thread = new Thread(() =>
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return; // the test failed before its request and closed the listener
                }
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Parts are joined by single spaces, and a missing header reads as null, which
                // concatenates as empty; a request with neither header therefore echoes as the
                // method, three spaces and the body, e.g. PUT   file bytes.
                var bytes = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.Headers["X-Test"] + " " + context.Request.Headers["Authorization"] + " " + body);
                context.Response.StatusCode = status;
                context.Response.Headers["Location"] = "http://127.0.0.1:3829/created";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            thread.Start();
            return thread;
        }

        [Fact]
        public void SendsStringAndStreamBodiesAndKeepsHistory()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:3829/");
            listener.Start();
            try
            {
                var client = new RestClient();
                // Mixes a custom header with Content-Type, Accept, User-Agent and Content-Length,
                // which HttpWebRequest treats as restricted; the echo shows the request still went
                // through with the body it was given.
                var headers = new WebHeaderCollection { { "X-Test", "yes" }, { "Content-Type", "text/xml" }, { "Accept", "text/xml" }, { "User-Agent", "test" }, { "content-length", "9" } };
                var server = EchoOnce(listener);
                // With a credential, the echo shows a Basic Authorization header.
                var sent = client.PrepareAndSendRequest("http://127.0.0.1:3829/", HttpMethods.POST, headers, "<a/>", new NetworkCredential("ann", "pw"));
                // Joining before the next EchoOnce keeps only one thread waiting on the listener,
                // so no request is taken by a stale thread.
                server.Join();
                // The status code is kept as a string.
                Assert.Equal("201", sent.ResponseStatusCode);
                Assert.Equal("POST yes Basic YW5uOnB3 <a/>", sent.ResponseBody);
                Assert.Contains(sent.ResponseHeaders, h => h.Key == "Location" && h.Value == "http://127.0.0.1:3829/created");

                server = EchoOnce(listener);
                // The stream overload sends the stream's bytes as the body.
                var uploaded = client.PrepareAndSendRequest("http://127.0.0.1:3829/", HttpMethods.PUT, new WebHeaderCollection(), new MemoryStream(Encoding.UTF8.GetBytes("file bytes")));
                server.Join();
                Assert.Equal("PUT   file bytes", uploaded.ResponseBody);
                // History holds every communication in send order.
                Assert.Equal(new[] { sent, uploaded }, client.History);

                server = EchoOnce(listener);
                Assert.Equal("PATCH   <b/>", client.PrepareAndSendRequest("http://127.0.0.1:3829/", HttpMethods.PATCH, new WebHeaderCollection(), "<b/>").ResponseBody);
                server.Join();
                // An error answer keeps its headers.
                server = EchoOnce(listener, 404);
                // The cast makes null pick the string overload rather than the stream one, so a
                // GET goes out with no body.
                var missing = client.PrepareAndSendRequest("http://127.0.0.1:3829/", HttpMethods.GET, new WebHeaderCollection(), (string)null);
                server.Join();
                Assert.Equal("404", missing.ResponseStatusCode);
                Assert.Contains(missing.ResponseHeaders, h => h.Key == "Location");
            }
            finally
            {
                // Closing the listener also ends any echo thread still blocked in GetContext.
                listener.Close();
            }
        }

        [Fact]
        public void RefusedConnectionIsRecordedWithItsMessage()
        {
            var client = new RestClient();
            // Nothing listens on this port, so the connection is refused: no status, the error
            // text in the body, no headers, and the attempt is still added to History.
            var communication = client.PrepareAndSendRequest("http://127.0.0.1:3830/", HttpMethods.GET, new WebHeaderCollection(), (string)null);
            Assert.Null(communication.ResponseStatusCode);
            Assert.False(string.IsNullOrEmpty(communication.ResponseBody));
            Assert.Empty(communication.ResponseHeaders);
            Assert.Single(client.History);
        }

        [Fact]
        public void StandardScenariosComeFromTheResources()
        {
            // A new ScenarioManagement starts with the standard scenarios read from the resources.
            var scenarios = new ScenarioManagement();
            var names = scenarios.GetScenarioNames();
            Assert.Contains("List resources", names);
            var create = scenarios.LoadScenario("Create list books");
            Assert.Equal("POST", create.RequestMethod);
            Assert.Equal("http://localhost:3826/datagridservice/", create.RequestUri);
            Assert.Contains("<atom:title>books</atom:title>", create.RequestBody);
            Assert.NotNull(create.ResponseHeaders);
        }

        [Fact]
        public void LoadedScenariosReplaceTheStandardOnesAndRefuseDuplicatesAndUnknownNames()
        {
            var scenarios = new ScenarioManagement();
            // LoadScenarios replaces the whole set, so the standard names are gone and looking one
            // up throws KeyNotFoundException.
            scenarios.LoadScenarios(new List<Communication> { new Communication { CommunicationName = "mine" } });
            Assert.Equal(new[] { "mine" }, scenarios.GetScenarioNames());
            Assert.Throws<KeyNotFoundException>(() => scenarios.LoadScenario("List resources"));
            // Two scenarios with the same name make LoadScenarios throw ArgumentException.
            Assert.Throws<ArgumentException>(() => scenarios.LoadScenarios(new List<Communication> { new Communication { CommunicationName = "twice" }, new Communication { CommunicationName = "twice" } }));
            scenarios.LoadStandardScenarios();
            Assert.Contains("List resources", scenarios.GetScenarioNames());
        }
    }

    /// <summary>
    /// Belongs to the service collection because the send step talks to the hosted service.
    /// </summary>
    [Collection("service")]
    public class MainWindowTests
    {
        /// <summary>
        /// Reads a private instance field by name; GetField gives null for an unknown name, so a
        /// renamed field fails here with NullReferenceException.
        /// </summary>
        private static T Field<T>(MainWindow window, string name)
        {
            return (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        [Fact]
        public void ScenarioButtonFillsTheRequestAndSendShowsTheAnswer()
        {
            using (var window = new MainWindow())
            {
                // Showing the window makes its controls selectable, which PerformClick needs
                // before it raises Click.
                window.Show();
                var buttons = Field<Panel>(window, "_buttonPanel").Controls;
                // One button is made per scenario name.
                Assert.Equal(new ScenarioManagement().GetScenarioNames().Length, buttons.Count);
                foreach (Button button in buttons)
                    if (button.Text == "Add item to books")
                        button.PerformClick();
                var uri = Field<ComboBox>(window, "_requestUriComboBox");
                Assert.Equal("http://localhost:3826/datagridservice/books", uri.Text);
                Assert.Equal(HttpMethods.POST, Field<ComboBox>(window, "_methodComboBox").SelectedItem);

                var list = ServiceHostFixture.NewName("window");
                ServiceHostFixture.CreateResource(list, ServiceHostFixture.Engine("XmlDataSpaceEngine"));
                // Points the URI at a fresh list on the test host, so the send reaches the hosted
                // service rather than the scenario's own address.
                uri.Text = ServiceHostFixture.BaseUrl + "/" + list;
                Field<Button>(window, "SendButton").PerformClick();

                Assert.Equal("201", Field<TextBox>(window, "_responseStatusCodeTextBox").Text);
                var location = Field<TextBox>(window, "locationTextBox");
                Assert.StartsWith(ServiceHostFixture.BaseUrl + "/" + list + "/", location.Text);
                Assert.Equal(1, Field<ListBox>(window, "_historyListBox").Items.Count);

                // The click handler is private, so it is invoked by reflection with the location
                // box as sender; it copies the location into the URI and switches the method to
                // GET.
                typeof(MainWindow).GetMethod("LocationTextBoxClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { location, EventArgs.Empty });
                Assert.Equal(location.Text, uri.Text);
                Assert.Equal(HttpMethods.GET, Field<ComboBox>(window, "_methodComboBox").SelectedItem);
            }
        }
    }
}
