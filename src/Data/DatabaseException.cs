using System;
using System.Runtime.Serialization;

namespace Nordetra.Data
{
    /// <summary>
    /// Wraps a database error, such as a SqlException, raised by a caller's data code; Retry
    /// retries a snapshot transaction when the inner exception is an update conflict.
    /// </summary>
    public class DatabaseException : Exception
    {
        public DatabaseException()
        {
        }

        public DatabaseException(string message)
            : base(message)
        {
        }

        public DatabaseException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected DatabaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
