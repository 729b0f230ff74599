using System.Collections.Generic;
using System.IO;
using iTextSharp.text.exceptions;
using iTextSharp.text.pdf;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.FileMetaDataReader
{
    public class PdfMetaDataReader : IFileMetaDataReader
    {

        public bool CanReadFileMeta(IWebOperationContext context)
        {
            // A substring match, so content types carrying parameters such as a charset still
            // count as PDF.
            if (context.IncomingRequest.ContentType.Contains("application/pdf"))
                return true;
            return false;
        }

        public IDictionary<string, string> ReadFileMeta(MemoryStream file)
        {
            try
            {
                // The stream is handed to iTextSharp as is; its position should be at the start
                // for parsing to succeed.
                var reader = new PdfReader(file);
                IDictionary<string, string> info = reader.Info;
                reader.Close();
                return info;
            }
            catch (IOException)
            {
                // iTextSharp reports a body that is no PDF at all as a plain IOException, of which
                // InvalidPdfException is one kind.
                // A stream that is not a valid PDF yields an empty dictionary instead of an error.
                return new Dictionary<string, string>();
            }
            
        }
    }
}
