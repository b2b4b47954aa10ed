/*
 * Keeps one process-wide principal whose identity can be swapped at sign-in or sign-out while
 * callers keep holding the same object.
 */
using System.Security.Claims;
using System.Security.Principal;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// The thread principal of the application; it answers for whichever identity signed in last.
    /// </summary>
    public sealed class CurrentPrincipalFacade : IPrincipal
    {
        private static readonly IIdentity ANONYMOUS = new ClaimsIdentity();

        /// <summary>
        /// Volatile, so a swap made on one thread is read by other threads without locking.
        /// </summary>
        private volatile IIdentity mIdentity = ANONYMOUS;

        private CurrentPrincipalFacade()
        {
        }

        public static CurrentPrincipalFacade Instance { get; } = new CurrentPrincipalFacade();

        public IIdentity Identity => mIdentity;

        public bool IsInRole(string role)
        {
            var identity = mIdentity as ClaimsIdentity;
            return identity != null && identity.HasClaim(identity.RoleClaimType, role);
        }

        public void SetIdentity(ILocalCredentials credentials)
        {
            // Null credentials, or credentials with no claims identity, fall back to the empty
            // anonymous identity.
            mIdentity = credentials?.ClaimsIdentity ?? ANONYMOUS;
        }
    }
}
