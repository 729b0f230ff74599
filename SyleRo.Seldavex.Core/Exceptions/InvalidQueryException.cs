namespace SyleRo.Seldavex.Core.Exceptions
{
    using System;

    /// <summary>
    /// Message-only exception for a query that cannot be evaluated.
    /// </summary>
    public class InvalidQueryException : Exception
    {
        public InvalidQueryException(string msg) : base(msg)
        {
        }
    }
}
