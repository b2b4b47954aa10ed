using System;

namespace AVAIL.Infrastructure.Exceptions
{
    /// <summary>
    /// Thrown when the server refuses the given credentials. <see cref="CallStatusMessage"/> is the
    /// text shown to the user for the failed call.
    /// </summary>
    [Serializable]
    public class UnauthorizedException : Exception
    {
        public string CallStatusMessage { get; private set; }

        public UnauthorizedException(string callStatusMessage)
            : base(callStatusMessage)
        {
            CallStatusMessage = callStatusMessage;
        }

        public UnauthorizedException(string callStatusMessage, Exception innerException)
            : base(callStatusMessage, innerException)
        {
            CallStatusMessage = callStatusMessage;
        }
    }
}
