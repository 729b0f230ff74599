using System.IO;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.BinaryStorages
{
    /// <summary>
    /// The IBinaryFileStore defines an interface for how the binary file information will be stored.
    /// On one hand there's the "actual" file itself, which can be seen as image, audio, video or whatever
    /// other file-format when you for example open it with a file manager of some kind.
    /// On the other hand there's the binary metadata information, which can for example include license
    /// statements or the author of the recorded music within an audio file.
    /// In this context "Binary" is used to describe all kinds of data which can't be interpreted as text or xml
    /// </summary>
    public interface IBinaryFileStore
    {
        /// <summary>
        /// creates a new file in repository
        /// </summary>
        /// <param name="fileName">Name of the file</param>
        /// <param name="content">Content of the file</param>
        /// <returns>Result of this operation as bool</returns>
        bool Create(string fileName, Stream content);

        /// <summary>
        /// Read the file and gets its stream
        /// </summary>
        /// <param name="fileName">Name of the file</param>
        /// <returns>a stream representing the file</returns>
        Stream Read(string fileName);

        /// <summary>
        /// Updates the file with the given filename.
        /// </summary>
        /// <param name="fileName">Name of the file</param>
        /// <param name="content">Content of the file</param>
        /// <returns>Result of this operation as bool</returns>
        bool Update(string fileName, Stream content);

        /// <summary>
        /// deletes a file
        /// </summary>
        /// <param name="fileName">name of the file</param>
        /// <returns>success of operation</returns>
        bool Delete(string fileName);

        /// <summary>
        /// Deletes all files in store
        /// </summary>
        void DeleteAllFiles();

        /// <summary>
        /// Checks if the a file exists in store
        /// </summary>
        /// <param name="fileName">name of the file</param>
        /// <returns>true if file exists, false otherwise</returns>
        bool Exists(string fileName);

        /// <summary>
        /// returns all names of the files stored in this store
        /// </summary>
        /// <returns>an array of all filenames</returns>
        string[] GetFilenames();
    }
}
