/*
 * Request methods whose names RestClient sends, through ToString, as the HTTP method text.
 */
namespace SyleRo.Seldavex.RESTClient
{
	public enum HttpMethods
	{
		GET,
		HEAD,
		POST,
		PUT,
		DELETE,
		TRACE,
		OPTIONS,
		CONNECT,
		PATCH
	};
}
