/*
 * Static helpers for the binary data space engine: default storage folders under the application
 * base directory, building and splitting resource URIs, and checking whether a URI already appears
 * as the subject of a stored meta statement.
 */
using System;
using System.Linq;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE
{
    public class BinaryDseTools
    {
        /// <summary>
        /// Default binary file storage location
        /// </summary>
        public static string BinaryFileInformationStorePath = String.Format(@"{0}\{1}\{2}\", Core.Tools.BaseDir,
                                                                           "App_Data", "Files");
        /// <summary>
        /// Default binary file meta storage location
        /// </summary>
        public static string BinaryMetaInformationStorePath = String.Format(@"{0}\{1}\{2}\", Core.Tools.BaseDir,
                                                                            "App_Data", "Files");

        public static Uri GetResourceUri(string resourceName, string fileName, IWebOperationContext context)
        {
            var uriMatch = context.IncomingRequest.UriTemplateMatch;
            string baseUri = uriMatch.BaseUri.OriginalString;
            if (!baseUri.EndsWith("/")) baseUri += "/";
            baseUri += resourceName + "/";
            baseUri += fileName;
            return new Uri(baseUri);
        }

        public static string GetResourceName(string resourceUri)
        {
            int idx = resourceUri.LastIndexOf("/");
            return resourceUri.Substring(idx + 1);
        }

        public static string GetResourceName(string[] uriParts)
        {
            // Two parts are joined with a dot, e.g. song and mp3 give song.mp3; any other count
            // returns the last part alone.
            if (uriParts.Length == 2)
                return uriParts[uriParts.Length - 2] + "." + uriParts[uriParts.Length - 1];
            return uriParts[uriParts.Length - 1];
        }

        public static bool Exists(Uri uri, IMetaStorage seldavexMeta)
        {
            // Compares the string form of each stored statement's subject with the URI's string
            // form.
            var statements = seldavexMeta.ReadAll();
            return statements.Keys.Select(key => statements[key].Subject.ToString()).
                Any(tmp => tmp.Equals(uri.ToString()));
        }
    }
}
