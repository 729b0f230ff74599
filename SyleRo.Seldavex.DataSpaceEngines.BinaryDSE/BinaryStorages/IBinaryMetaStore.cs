using System.Collections.Generic;
using VDS.RDF;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.BinaryStorages
{
    /// <summary>
    /// The IBinaryMetaStore defines an interface for how the binary file (meta)information will be stored.
    /// On one hand there's the "actual" file itself, which can be seen as image, audio, video or whatever
    /// other file-format when you for example open it with a file manager of some kind.
    /// On the other hand there's the binary metadata information, which can for example include license
    /// statements or the author of the recorded music within an audio file.
    /// In this context "Binary" is used to describe all kinds of data which can't be interpreted as text or xml
    /// </summary>
    public interface IBinaryMetaStore
    {
        /// <summary>
        /// Reads all the meta information related with the given resource file.
        /// </summary>
        /// <param name="fileName">the name of the resource file to retrieve meta for</param>
        /// <returns>Collection of the meta information in form of triples</returns>
        IDictionary<string, Triple> ReadMetaForFile(string fileName);

        /// <summary>
        /// Read the meta triple for the given resource file and id.
        /// </summary>
        /// <param name="fileName">the name of the resource file to retrieve meta for</param>
        /// <param name="statementId">the id of the statement to read, Ids are the keys of
        /// the Dictionary which is returned by ReadMetaForFile</param>
        /// <returns>The requested meta information in form of a triples</returns>
        Triple ReadMetaForFile(string fileName, string statementId);


        /// <summary>
        /// Deletes one meta statement for the given resource file.
        /// </summary>
        /// <param name="fileName">the name of the resource file to delete meta for</param>
        /// <param name="statementId">the id of the meta statement to delete</param>
        /// <returns>A bool indicating the success or failure of the deletion</returns>
        bool DeleteMetaForFile(string fileName, string statementId);

        /// <summary>
        /// Deletes all meta statements for the given resource file.
        /// </summary>
        /// <param name="fileName">the name of the resource file to delete meta for</param>
        /// <returns>A bool indicating the success or failure of the deletion</returns>
        bool DeleteAllMetaForFile(string fileName);

        /// <summary>
        /// Deletes all available files
        /// </summary>
        void DeleteAllFiles();


        /// <summary>
        /// Updates the given meta statement for the given resource file.
        /// </summary>
        /// <param name="fileName">the name of the resource file to update meta for</param>
        /// <param name="statementId">the id of the meta statement to update</param>
        /// <param name="statement">The new meta statement</param>
        /// <returns>A bool indicating the success or failure of the update</returns>
        bool UpdateMetaForFile(string fileName, string statementId, Triple statement);

        /// <summary>
        /// Creates one meta statement for the given resource file.
        /// </summary>
        /// <param name="fileName">the name of the resource file to create meta for</param>
        /// <param name="statement">The new meta statement to create</param>
        /// <returns>A string containing the id of meta statements. Null on failure</returns>
        string CreateMetaForFile(string fileName, Triple statement);

        /// <summary>
        /// Check for existence of meta of the given id for the given resource file.
        /// </summary>
        /// <param name="fileName">the name of the resource file to create meta for</param>
        /// <param name="statementId">The id of the meta statement to check</param>
        /// <returns>A boolean indicating whether an statement with the given ID exists</returns>
        bool ExistsMetaForFile(string fileName, string statementId);
    }
}
