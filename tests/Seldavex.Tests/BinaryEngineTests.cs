/*
 * Drives the binary file engine end to end over HTTP against the shared hosted service. Each test
 * creates a fresh store and posts files to it, then checks the Atom feed, the file bodies, and
 * which status codes item paths and store paths give. It also checks each file's meta document,
 * reached by appending /meta to the file's Location. Mp3 and Pdf build small byte images in
 * memory, so the engine has real tag and info data to read. The same builders without that data
 * show that storing a file does not depend on reading its meta.
 */
using System.Linq;
using System.Text;
using Xunit;
using static Seldavex.Tests.ServiceHostFixture;

namespace Seldavex.Tests
{
    [Collection("service")]
    public class BinaryEngineTests
    {
        /// <summary>
        /// A uniquely titled store per test keeps tests apart, since stores outlive the run;
        /// CreateResource already fails the test unless creation answers 201.
        /// </summary>
        private static string NewStore()
        {
            var name = NewName("files");
            CreateResource(name, Engine("BinaryDataSpaceEngine"));
            return name;
        }

        /// <summary>
        /// Pads text with zero bytes to a fixed-width field, e.g. "Song" in 30 bytes is 4 letters
        /// then 26 zeros; text longer than length makes CopyTo throw.
        /// </summary>
        private static byte[] Field(string text, int length)
        {
            var bytes = new byte[length];
            Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Untagged, the file is 200 zero bytes. Tagged, a 128-byte ID3v1 block is appended: 3 for
        /// TAG, 30 each for title, artist and album, 4 for the year, 30 for the comment and 1 genre
        /// byte, giving 328 bytes with the tag in the last 128, where ID3v1 readers look for it.
        /// </summary>
        private static byte[] Mp3(bool tagged)
        {
            var audio = new byte[200];
            if (!tagged)
                return audio;
            var tag = new[] { Encoding.ASCII.GetBytes("TAG"), Field("Song", 30), Field("Singer", 30), Field("Album", 30), Encoding.ASCII.GetBytes("1999"), Field("Fine", 30), new byte[] { 17 } };
            return audio.Concat(tag.SelectMany(b => b)).ToArray();
        }

        /// <summary>
        /// Builds a one-page PDF whose trailer points /Info at object 4, the dictionary holding the
        /// title and author that the meta test looks for.
        /// </summary>
        private static byte[] Pdf()
        {
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 99 99] >>", "<< /Title (Report) /Author (Jane Roe) >>" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            // Each entry records the builder length before its object is appended, which is its
            // byte offset because the text is ASCII; the first object starts at 9, right after the
            // 9-character header. ToList forces the lazy Select here, before the xref table is
            // appended, or the offsets would be measured too late.
            var offsets = objects.Select((o, i) => { var offset = pdf.Length; pdf.Append(i + 1).Append(" 0 obj\n").Append(o).Append("\nendobj\n"); return offset; }).ToList();
            var xref = pdf.Length;
            // The xref table has 5 entries, the free object 0 and the four objects, each offset
            // padded to 10 digits as in 0000000009, matching /Size 5 in the trailer.
            pdf.Append("xref\n0 5\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append("trailer\n<< /Size 5 /Root 1 0 R /Info 4 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        [Fact]
        public void FilesAreStoredListedReadReplacedAndDeleted()
        {
            var store = NewStore();
            // POST to the store adds a file under a server-chosen name, returned in Location.
            var posted = Send("POST", "/" + store, Encoding.UTF8.GetBytes("hello"), "text/plain");
            Assert.Equal(201, posted.Status);
            Assert.StartsWith(BaseUrl + "/" + store + "/", posted.Location);

            var feed = Send("GET", "/" + store);
            Assert.Equal("application/atom+xml", feed.ContentType);
            Assert.Contains("type=\"text/plain\" src=\"" + posted.Location + "\"", feed.Body);
            var file = Send("GET", posted.Location);
            Assert.Equal("hello", file.Body);
            Assert.Equal("text/plain", file.ContentType);

            // PUT to a named path creates (201) the first time and replaces (200) the second.
            Assert.Equal(201, Send("PUT", "/" + store + "/named.txt", "one", "text/plain").Status);
            Assert.Equal(200, Send("PUT", "/" + store + "/named.txt", "two", "text/plain").Status);
            Assert.Equal("two", Send("GET", "/" + store + "/named.txt").Body);
            // POST is for the store and PUT for a file path; the swapped cases answer 400.
            Assert.Equal(400, Send("POST", "/" + store + "/named.txt", "x", "text/plain").Status);
            Assert.Equal(400, Send("PUT", "/" + store, "x", "text/plain").Status);
            Assert.Equal(200, Send("DELETE", "/" + store + "/named.txt").Status);
            Assert.Equal(404, Send("GET", "/" + store + "/named.txt").Status);

            // Deleting the store also removes it from the lists document.
            Assert.Equal(200, Send("DELETE", "/" + store).Status);
            Assert.DoesNotContain(store, Send("GET", "/lists").Body);
        }

        [Fact]
        public void Mp3TagsAndPdfInfoBecomeFileMeta()
        {
            var store = NewStore();
            var song = Send("POST", "/" + store, Mp3(true), "audio/mpeg").Location;
            var songMeta = Send("GET", song + "/meta").Body;
            // Wrapping each value in > and < checks it is a whole element text, not part of a
            // longer string.
            foreach (var value in new[] { ">Song<", ">Singer<", ">Album<", ">1999<", ">Fine<", ">Rock<", ">audio/mpeg<" })
                Assert.Contains(value, songMeta);

            var report = Send("POST", "/" + store, Pdf(), "application/pdf").Location;
            var reportMeta = Send("GET", report + "/meta").Body;
            Assert.Contains(">Report</dc:title>", reportMeta);
            Assert.Contains(">Jane Roe<", reportMeta);
        }

        [Fact]
        public void FilesWithoutReadableMetaAreStoredWithoutIt()
        {
            var store = NewStore();
            // The content type claims PDF but the bytes are not one; the file is still stored,
            // with no title read from it.
            var notPdf = Send("POST", "/" + store, Encoding.UTF8.GetBytes("no pdf here"), "application/pdf");
            Assert.Equal(201, notPdf.Status);
            Assert.DoesNotContain("dc:title", Send("GET", notPdf.Location + "/meta").Body);
            var untagged = Send("POST", "/" + store, Mp3(false), "audio/mpeg");
            Assert.Equal(201, untagged.Status);
            Assert.DoesNotContain("dc:title", Send("GET", untagged.Location + "/meta").Body);
        }

        [Fact]
        public void FileMetaStatementsAreCreatedReadUpdatedAndDeleted()
        {
            var store = NewStore();
            var file = Send("POST", "/" + store, Encoding.UTF8.GetBytes("x"), "text/plain").Location;
            // A meta statement is one N3 triple about the file; its Location names the statement
            // under the file's meta path.
            var created = Send("POST", file + "/meta", "<" + file + "> <http://purl.org/dc/elements/1.1/rights> \"CC\" .");
            Assert.Equal(201, created.Status);
            Assert.StartsWith(file + "/meta/", created.Location);
            Assert.Contains("CC", Send("GET", created.Location).Body);
            Assert.Equal(200, Send("PUT", created.Location, "<" + file + "> <http://purl.org/dc/elements/1.1/rights> \"BY\" .").Status);
            Assert.Contains("BY", Send("GET", created.Location).Body);
            Assert.Equal(200, Send("DELETE", created.Location).Status);
            Assert.Equal(404, Send("GET", created.Location).Status);
            Assert.Equal(400, Send("POST", file + "/meta", "not n3 at all").Status);
        }
    }
}
