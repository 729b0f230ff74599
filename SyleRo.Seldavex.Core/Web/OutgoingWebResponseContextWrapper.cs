/*
 * Adapts WCF's OutgoingWebResponseContext to IOutgoingWebResponseContext. Every member passes
 * straight through to the wrapped context, except the StatusCode getter, which maps an unset
 * status.
 */
using System;
using System.Net;
using System.ServiceModel.Web;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.Core.Web
{
    public class OutgoingWebResponseContextWrapper : IOutgoingWebResponseContext
    {
        private readonly OutgoingWebResponseContext _context;

        public OutgoingWebResponseContextWrapper(OutgoingWebResponseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// A status that nothing has set yet (0 under Mono) reads as WCF's default, 200 OK.
        /// </summary>
        public HttpStatusCode StatusCode { get { return _context.StatusCode == 0 ? HttpStatusCode.OK : _context.StatusCode; } set { _context.StatusCode = value; } }
        public string StatusDescription { get { return _context.StatusDescription; } set { _context.StatusDescription = value; } }
        public bool SuppressEntityBody { get { return _context.SuppressEntityBody; } set { _context.SuppressEntityBody = value; } }
        public string ContentType { get { return _context.ContentType; } set { _context.ContentType = value; } }
        public string Location { get { return _context.Location; } set { _context.Location = value; } }
        /// <summary>
        /// The live WCF collection, so headers added through it reach the response.
        /// </summary>
        public WebHeaderCollection Headers { get { return _context.Headers; } }

        /// <summary>
        /// WCF sets 201 Created and puts the URI in the Location header.
        /// </summary>
        public void SetStatusAsCreated(Uri locationUri) { _context.SetStatusAsCreated(locationUri); }
        /// <summary>
        /// WCF sets 404 Not Found; the overload below also sets the status description.
        /// </summary>
        public void SetStatusAsNotFound() { _context.SetStatusAsNotFound(); }
        public void SetStatusAsNotFound(string description) { _context.SetStatusAsNotFound(description); }
    }
}
