/*
 * Exception that carries an integer native error code alongside the message, set to 0 when none is
 * given.
 */
using System;
using System.Runtime.Serialization;

namespace Hydrogen.Net.Exceptions
{
    [Serializable]
    public sealed class PluginException : Exception
    {
        public int NativeErrorCode { get; set; }

        public PluginException()
        {
            NativeErrorCode = 0;
        }

        /// <summary>
        /// The optional code lets a caller record a nonzero native error, e.g. new
        /// PluginException("failed", 5) sets NativeErrorCode to 5.
        /// </summary>
        public PluginException(string message, int nativeErrorCode = 0) : base(message)
        {
            NativeErrorCode = nativeErrorCode;
        }

        public PluginException(string message, Exception innerException, int nativeErrorCode = 0) : base(message, innerException)
        {
            NativeErrorCode = nativeErrorCode;
        }

        private PluginException(SerializationInfo serializationInfo,
            StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
