/*
 * Fetches a channel's key card layouts from the Avail API as the signed-in identity. It then links
 * each card back to the layout that holds it.
 */
using Avail.WebAPI.SDK.Clients;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Hydrogen.Net.Services
{ 
    internal class KeyCardsService : AServiceBase, IKeyCardsService
    {
        public KeyCardsService(ILoginService loginService):base(loginService)
        {

        }

        /// <summary>
        /// If the API call fails, the empty list created first is returned. Errors are logged, not
        /// thrown.
        /// </summary>
        public async Task<IEnumerable<KeyCardLayout>> GetLayoutsByChannel(Guid channelId, CancellationToken ct = default)
        {
            List<KeyCardLayout> layouts = new List<KeyCardLayout>();

            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
                layouts = await client.KeyCards.GetByChannelIdAsync(channelId, ct);

                // Every card in every layout gets its Parent set to the layout that contains it,
                // so code holding a card can reach its layout.
                foreach(var layout in layouts)
                {
                    foreach(var card in layout.KeyCards)
                    {
                         card.Parent = layout;
                    }
                }
            }
            catch (Avail.WebAPI.SDK.Exceptions.AvailWebException ex)
            {
                LogAvailWebException(ex);
            }
            catch (Exception ex)
            {
                LOG.Error(ex);
            }


            return layouts;
        }
    }
}
