/*
 * Creates and fetches links through the Avail API as the current signed-in identity. On an
 * AvailWebException it logs the error and returns an empty URL or a null link.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Clients;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services
{
    public class LinkService : AServiceBase, ILinkService
    {
        public LinkService(ILoginService loginService) : base(loginService)
        {
        }

        /// <summary>
        /// Only AvailWebException is caught here, so any other exception reaches the caller.
        /// LinkNavigationService.Get catches those.
        /// </summary>
        public async Task<string> CreateLinkAsync(ILink link, CancellationToken ct = default)
        {
            string url = string.Empty;
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
                url = await client.Links.CreateLinkAsync(link, ct);

            }
            catch (Avail.WebAPI.SDK.Exceptions.AvailWebException ex)
            {
                LogAvailWebException(ex);
            }
            return url;
        }

        /// <summary>
        /// Returns null when the Avail call fails with an AvailWebException.
        /// </summary>
        public async Task<ILink> GetLinkAsync(string id, CancellationToken ct = default)
        {
            ILink link = null;
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
                link = await client.Links.GetLinkAsync(id, ct);   
            }
            catch (Avail.WebAPI.SDK.Exceptions.AvailWebException ex)
            {
                LogAvailWebException(ex);
            }
            return link;
        }
    }
}
