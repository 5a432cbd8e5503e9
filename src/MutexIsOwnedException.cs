/*
 * Exception signalling that another instance of the application is running; only the constructor
 * taking an inner exception sets that message, and the parameterless one keeps the default.
 */
using System;
using System.Runtime.Serialization;

namespace OrionIntegration
{
    [Serializable]
    public class MutexIsOwnedException : Exception
    {
        public MutexIsOwnedException()
        {
        }

        public MutexIsOwnedException(Exception innerException)
            : base("Another instance of application is running!", innerException)
        {
        }

        protected MutexIsOwnedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
