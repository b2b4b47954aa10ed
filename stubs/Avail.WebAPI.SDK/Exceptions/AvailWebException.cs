// Stand-in for the content server's client library (Avail.WebAPI.SDK): the error a refused server call throws.
using System;
using System.Net;
using Avail.WebAPI.SDK.Enumerations;

namespace Avail.WebAPI.SDK.Exceptions
{
    /// <summary>
    /// Thrown when the server answers a call with an HTTP status other than success (404 for an
    /// unknown id, 403 for a resource the user may not use, 405 for a call the server does not
    /// serve, 204 for an empty answer where the caller expects content ...).
    /// </summary>
    [Serializable]
    public class AvailWebException : Exception
    {
        public AvailWebException(HttpStatusCode statusCode, string statusDescription, string message = null,
            ResponseStatus responseStatus = ResponseStatus.Completed)
            : base(message ?? string.Format("{0} ({1}): {2}", (int)statusCode, statusCode, statusDescription))
        {
            StatusCode = statusCode;
            StatusDescription = statusDescription;
            ResponseStatus = responseStatus;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string StatusDescription { get; private set; }

        public ResponseStatus ResponseStatus { get; private set; }
    }
}
