/*
 * Extracts ID3v1 tag fields from the last 128 bytes of an MP3 held in memory, keeps only printable
 * ASCII in each field and resolves the genre byte to a name through an XML genre list read from
 * disk on each lookup. A block without the TAG marker yields an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SyleRo.Seldavex.Core.Web.Interfaces;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.FileMetaDataReader
{
    public class Mp3MetaDataReader : IFileMetaDataReader
    {

        public bool CanReadFileMeta(IWebOperationContext context)
        {
            // Substring match on the content type; the comparison is case-sensitive.
            return context.IncomingRequest.ContentType.Contains("audio/mpeg");
        }

        public IDictionary<string, string> ReadFileMeta(MemoryStream file)
        {
            var tag = GetMp3TagBytes(file);
            IDictionary<string, string> dict = ExtractMp3MetaData(tag);
            return dict;
        }

        /// <summary>
        /// Positions the stream 128 bytes before its end and reads the tag block; the stream must
        /// hold at least 128 bytes, because a negative Position is rejected.
        /// </summary>
        private static byte[] GetMp3TagBytes(MemoryStream stream)
        {
            // Read the tag from the mp3 file
            stream.Position = stream.Length - 128;
            byte[] data = new byte[128];
            int count = stream.Read(data, 0, 128);
            // After the first read the stream is at its end, so the next read returns 0 and the
            // loop stops without changing data.
            while (count > 0)
            {
                //End of stream
                count = stream.Read(data, 0, 128);
            }
            return data;
        }

        private static IDictionary<string, string> ExtractMp3MetaData(byte[] data)
        {
            IDictionary<string, string> dict = new Dictionary<string, string>();
            // ID3v1 layout: TAG in 3 bytes, then title, artist and album at offsets 3, 33 and 63
            // (30 bytes each), year in 4 bytes at 93, comment in 30 bytes at 97, and the genre
            // byte at 127.
            string tagIdentifier = GetPrintableCharacters(data, 0, 3);
            if (tagIdentifier.Equals("TAG"))
            {
                //If the mp3 has a ID3 tag
                string title = GetPrintableCharacters(data, 3, 30);
                dict.Add("Title", title);
                string artist = GetPrintableCharacters(data, 33, 30);
                dict.Add("Artist", artist);
                string album = GetPrintableCharacters(data, 63, 30);
                dict.Add("Album", album);
                string year = GetPrintableCharacters(data, 93, 4);
                dict.Add("Year", year);
                string comment = GetPrintableCharacters(data, 97, 30);
                dict.Add("Comment", comment);
                int genreId = data[127];
                dict.Add("Genre", GetGenreNameById(genreId));
            }
            return dict;
        }

        private static string GetPrintableCharacters(byte[] data, int offset, int length)
        {
            string tmpResult = string.Empty;
            var encoding = new ASCIIEncoding();
            for (int i = offset; i < offset + length; ++i)
            {
                // Bytes 32 to 126 are kept and all others dropped, so NUL padding disappears; e.g.
                // Song followed by 26 zero bytes gives Song.
                if (data[i] > 31 && data[i] < 127)
                    tmpResult += encoding.GetString(data, i, 1);
            }
            return tmpResult;
        }

        private static string GetGenreNameById(int id)
        {
            // Get the xml file containing the list of genres; it is closed once read
            byte[] streamBytes;
            // The relative path is resolved against the process's current directory, so the lookup
            // depends on where the host is started.
            using (var fs = new FileStream(@"..\..\..\BinaryDSE\FileMetaDataReader\GenreList.xml", FileMode.Open, FileAccess.Read))
            {
                streamBytes = new byte[fs.Length];
                fs.Read(streamBytes, 0, Convert.ToInt32(fs.Length));
            }
            var tmpList = XElement.Load(new MemoryStream(streamBytes));

            var genreName = tmpList.Descendants("genre").Select(
                genre => new {genre, idAttribute = genre.Attribute("id")}
                ).Where(
                    t => t.idAttribute != null && t.idAttribute.Value.Equals(id.ToString())
                        ).Select(t => t.genre.Value).ToList();

            // Exactly one genre element whose id attribute equals the number must match; no match
            // or several matches give Unknown.
            if (genreName.Count == 1)
                return genreName.First();
            return "Unknown";
        }
    }
}
