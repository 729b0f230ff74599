/*
 * Thrown by the request parsers. Create catches it and turns it into a bad-request response.
 */
namespace SyleRo.Seldavex.Core.Exceptions
{
    using System;

    public class SeldavexRequestParseException : Exception
    {
        public SeldavexRequestParseException(string msg) : base(msg)
        {
        }
    }
}
