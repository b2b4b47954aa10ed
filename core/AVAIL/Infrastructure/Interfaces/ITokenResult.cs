using System.Security.Claims;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Tokens returned by a sign-in or refresh.
    /// </summary>
    public interface ITokenResult
    {
        string AccessToken { get; }

        string RefreshToken { get; }

        string IdentityToken { get; }

        bool IsError { get; }

        string Error { get; }

        ClaimsPrincipal User { get; }
    }
}
