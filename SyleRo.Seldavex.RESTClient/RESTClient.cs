/*
 * Sends HTTP requests through HttpWebRequest and records each exchange as a Communication. A
 * public PrepareAndSendRequest overload takes the body as a string or a stream, stores the request
 * fields in the shared _communication and turns the body into bytes. The private byte-array
 * overload then adds Basic credentials, routes headers, writes the body, and fills in status,
 * headers and body from the response or from a WebException. The finished record goes into
 * History, and CleanUp hands it back while resetting _communication. SerializableTuple holds
 * header pairs in an XML-serializable form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace SyleRo.Seldavex.RESTClient
{
	[Serializable]
	public class SerializableTuple<K,V>
	{
		public K Key { get; set; }
		public V Value { get; set; }

		/// <summary>
		/// XmlSerializer needs this parameterless constructor to rebuild header tuples when
		/// ParseScenario deserializes a Communication.
		/// </summary>
		public SerializableTuple()
		{ }

		public SerializableTuple(K key, V value)
		{
			Key = key;
			Value = value;
		}
	}

	public class RestClient
	{
		/// <summary>
		/// Gains one entry per request that got a response or raised a WebException; nothing in
		/// this class removes entries.
		/// </summary>
		public List<Communication> History = new List<Communication>();
		/// <summary>
		/// Its constructor loads the standard scenarios from resources, so creating a client also
		/// parses them.
		/// </summary>
		public ScenarioManagement ScenarioManagement = new ScenarioManagement();

		/// <summary>
		/// Record under construction: a public overload sets it, the private overload completes it,
		/// and CleanUp returns and clears it, so two overlapping requests on one client would share
		/// it.
		/// </summary>
		private Communication _communication = null;

		public RestClient()
		{
			// The callback on ServicePointManager is process-wide, so it covers every
			// HttpWebRequest in the process, and each new RestClient adds the delegate once more.
			ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
		}

		private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
		{
			// Accepts a server certificate only when the platform reported no errors, such as a
			// name mismatch or an untrusted chain.
			return policyErrors == SslPolicyErrors.None;
		}

		#region Private Methods

		/// <summary>
		/// Content-Length is dropped because it is set from the body bytes, and Content-Type,
		/// Accept and User-Agent are matched case-insensitively and set through their properties,
		/// since HttpWebRequest refuses those headers in its Headers collection.
		/// </summary>
		private static void FilterSpecialHeadersIntoRequest(WebHeaderCollection headers, HttpWebRequest request)
		{
			var inertHeaders = new WebHeaderCollection();

			foreach (var header in from header in headers.AllKeys
			                       where !"Content-Length".ToLower().Equals(header.ToLower())
			                       select header)
			{
				if ("Content-Type".ToLower().Equals(header.ToLower()))
				{
					request.ContentType = headers[header];
				}
				else if ("Accept".ToLower().Equals(header.ToLower()))
				{
					request.Accept = headers[header];
				}
				else if ("User-Agent".ToLower().Equals(header.ToLower()))
				{
					request.UserAgent = headers[header];
				}
				else
				{
					inertHeaders.Add(header, headers[header]);
				}
			}

			request.Headers.Add(inertHeaders);
		}

		private static void InsertBodyIntoRequest(byte[] body, HttpWebRequest request)
		{
			// ContentLength has to be set before GetRequestStream, since HttpWebRequest rejects it
			// once the stream is open; for an empty array it is 0 and nothing is written.
			request.ContentLength = body.Length;
			var requestStream = request.GetRequestStream();

			requestStream.Write(body, 0, body.Length);

			requestStream.Close();
		}

		private static void ExtractFromResponseIntoCommunicationObject(HttpWebResponse response, Communication communication)
		{
			communication.ResponseHeaders = ExtractListFromWebHeaderCollection(response.Headers);
			// The enum is cast to its number, so NotFound is stored as "404".
			communication.ResponseStatusCode = ((int)response.StatusCode).ToString();
			communication.ResponseStatusDescription = response.StatusDescription;
			communication.ResponseBody = ExtractResponse(response.GetResponseStream());
		}

		/// <summary>
		/// Without a response (DNS failure, timeout) the response headers stay empty and the
		/// exception message is stored as the body; an error response keeps its headers.
		/// </summary>
		private static void ExtractFromWebExceptionIntoCommunication(WebException exception, Communication communication)
		{
			communication.ResponseHeaders = new List<SerializableTuple<string,string>>();

			if (exception.Response != null)
			{
				communication.ResponseHeaders = ExtractListFromWebHeaderCollection(exception.Response.Headers);
				// HttpWebRequest raises WebException for 4xx and 5xx replies, so error statuses
				// such as 500 are recorded here rather than in
				// ExtractFromResponseIntoCommunicationObject.
				communication.ResponseStatusCode = ((int) ( (HttpWebResponse) exception.Response ).StatusCode).ToString();
				communication.ResponseStatusDescription = ( (HttpWebResponse) exception.Response ).StatusDescription;
				communication.ResponseBody = ExtractResponse(exception.Response.GetResponseStream());
			}
			else
			{
				communication.ResponseBody = exception.Message;
			}
		}
		#endregion Private Methods

		#region Public Static Methods

		public static List<SerializableTuple<string, string>> ExtractListFromWebHeaderCollection(WebHeaderCollection webHeaderCollection)
		{
			// A null collection yields an empty list; a key holding several values becomes one
			// tuple whose value joins them with commas.
			return webHeaderCollection == null ?
				new List<SerializableTuple<string, string>>() :
				webHeaderCollection.AllKeys.Select(key => new SerializableTuple<string, string>(key, webHeaderCollection[key])).ToList();
		}

		private static string ExtractResponse(Stream responseStream)
		{
			if (responseStream == null) return string.Empty;

			// Response bodies are always decoded as UTF-8, whatever charset the response declares.
			// Closing the stream hands the connection back, or later requests to the host wait.
			using (var responseReader = new StreamReader(responseStream, Encoding.UTF8))
				return responseReader.ReadToEnd();
		}

		#endregion Public Static Methods

		/// <summary>
		/// Needs _communication set by a public overload first, and headers non-null because
		/// FilterSpecialHeadersIntoRequest reads its keys; exceptions other than WebException
		/// propagate without adding to History.
		/// </summary>
		private Communication PrepareAndSendRequest(string uri, HttpMethods method, WebHeaderCollection headers, byte[] body, NetworkCredential credentials = null)
		{
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(uri);
				if (credentials != null)
				{
					// The cache answers a Basic challenge for this URI, while the header added
					// below sends the credentials with the first request.
					var credentialCache = new CredentialCache { { new Uri(uri), "Basic", credentials } };
					request.Credentials = credentialCache;
					var userNamePassword = credentials.UserName + ":" + credentials.Password;
					// For user "a" and password "b" the header value is "Basic YTpi", the Base64
					// of the ASCII bytes of "a:b".
					request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(new ASCIIEncoding().GetBytes(userNamePassword)));
				}
				request.Method = method.ToString();
				FilterSpecialHeadersIntoRequest(headers, request);

				// A body is written only for POST, PUT and PATCH; for other methods it is ignored.
				if (method == HttpMethods.POST || method == HttpMethods.PUT || method == HttpMethods.PATCH)
				{
					InsertBodyIntoRequest(body, request);
				}

				var response = (HttpWebResponse)request.GetResponse();
				ExtractFromResponseIntoCommunicationObject(response, _communication);

				History.Add(_communication);

				// CleanUp returns the record and clears _communication, so the next call starts
				// from a fresh record.
				return CleanUp();
			}
			catch (WebException ex)
			{
				ExtractFromWebExceptionIntoCommunication(ex, _communication);
				History.Add(_communication);

				return CleanUp();
			}
		}

		public Communication PrepareAndSendRequest(string uri, HttpMethods method, WebHeaderCollection headers, Stream body, NetworkCredential credentials = null)
		{
			// A record left pending by an earlier call is reused with only URI, method and headers
			// replaced, so fields such as RequestBody carry over; otherwise the new record has no
			// RequestBody, as the stream's contents are not stored.
			if (_communication != null)
			{
				_communication.RequestUri = uri;
				_communication.RequestMethod = method.ToString();
				_communication.RequestHeaders = ExtractListFromWebHeaderCollection(headers);
			}
			else
			{
				_communication = new Communication
				                 	{
				                 		RequestUri = uri,
				                 		RequestMethod = method.ToString(),
				                 		RequestHeaders = ExtractListFromWebHeaderCollection(headers)
				                 	};
			}

			// The stream must support Length, its length must fit in an int, and the whole body is
			// buffered in memory.
			var buffer = new byte[body.Length];
			body.Read(buffer, 0, Convert.ToInt32(body.Length));
			// The caller's stream is closed here, so it cannot be used after the call.
			body.Close();

			return PrepareAndSendRequest(uri, method, headers, buffer, credentials);
		}

		/// <summary>
		/// Callers can also use this to discard a pending record, which keeps the stream overload
		/// from reusing it.
		/// </summary>
		public Communication CleanUp()
		{
			var result = _communication;
			_communication = null;
			return result;
		}

		public Communication PrepareAndSendRequest(string uri, HttpMethods method, WebHeaderCollection headers, string body, NetworkCredential credentials = null)
		{
			_communication = new Communication
			                 	{
			                 		RequestUri = uri,
			                 		RequestMethod = method.ToString(),
			                 		RequestHeaders = ExtractListFromWebHeaderCollection(headers),
			                 		RequestBody = body
			                 	};

			// Formatting turns a null body into an empty string, so GetBytes gets "" and a POST
			// with a null body goes out with Content-Length 0.
			var requestBody = string.Format("{0}", body);
			var buffer = Encoding.UTF8.GetBytes(requestBody);
			return PrepareAndSendRequest(uri, method, headers, buffer, credentials);
		}
	}
}
