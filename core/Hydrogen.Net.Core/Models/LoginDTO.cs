using System;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Login request: the instance and user ids, plus the user's credentials for a password login.
    /// </summary>
    public class LoginDTO
    {
        public Guid InstanceId { get; set; }

        public Guid? AvailUserId { get; set; }

        public Credentials Credentials { get; set; }
    }

    /// <summary>
    /// E-mail and password of a password login (lower-case names as sent to the server).
    /// </summary>
    public class Credentials
    {
        public string email { get; set; }

        public string password { get; set; }
    }

    /// <summary>
    /// Refresh request of a signed-in user.
    /// </summary>
    public class RefreshLoginDTO
    {
        public Guid? AvailUserId { get; set; }

        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Login or refresh request with a token of an external sign-in provider.
    /// </summary>
    public class SSOLoginDTO
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public Guid? AvailUserId { get; set; }

        public string Authority { get; set; }

        public string IdpId { get; set; }
    }
}
