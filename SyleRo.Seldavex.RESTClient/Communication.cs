/*
 * Holds one HTTP exchange: the request sent plus the response status, headers and body, filled by
 * RestClient or deserialized from scenario XML.
 */
using System.Collections.Generic;

namespace SyleRo.Seldavex.RESTClient
{
	public class Communication
	{
		public string CommunicationName;

		public string RequestUri;
		public List<SerializableTuple<string, string>> RequestHeaders;
		public string RequestBody;
		public string RequestMethod;

		public List<SerializableTuple<string, string>> ResponseHeaders;
		public string ResponseStatusCode;
		public string ResponseStatusDescription;
		public string ResponseBody;
	}
}
