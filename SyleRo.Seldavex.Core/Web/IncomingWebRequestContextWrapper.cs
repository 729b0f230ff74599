 using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.Core.Web
{
    public class IncomingWebRequestContextWrapper : IIncomingWebRequestContext
    {
        private readonly IncomingWebRequestContext _context;

        private readonly string[] _uriParts;
        private readonly string _uriPath;
        private readonly string _hostedUrl = string.Empty;

        public IncomingWebRequestContextWrapper(IncomingWebRequestContext context)
        {
            _context = context;
            // This needs a live OperationContext, so the wrapper can only be built on a request
            // thread.
            _hostedUrl = OperationContext.Current.EndpointDispatcher.EndpointAddress.ToString();
            if (_hostedUrl.EndsWith("/")) _hostedUrl = _hostedUrl.Remove(_hostedUrl.Length - 1);

            // UriTemplateMatch can be null when the request did not come through template
            // dispatch yet, as with self hosting under Mono, where it is set only after the
            // service instance is made; the request URI is matched against the "*" template of
            // the contract here, so the segment split below has its source.
            if (context.UriTemplateMatch == null)
            {
                //this is a rather hacky fix for self hosted service
                _context.UriTemplateMatch = new UriTemplate("*").Match(new Uri(_hostedUrl), OperationContext.Current.IncomingMessageHeaders.To);
            }

            // Segments are taken once here, so later UriTemplateMatch changes do not change
            // UriParts or UriPath.
            _uriParts = CreateUriSegments();

            // Example: segments "orders" and "42" give "orders/42"; no segments give an empty
            // string.
            _uriPath = string.Join("/", _uriParts);
        }

        public string Accept { get { return _context.Accept; } }
        public long ContentLength { get { return _context.ContentLength; } }
        public string ContentType { get { return _context.ContentType; } }
        public WebHeaderCollection Headers { get { return _context.Headers; } }
        public string Method { get { return _context.Method; } }

        public UriTemplateMatch UriTemplateMatch { get { return _context.UriTemplateMatch; } set { _context.UriTemplateMatch = value; } }
        public string UserAgent { get { return _context.UserAgent; } }

        public string[] UriParts { get { return _uriParts; } }
        public string UriPath { get { return _uriPath; } }


        private string[] CreateUriSegments()
        {
            Collection<string> uriParts = _context.UriTemplateMatch.WildcardPathSegments;
            return uriParts.ToArray();
        }
    }
}
