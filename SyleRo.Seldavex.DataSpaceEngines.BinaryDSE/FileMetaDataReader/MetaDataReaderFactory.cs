/*
 * Picks a metadata reader for a request by asking each candidate in turn (MP3, then image, then
 * PDF) whether it can read the request; returns null if none can.
 */
using System.Collections.Generic;
using System.Linq;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.FileMetaDataReader
{
    public class MetaDataReaderFactory
    {
        public IFileMetaDataReader GetReader(IWebOperationContext context)
        {
            // The readers are built anew on each call.
            var readers = new List<IFileMetaDataReader>
                              {
                                  new Mp3MetaDataReader(),
                                  new ImageMetaDataReader(),
                                  new PdfMetaDataReader()
                              };
            return readers.FirstOrDefault(reader => reader.CanReadFileMeta(context));
        }
    }
}
