/*
 * The request side as engines read it: method, headers, content details, the matched URI template,
 * and the request path, both whole and split into segments.
 */
using System;
using System.Net;

namespace SyleRo.Seldavex.Core.Web.Interfaces
{
    public interface IIncomingWebRequestContext
    {
        string Accept { get; }
        long ContentLength { get; }
        string ContentType { get; }
        WebHeaderCollection Headers { get; }
        string Method { get; }
        UriTemplateMatch UriTemplateMatch { get; set; }
        string UserAgent { get; }
        string[] UriParts { get; }
        string UriPath { get; }
    }
}
