/*
 * Two exception types that add nothing to Exception but a distinct type to catch by; each takes
 * just a message.
 */
namespace SolviLix.Platform.Base.Types.Exceptions
{
    using System;

    public class SolviLixGeneralException : Exception
    {
        public SolviLixGeneralException(string message)
            : base(message)
        {
        }
    }

    public class SolviLixServiceNotFoundException : Exception
    {
        public SolviLixServiceNotFoundException(string message)
            : base(message)
        {
        }
    }
}
