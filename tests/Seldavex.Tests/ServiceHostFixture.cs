/*
 * Starts one WCF web host for DataGridService on a loopback URL. The host is shared, through the
 * service collection, with every test class marked Collection("service"). The assembly-wide switch
 * turns off parallel runs, so tests never overlap on the one host and its stored data. The static
 * helpers, imported with using static, build AtomPub creation bodies, make fresh names, and send
 * raw HTTP requests. Each request's outcome, error statuses included, comes back as a Response
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using SyleRo.Seldavex;
using SyleRo.Seldavex.Core.Web;
using SyleRo.Seldavex.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seldavex.Tests
{
    /// <summary>
    /// Hosts DataGridService on loopback the way the test server does, once for all tests.
    /// </summary>
    public class ServiceHostFixture : IDisposable
    {
        public const string BaseUrl = "http://localhost:3827/datagridservice";
        /// <summary>
        /// Format slots: {0} is the collection title and {1} the concatenated engine elements.
        /// </summary>
        public const string AtomPubCollection = "<collection xmlns=\"http://www.w3.org/2007/app\" xmlns:atom=\"http://www.w3.org/2005/Atom\" xmlns:seldavex=\"http://www.sylero.net/2008/02/seldavex/\"><atom:title>{0}</atom:title><seldavex:dataspaceengines>{1}</seldavex:dataspaceengines></collection>";
        /// <summary>
        /// {0} is the engine type name, appended to the engine namespace; {1} is optional
        /// configuration XML placed inside the element.
        /// </summary>
        public const string EngineElement = "<seldavex:dataspaceengine seldavex:type=\"http://www.sylero.net/2008/02/seldavex/DataSpaceEngines/{0}\">{1}</seldavex:dataspaceengine>";

        private readonly ServiceHost _host;

        public ServiceHostFixture()
        {
            _host = new ServiceHost(typeof(DataGridService));
            // Message and buffer limits of 3000000 bytes leave room for posted files; there is no
            // transport security because the URL is plain HTTP.
            var binding = new WebHttpBinding
            {
                MaxReceivedMessageSize = 3000000,
                MaxBufferSize = 3000000,
                Security = { Mode = WebHttpSecurityMode.None },
                ContentTypeMapper = new SeldavexContentTypeMapper()
            };
            // WebHttpBehavior makes the endpoint answer plain HTTP verbs and URLs instead of SOAP
            // messages.
            _host.AddServiceEndpoint(typeof(ISeldavexRest), binding, new Uri(BaseUrl)).Behaviors.Add(new WebHttpBehavior());
            _host.Open();
        }

        public void Dispose()
        {
            _host.Close();
        }

        /// <summary>
        /// A title no earlier run has used, since App_Data outlives the test run.
        /// </summary>
        public static string NewName(string prefix)
        {
            // Takes the first 8 of the 32 hex digits of a GUID in N format, e.g. files followed by
            // 8 hex characters.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static Response Send(string method, string url, string body = null, string contentType = "text/xml", IDictionary<string, string> headers = null)
        {
            // Text bodies are sent as UTF-8; a null body stays null.
            return Send(method, url, body == null ? null : Encoding.UTF8.GetBytes(body), contentType, headers);
        }

        public static Response Send(string method, string url, byte[] body, string contentType, IDictionary<string, string> headers = null)
        {
            // A path is taken relative to BaseUrl, while a full URL, such as a returned Location,
            // is used as given.
            var request = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : BaseUrl + url);
            request.Method = method;
            request.ContentType = contentType;
            if (headers != null)
                foreach (var header in headers)
                    request.Headers[header.Key] = header.Value;
            // POST and PUT always write a body, empty when none is given, so they carry
            // Content-Length 0.
            if (body != null || method == "POST" || method == "PUT")
            {
                var bytes = body ?? new byte[0];
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                // GetResponse throws WebException for 4xx and 5xx answers; the exception's
                // Response is read instead, so tests can check error statuses and descriptions.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new Response
                {
                    Status = (int)response.StatusCode,
                    Description = response.StatusDescription,
                    Location = response.Headers["Location"],
                    ContentType = response.ContentType,
                    Body = reader.ReadToEnd()
                };
            }
        }

        public static string CreateResource(string title, params string[] engineElements)
        {
            // Fails the caller at once unless creation answers 201, then returns the new
            // resource's URL.
            var response = Send("POST", "/", string.Format(AtomPubCollection, title, string.Concat(engineElements)));
            Assert.Equal(201, response.Status);
            return response.Location;
        }

        public static string Engine(string typeName, string configuration = "")
        {
            return string.Format(EngineElement, typeName, configuration);
        }
    }

    /// <summary>
    /// Holds what tests check of an answer: the status, status description, Location, content type
    /// and body text.
    /// </summary>
    public class Response
    {
        public int Status;
        public string Description;
        public string Location;
        public string ContentType;
        public string Body;
    }

    /// <summary>
    /// Ties every Collection("service") class to one fixture instance, which is created before the
    /// first of those tests and disposed after the last.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceHostFixture>
    {
    }
}
