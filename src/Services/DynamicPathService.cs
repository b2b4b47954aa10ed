/*
 * Wraps the Avail dynamic-path API: reading path configurations, reading paths and adding paths.
 * Each call builds a new AvailClient from the login service and the current ClaimsIdentity in
 * ApplicationContext. No exception reaches the caller, including cancellation through ct. Avail
 * web errors go to LogAvailWebException and all others to LOG, and the two reads then return an
 * empty list instead of null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Clients;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services
{
    public class DynamicPathService : AServiceBase, IDynamicPathService
    {
        public DynamicPathService(ILoginService loginService) : base(loginService)
        {
        }

        /// <summary>
        /// The SDK results are cast element by element to the interface. An element that does not
        /// implement it throws InvalidCastException, which is caught and results in an empty list.
        /// </summary>
        public async Task<IList<IDynamicPathConfig>> GetDynamicPathConfigAsync(CancellationToken ct = default)
        {
            IList<IDynamicPathConfig> dynamicPathConfig = null;
        
            try
            {
                // Calls are made as the currently signed-in identity. If
                // ApplicationContext.LocalCredentials is null, the exception is caught below like
                // any other.
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
                var results = await client.DynamicPaths.GetDynamicPathConfigAsync(ct);
                dynamicPathConfig = new List<IDynamicPathConfig>(results.Cast<IDynamicPathConfig>());
            }
            catch (Avail.WebAPI.SDK.Exceptions.AvailWebException ex)
            {
                LogAvailWebException(ex);
            }
            catch (System.Exception ex)
            {
                LOG.Error(ex);
            }

            return dynamicPathConfig ?? new List<IDynamicPathConfig>();
        }
        
        /// <summary>
        /// Returns nothing and lets no exception out, so a failed add is visible only in the log.
        /// </summary>
        public async Task AddDynamicPathsAsync(IList<IDynamicPath> dynamicPaths, CancellationToken ct = default)
        {
            try
            {
           var client = new AvailClient(
                    AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
                await client.DynamicPaths.AddDynamicPathsAsync(dynamicPaths, ct);
            }
            catch (Avail.WebAPI.SDK.Exceptions.AvailWebException ex)
            {
                LogAvailWebException(ex);
            }
            catch (System.Exception ex)
            {
                LOG.Error(ex);
            }
        }
        
        
        public async Task<IList<IDynamicPath>> GetDynamicPathsAsync(CancellationToken ct = default)
        {
            IList<IDynamicPath> dynamicPaths = null;
        
            try
            {
                var client = new AvailClient(AuthenticationService,
                    ApplicationContext.LocalCredentials.ClaimsIdentity);
                var results = await client.DynamicPaths.GetDynamicPathsAsync(ct);
                dynamicPaths = new List<IDynamicPath>(results.Cast<IDynamicPath>());
            }
            catch (Avail.WebAPI.SDK.Exceptions.AvailWebException ex)
            {
                LogAvailWebException(ex);
            }
            catch (System.Exception ex)
            {
                LOG.Error(ex);
            }

            // An empty list here means either that there are no paths or that the call failed;
            // callers cannot tell these apart.
            return dynamicPaths ?? new List<IDynamicPath>();
        }
    }
}
