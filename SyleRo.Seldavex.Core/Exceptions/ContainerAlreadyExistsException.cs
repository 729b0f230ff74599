/*
 * An exception that carries only a message, for a container that already exists.
 */
namespace SyleRo.Seldavex.Core.Exceptions
{
    using System;

    public class ContainerAlreadyExistsException : Exception
    {
        public ContainerAlreadyExistsException(string msg) : base(msg)
        {
        }
    }
}
