/*
 * Reads embedded JPEG metadata through WPF's BitmapFrame and returns it as a flat string
 * dictionary whose keys are all ones that MetaDataMapper turns into ontology attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.FileMetaDataReader
{
    public class ImageMetaDataReader : IFileMetaDataReader
    {
        public bool CanReadFileMeta(IWebOperationContext context)
        {
            // Matches by substring, so a content type with parameters appended still qualifies;
            // the comparison is case-sensitive.
            if (context.IncomingRequest.ContentType.Contains("image/jpeg")) return true;

            return false;
        }

        public IDictionary<string, string> ReadFileMeta(MemoryStream file)
        {
            try
            {
                var frame = BitmapFrame.Create(file);

                var metadata = (BitmapMetadata) frame.Metadata;
                IDictionary<string, string> dict = ExtractImageMetaData(metadata);
                return dict;
            }
            catch (NotSupportedException) //File has no metadata
            {
                // Metadata the codec cannot supply raises NotSupportedException, which is turned
                // into an empty dictionary instead of an error.
                return new Dictionary<string, string>();
            }
        }

        private static IDictionary<string, string> ExtractImageMetaData(BitmapMetadata metadata)
        {
            
            IDictionary<string, string> data = new Dictionary<string, string>();
            // Null metadata yields an empty dictionary.
            if (metadata != null)
            {
                if (metadata.Author != null && metadata.Author.Count > 0)
                {
                    // Multiple authors are concatenated, each followed by a bar; e.g. A and B give
                    // A|B|.
                    var author = metadata.Author.Aggregate(String.Empty, 
                        (current, author1) => current + (author1 + "|"));
                    data.Add("Author", author);
                }
                    
                if (metadata.Title != null)
                    data.Add("Title", metadata.Title);
                if (metadata.Subject != null)
                    data.Add("Subject", metadata.Subject);
                if (metadata.Comment != null)
                    data.Add("Comment", metadata.Comment);
                if (metadata.Copyright != null)
                    data.Add("Copyright", metadata.Copyright);
                if (metadata.DateTaken != null)
                    data.Add("DateTaken", metadata.DateTaken);
                if (metadata.CameraModel != null)
                    data.Add("CameraModel", metadata.CameraModel);
                if (metadata.ApplicationName != null)
                    data.Add("ApplicationName", metadata.ApplicationName);
                if (metadata.CameraManufacturer != null)
                    data.Add("CameraManufacturer", metadata.CameraManufacturer);
                // Rating is added unconditionally once metadata exists, so a result from non-null
                // metadata always contains at least this key.
                data.Add("Rating", metadata.Rating.ToString());

                if (metadata.Keywords != null && metadata.Keywords.Count > 0)
                {
                    // Keywords use the same bar-terminated join as the authors.
                    var keywords = metadata.Keywords.Aggregate(String.Empty,
                        (current, key) => current + (key + "|"));
                    data.Add("Keywords", keywords);
                }
            }
            
            return data;
        }
    }
}
