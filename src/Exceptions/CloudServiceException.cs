/*
 * Gives cloud service failures their own exception type, so callers can catch them apart from
 * other exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace Hydrogen.Net.Exceptions
{
    [Serializable]
    public sealed class CloudServiceException : Exception
    {
        public CloudServiceException()
        {
        }

        public CloudServiceException(string message) : base(message)
        {
        }

        public CloudServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization uses this to rebuild the exception from stored data.
        /// </summary>
        private CloudServiceException(SerializationInfo serializationInfo,
            StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
