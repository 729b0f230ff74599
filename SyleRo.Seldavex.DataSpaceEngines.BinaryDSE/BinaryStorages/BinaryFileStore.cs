/*
 * Keeps binary resource content as files in one base directory, which the constructor creates if
 * it is absent. Create, Read, Update, Delete and Exists map the resource name to a path through
 * GetFullFileName, which rejects names resolving outside that directory. Read, Update and Delete
 * report a missing file as FileNotFoundException and wrap other failures in an IOException naming
 * the resource. Listing and bulk deletion skip files with the .meta extension.
 */
#region Using

using System;
using System.IO;
using System.Linq;
using SyleRo.Seldavex.Core.Logging;

#endregion

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.BinaryStorages
{
    public class BinaryFileStore : IBinaryFileStore
    {
        #region Constructor

        /// <summary>
        /// A failure to create the directory is rethrown as an IOException carrying only the path,
        /// without the original exception.
        /// </summary>
        public BinaryFileStore(string baseDir)
        {
            _logging = new Logging(GetType().Name);
            _logging.Log.Debug("BinaryFileInformationStore initialized");

            BaseDir = baseDir;

            if (!Directory.Exists(BaseDir))
            {
                try
                {
                    Directory.CreateDirectory(BaseDir);
                }
                catch (Exception)
                {
                    throw new IOException(String.Format("Creating Directory [{0}] failed", BaseDir));
                }
            }
        }

        #endregion

        #region CRUD

        public bool Create(string fileName, Stream content)
        {
            // GetFullFileName runs before the try, so a name escaping the base directory throws
            // UnauthorizedAccessException unwrapped, while any later failure becomes IOException;
            // content is copied from the stream's current position.
            String fullFileName = GetFullFileName(fileName);


            try
            {
                // CreateNew makes the call fail if the file already exists, so Create never
                // overwrites; that failure is reported as an IOException. The file is closed even
                // when the copy fails.
                using (FileStream newBinaryFile = new FileStream(fullFileName, FileMode.CreateNew,
                                                                 FileAccess.Write))
                    content.CopyTo(newBinaryFile);
            }
            catch (Exception)
            {
                throw new IOException(String.Format("Creating file for resource [{0}] failed!", fileName));
            }

            return true;
        }

        public Stream Read(string fileName)
        {
            String fullFileName = GetFullFileName(fileName);

            if (File.Exists(fullFileName))
            {
                try
                {
                    byte[] buffer;
                    // The file is read fully into a MemoryStream that is rewound to position 0, so
                    // the file handle is closed before the caller reads and reading starts at the
                    // first byte.
                    using (FileStream myFile = new FileStream(fullFileName, FileMode.Open, FileAccess.Read))
                    {
                        buffer = new byte[myFile.Length];
                        myFile.Read(buffer, 0, Convert.ToInt32(myFile.Length));
                    }

                    var stream = new MemoryStream();
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    return stream;
                }
                catch (Exception)
                {
                    throw new IOException(String.Format("Reading file for resource [{0}] failed!", fileName));
                }
            }
            // Thrown outside the try, so callers receive FileNotFoundException rather than
            // IOException for a missing file.
            throw new FileNotFoundException();
        }

        public bool Update(string fileName, Stream content)
        {
            string fullFileName = GetFullFileName(fileName);

            if (File.Exists(fullFileName))
            {
                try
                {
                    // Create mode truncates the existing file before copying, so a failed copy can
                    // leave it partly written; the file is closed either way.
                    using (FileStream newBinaryFile = new FileStream(fullFileName, FileMode.Create, FileAccess.Write))
                        content.CopyTo(newBinaryFile);
                }
                catch (Exception)
                {
                    throw new IOException(String.Format("Updating file for resource [{0}] failed!", fileName));
                }
                return true;
            }
            throw new FileNotFoundException();
        }

        public bool Delete(string fileName)
        {
            try
            {
                var fileInfo = new FileInfo(GetFullFileName(fileName));
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                    return true;
                }
                // Thrown inside the try, so the first catch rethrows it unchanged instead of
                // letting the general catch wrap it; because GetFullFileName also runs inside the
                // try here, a rejected name surfaces as IOException, unlike in Create, Read and
                // Update.
                throw new FileNotFoundException();
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception)
            {
                throw new IOException(String.Format("Deleting file for resource [{0}] failed!", fileName));
            }
        }

        /// <summary>
        /// Only files directly in the base directory are removed and subdirectories are untouched;
        /// the extension test is case-sensitive, so a file ending in .META is deleted.
        /// </summary>
        public void DeleteAllFiles()
        {
            var directoryInfo = new DirectoryInfo(BaseDir);
            foreach (var fileInfo in directoryInfo.GetFiles().Where(fileInfo => fileInfo.Extension != ".meta"))
            {
                fileInfo.Delete();    
            }
        }

        #endregion

        public bool Exists(string fileName)
        {
            var fileInfo = new FileInfo(GetFullFileName(fileName));
            return fileInfo.Exists;
        }

        /// <summary>
        /// The base path gets exactly one trailing separator so the prefix check cannot match a
        /// sibling folder such as store2 next to store. Example: base C:\store and name a.pdf give
        /// C:\store\a.pdf, while ..\x.bin normalises to C:\x.bin, which lacks the prefix C:\store\
        /// and throws UnauthorizedAccessException. The comparison ignores case.
        /// </summary>
        private string GetFullFileName(string fileName)
        {
            string baseFullPath = new DirectoryInfo(BaseDir).FullName
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullFileName = Path.GetFullPath(baseFullPath + fileName);
            if (!fullFileName.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(String.Format("Access to file for resource [{0}] denied!", fileName));
            }
            return fullFileName;
        }

        /// <summary>
        /// Returns bare names of top-level files, which can be passed back to the per-file methods.
        /// </summary>
        public string[] GetFilenames()
        {
            var directoryInfo = new DirectoryInfo(BaseDir);
            return directoryInfo.GetFiles().Where(file => file.Extension != ".meta").Select(file => file.Name).ToArray();
        }

        #region Fields

        private readonly Logging _logging;

        #endregion

        #region Properties

        private string BaseDir { get; set; }

        #endregion
    }
}
