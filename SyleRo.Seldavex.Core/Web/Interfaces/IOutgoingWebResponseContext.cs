/*
 * The response side as engines write it: status, body suppression, content type, location and
 * headers, plus shortcuts for the created and not-found statuses.
 */
using System;
using System.Net;

namespace SyleRo.Seldavex.Core.Web.Interfaces
{
    public interface IOutgoingWebResponseContext
    {
        HttpStatusCode StatusCode { get; set; }
        string StatusDescription { get; set; }
        bool SuppressEntityBody { get; set; }
        string ContentType { get; set; }
        string Location { get; set; }
        WebHeaderCollection Headers { get; }
        void SetStatusAsCreated(Uri locationUri);
        void SetStatusAsNotFound();
        void SetStatusAsNotFound(string description);
    }
}
