/*
 * Keeps meta statements for binary files as one .meta file per stored file inside a base folder,
 * which the constructor creates if it is absent. Each public method builds a fresh FileMetaStorage
 * over the path from GetMetaInformationStoreFilePath and forwards a single call to it, so no
 * storage object or cache is kept between calls. That path helper rejects any file name whose
 * resolved path falls outside the base folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VDS.RDF;
using SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages;
using SyleRo.Seldavex.Core.Logging;
using SyleRo.Seldavex.Core.Meta.N3;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.BinaryStorages
{
    public class BinaryMetaStore : IBinaryMetaStore
    {
        private readonly Logging _logging;
        private string _baseDir;

        private string BaseDir
        {
            get { return _baseDir; }
            set { _baseDir = value; }
        }

        /// <summary>
        /// Creating the folder here lets every later read and write assume that it exists.
        /// </summary>
        public BinaryMetaStore(string baseDir)
        {
            _logging = new Logging(GetType().Name);
            _logging.Log.Debug("BinaryMetaInformationStore initialized");
            BaseDir = baseDir;
            if (!Directory.Exists(BaseDir))
                Directory.CreateDirectory(BaseDir);
        }

        /// <summary>
        /// Reads all meta information for a certain file, stored in the BinaryMetaInformationStore
        /// </summary>
        /// <param name="fileName">Name of the file to read the information from</param>
        /// <returns>Returns all meta information for the given file as stmtId/stmtKvp pair</returns>
        public IDictionary<string, Triple> ReadMetaForFile(string fileName)
        {
            IMetaStorage store = new FileMetaStorage(GetMetaInformationStoreFilePath(fileName));

            return store.ReadAll();
        }

        public Triple ReadMetaForFile(string fileName, string statementId)
        {
            IMetaStorage store = new FileMetaStorage(GetMetaInformationStoreFilePath(fileName));

            return store.Read(statementId);
        }

        public bool DeleteMetaForFile(string fileName, string statementId)
        {
            IMetaStorage store = new FileMetaStorage(GetMetaInformationStoreFilePath(fileName));
            return store.Delete(statementId);
        }

        public bool DeleteAllMetaForFile(string fileName)
        {
            IMetaStorage store = new FileMetaStorage(GetMetaInformationStoreFilePath(fileName));
            return store.DeleteAll();
        }

        public void DeleteAllFiles()
        {
            var dirInfo = new DirectoryInfo(BaseDir);
            // Only files directly in BaseDir whose extension is exactly .meta are deleted;
            // subfolders and other files stay.
            foreach (FileInfo file in dirInfo.GetFiles().Where(fileInfo => fileInfo.Extension == ".meta"))
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Updates a certain statement with the given statement
        /// </summary>
        public bool UpdateMetaForFile(string fileName, string statementId, Triple statement)
        {
            IMetaStorage store = new FileMetaStorage(GetMetaInformationStoreFilePath(fileName));

            return store.Update(statementId, statement);
        }

        /// <summary>
        /// Returns the id the storage assigns to the new statement; BinaryMetaHandler puts this id
        /// into the Location header.
        /// </summary>
        public string CreateMetaForFile(string fileName, Triple statement)
        {
            IMetaStorage store = new FileMetaStorage(GetMetaInformationStoreFilePath(fileName));

            return store.Create(statement);
        }

        public bool ExistsMetaForFile(string fileName, string statementId)
        {
            IMetaStorage store = new FileMetaStorage(GetMetaInformationStoreFilePath(fileName));
            return store.Exists(statementId);
        }

        /// <summary>
        /// Builds BaseDir\fileName.meta and checks its normalised form; e.g. base C:\data with name
        /// ..\x resolves to C:\x.meta, which does not start with C:\data\, so an ArgumentException
        /// is thrown.
        /// </summary>
        private string GetMetaInformationStoreFilePath(string fileName)
        {
            string path = String.Format(@"{0}\{1}.meta", BaseDir, fileName);
            string baseFull = Path.GetFullPath(BaseDir);
            // The trailing separator stops a sibling folder such as C:\data2 from passing the
            // prefix test against C:\data.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("File name must refer to a file inside the meta store folder", "fileName");
            // The unnormalised path is returned, not the full path that was used for the check.
            return path;
        }
    }
}
