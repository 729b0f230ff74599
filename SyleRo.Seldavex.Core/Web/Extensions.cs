using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace SyleRo.Seldavex.Core.Web
{
    public static class Extensions
    {
        public static bool IsEmpty(this string s)
        {
            // null, "" and whitespace-only strings all count as empty.
            if (s == null) return true;
            return s.Trim() == string.Empty;
        }

        public static bool IsSameText(this string s, string content)
        {
            // A trimmed, case-insensitive comparison; a null content returns false, and s must not
            // be null.
            return content != null && s.Trim().ToLower().Equals(content.Trim().ToLower());
        }

        public static string ToW3CDtf(this DateTime dateTime)
        {
            var timeZone = TimeZone.CurrentTimeZone;
            TimeSpan offset = timeZone.GetUtcOffset(dateTime);
            // Only tenths of a second are kept. A time of 14:05:09.750 at UTC+2 gives
            // "T14:05:09.7+02:00", and an offset of -3:30 gives "-03:30" because both parts are
            // taken as absolute values.
            string date = string.Format("{0:0000}-{1:00}-{2:00}T{3:00}:{4:00}:{5:00}.{6}{7}{8:00}:{9:00}", dateTime.Year,
                                        dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second,
                                        dateTime.Millisecond/100, offset >= TimeSpan.Zero ? "+" : "-", Math.Abs(offset.Hours),
                                        Math.Abs(offset.Minutes));

            return date;
        }

        /// <summary>
        /// Reads fixed character positions, so input must follow the ToW3CDtf layout. The trailing
        /// offset is taken off, so the result is the same instant in UTC, with Kind Utc.
        /// </summary>
        public static DateTime FromW3CDtf(this DateTime dateTime, string w3CDtf)
        {
            // Year at index 0, month at 5, day at 8, hour at 11, minute at 14, second at 17,
            // tenths at 20, sign at 21, offset hours at 22 and offset minutes at 25.
            var date = new DateTime(int.Parse(w3CDtf.Substring(0, 4)), int.Parse(w3CDtf.Substring(5, 2)),
                                    int.Parse(w3CDtf.Substring(8, 2)), int.Parse(w3CDtf.Substring(11, 2)),
                                    int.Parse(w3CDtf.Substring(14, 2)), int.Parse(w3CDtf.Substring(17, 2)),
                                    int.Parse(w3CDtf.Substring(20, 1))*100, DateTimeKind.Utc);
            var offset = new TimeSpan(int.Parse(w3CDtf.Substring(22, 2)), int.Parse(w3CDtf.Substring(25, 2)), 0);
            // "+02:00" subtracts two hours, so 14:05 becomes 12:05 UTC; "-" adds the offset
            // instead.
            return w3CDtf[21] == '-' ? date + offset : date - offset;
        }

        public static Stream ToXmlStream(this XElement xElement)
        {
            // Encodes the element's text as UTF-8 with no XML declaration, in a new stream at
            // position 0.
            byte[] byteArray = Encoding.UTF8.GetBytes(xElement.ToString());
            return new MemoryStream(byteArray);
        }

    }
}
