using System.Collections.Generic;
using System.IO;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.FileMetaDataReader
{
    /// <summary>
    /// A reader turns the bytes of an uploaded file into predicate to value pairs. Each key is
    /// later turned into a uri, so it must be an absolute uri after mapping. ReadFileMeta gets a
    /// MemoryStream already rewound to position 0.
    /// </summary>
    public interface IFileMetaDataReader
    {
        /// <summary>
        /// Determins wether a FileMetaDataReader can Read a file's metadata or not
        /// </summary>
        /// <param name="context">the context of the current request to the SELDAVEX</param>
        /// <returns>a bool indicating the ability to read a metastore or not</returns>
        bool CanReadFileMeta(IWebOperationContext context);

        /// <summary>
        /// Method for reading meta information from an arbitrary file
        /// </summary>
        /// <param name="file">the file to read meta from given as a memory stream</param>
        /// <returns>a Dictionary whose keys represent metadata predicates and the values contain
        /// metadata objects</returns>
        IDictionary<string, string> ReadFileMeta(MemoryStream file);
    }
}
