using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SyleRo.Seldavex.Core.Meta.N3;
using VDS.RDF;

namespace SyleRo.Seldavex.Core
{
    public static class Tools
    {
        /// <summary>
        /// The application's base folder (the web root under IIS), without a trailing separator;
        /// App_Data lies below it.
        /// </summary>
        public static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }
        }

        /// <summary>
        /// Reads the rest of the stream as UTF-8 and leaves it open; a null stream gives null.
        /// </summary>
        public static string StreamToString(this Stream stream)
        {
            if (stream == null)
                return null;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        public static Stream StringToStream(this string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// A new item id; it becomes a URL segment and an XPath literal, so it is plain hex.
        /// </summary>
        public static string GenerateSeldavexId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The statements as RDF/XML, written the same way as MetaData.ToRdf.
        /// </summary>
        public static string ToRdf(IEnumerable<Triple> statements)
        {
            var metaData = new MetaData();
            var id = 0;
            foreach (var statement in statements)
                metaData.Add(statement, ++id);
            return metaData.ToRdf();
        }

        /// <summary>
        /// The namespace declarations of the element itself, keyed by prefix ("" for the default
        /// namespace).
        /// </summary>
        public static IDictionary<string, XNamespace> GetNamespacesAndPrefixes(XElement element)
        {
            return element.Attributes()
                .Where(a => a.IsNamespaceDeclaration)
                .ToDictionary(a => a.Name.Namespace == XNamespace.None ? String.Empty : a.Name.LocalName,
                              a => XNamespace.Get(a.Value));
        }
    }
}
