namespace SyleRo.Seldavex.Core.Exceptions
{
    using System;

    /// <summary>
    /// Message-only exception for a container that does not exist.
    /// </summary>
    public class NoSuchContainerException : Exception
    {
        public NoSuchContainerException(string msg) : base(msg)
        {
        }
    }
}
