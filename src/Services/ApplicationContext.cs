using System.Collections.Generic;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Process-wide state of the signed-in session, set by the sign-in services.
    /// </summary>
    public static class ApplicationContext
    {
        /// <summary>
        /// The signed-in user; before the first sign-in an empty set of credentials (no token).
        /// </summary>
        public static ILocalCredentials LocalCredentials { get; set; } = new LocalCredentials();

        public static string IdToken { get; set; }

        /// <summary>
        /// The server's application configuration, loaded after a non-anonymous sign-in.
        /// </summary>
        public static ApplicationConfiguration Configurations { get; set; }

        public static List<IFlagConfiguration> FlagConfigurations { get; set; }
    }
}
