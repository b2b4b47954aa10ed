/*
 * Builds an authorization service from the given login and channel services and runs its Init step
 * before returning it, so callers always receive an initialized instance.
 */
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;

namespace Hydrogen.Net.Services.Factories
{
    public class AuthorizationServiceFactory
    {

        public static IAuthorizationService GetAuthorizationService(ILoginService loginService, IChannelService channelService)
        {
            AuthorizationService authService = new AuthorizationService(loginService, channelService);
            authService.Init();
            return authService;
        }

        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
    }
}
