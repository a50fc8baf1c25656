/*
 * Exception raised when the server's version is not supported; it carries the minimum supported
 * version alongside the message and an optional inner exception. It is marked serializable and
 * provides the protected serialization constructor that the base Exception pattern expects.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ManicTime.Client.ServerCommunication.V3
{
    [Serializable]
    public class ServerVersionNotSupportedException : Exception
    {
        /// <summary>
        /// Delegates to the three-argument constructor with a null inner exception.
        /// </summary>
        public ServerVersionNotSupportedException(string message, Version minSupportedVersion)
            : this(message, minSupportedVersion, null)
        {
        }

        public ServerVersionNotSupportedException(string message, Version minSupportedVersion, Exception inner)
            : base(message, inner)
        {
            this.MinSupportedVersion = minSupportedVersion;
        }

        protected ServerVersionNotSupportedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Set only by the public constructors; the serialization constructor does not assign it.
        /// </summary>
        public Version MinSupportedVersion { get; private set; }
    }
}
