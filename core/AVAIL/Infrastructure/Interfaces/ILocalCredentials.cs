using System;
using System.Security.Claims;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// The signed-in (or anonymous) user: the server's claims and the values read from them.
    /// </summary>
    public interface ILocalCredentials
    {
        ClaimsIdentity ClaimsIdentity { get; }

        Guid? AvailUserId { get; }

        Guid? AccountId { get; }

        Guid InstanceId { get; }

        Guid NamespaceId { get; }

        Guid? PriravioUserId { get; }

        string Email { get; set; }

        string DisplayName { get; }

        string AccessToken { get; set; }

        string RefreshToken { get; set; }

        DateTime Expiry { get; }

        bool IsAnonymous { get; }

        bool IsAuthenticated { get; }

        bool IsLicensed { get; }

        bool IsPersistingLogin { get; }

        /// <summary>
        /// The value of the first claim of type <paramref name="key"/> converted to
        /// <typeparamref name="T"/>; default(T) when there is no such claim.
        /// </summary>
        T GetObject<T>(string key);
    }
}
