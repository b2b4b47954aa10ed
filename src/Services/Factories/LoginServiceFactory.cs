/*
 * Chooses a login implementation and wraps it in a LoginServiceWorker. When an external login
 * service is configured, the version string it reports picks a type from a lookup table and an
 * instance is built by reflection. Otherwise a locally initialized AvailLoginService is used.
 * Exceptions are logged, not thrown, and the worker is returned either way.
 */
using System;
using System.Collections.Generic;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;

namespace Hydrogen.Net.Services.Factories
{
    public class LoginServiceFactory
    {
        /// <summary>
        /// Maps the reported version to a concrete type; ADFS3 and AZURE both map to
        /// AzureLoginService. Each type needs a public parameterless constructor for
        /// Activator.CreateInstance to work.
        /// </summary>
        private static readonly Dictionary<string, Type> ADFSLoginServices = new Dictionary<string, Type>
        {
            {"ADFS2", typeof(ADFS2LoginService)},
            {"ADFS3", typeof(AzureLoginService)},
            {"AZURE", typeof(AzureLoginService)},
            {"PING", typeof(PingFederatedLoginService)},
            {"OIDC", typeof(OIDCLoginService)}
        };

        public static ILoginService GetLoginService()
        {
            LoginServiceWorker loginService = new LoginServiceWorker();
            try
            {
                if (ExternalLoginService.IsConfigured())
                {
                    string version = ExternalLoginService.GetAdfsVersion();

                    // An unlisted version throws KeyNotFoundException. The catch below logs it,
                    // and the worker is returned without SetWorker having been called.
                    var serviceType = ADFSLoginServices[version];
                    var instance = (ILoginService)Activator.CreateInstance(serviceType);
                    loginService.SetWorker(instance);
                }
                else
                {
                    AvailLoginService ls = new AvailLoginService();
                    ls.Initialize();
                    loginService.SetWorker(ls);
                }
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
            }
            
            return loginService;
        }

        /// <summary>
        /// Builds and initializes an AvailLoginService directly without going through a worker. If
        /// construction or Initialize throws, the result is null.
        /// </summary>
        public static ILoginService GetLoginService(IProvider provider)
        {
            ILoginService loginService = null;
            try
            {
                AvailLoginService ls = new AvailLoginService();
                ls.Initialize();
                loginService = ls;
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
            }

            return loginService;
        }
        
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");
    }
}
