/*
 * Thrown by BaseInitializationDataSpaceEngine when no engine is given and the default registry
 * entry is null.
 */
using System;

namespace SyleRo.Seldavex.Core.Exceptions
{
    public class NoDataSpaceEngineSpecifiedException : Exception
    {
        public NoDataSpaceEngineSpecifiedException(string msg) : base(msg)
        {
        }
    }
}
