using System;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.Core.DataSpaceEngines
{
    /// <summary>
    /// A resource's URL is the request's base URI, "/" and the resource name. It is the
    /// resource's identity in all meta statements.
    /// </summary>
    public static class ResourceUrlBuilder
    {
        public static Uri GetResourceUrl(string resourceName, IWebOperationContext context)
        {
            return GetResourceUrl(resourceName, context.IncomingRequest.UriTemplateMatch.BaseUri);
        }

        internal static Uri GetResourceUrl(string resourceName, Uri baseUri)
        {
            return new Uri(baseUri.OriginalString.TrimEnd('/') + "/" + resourceName);
        }

        /// <summary>
        /// The resource's path relative to the base URI: the inverse of GetResourceUrl.
        /// </summary>
        public static string GetResourcePath(string resourceUri, IWebOperationContext context)
        {
            var prefix = GetResourceUrl("", context).ToString();
            return resourceUri.StartsWith(prefix) ? resourceUri.Substring(prefix.Length) : resourceUri;
        }
    }
}
