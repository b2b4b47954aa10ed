/*
 * Authorization outcome in which success is encoded as error code E0000000. Result is true only
 * when ErrorCode equals that string. The parameterless constructor produces a success with no
 * alert and an empty message.
 */
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Authorizations
{
    class AuthorizationResult : IAuthorizationResult
    {
        public AlertTypes AlertType { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }

        public bool Result => string.Compare("E0000000", ErrorCode) == 0;

        public AuthorizationResult() : this("E0000000")
        {
        }

        public AuthorizationResult(string errorCode)
        {
            AlertType = AlertTypes.none;
            Message = string.Empty;
            ErrorCode = errorCode;
        }
    }
}
