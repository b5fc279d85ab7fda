/*
 * Raised by the Retry helpers once every attempt has failed, with the last retryable error as the
 * inner exception; the protected constructor supports runtime serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Nordetra.Data
{
    public class RetriesExceededException : Exception
    {
        public RetriesExceededException()
        {
        }

        public RetriesExceededException(string message)
            : base(message)
        {
        }

        public RetriesExceededException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected RetriesExceededException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
