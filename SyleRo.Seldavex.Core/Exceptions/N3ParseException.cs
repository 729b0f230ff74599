/*
 * An exception that carries only a message, for a failed N3 parse.
 */
using System;

namespace SyleRo.Seldavex.Core.Exceptions
{
    public class N3ParseException : Exception
    {
        public N3ParseException(string msg) : base(msg)
        {
        }
    }
}
