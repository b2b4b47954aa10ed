/*
 * Reads channels from the server and attaches the signed-in user's claims to each before caching
 * it in MemoryCache.Channels. Each call builds a fresh AvailClient from the sign-in service and
 * the current credentials, so it follows the latest sign-in. Server errors (AvailWebException) are
 * logged and turned into a neutral result: null, a partial list, 0 or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Exceptions;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Interfaces.Strategies;
using Hydrogen.Net.Cache;
using Hydrogen.Net.Strategies;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Channels from the server with the signed-in user's claims on them; every channel read is
    /// kept in MemoryCache.Channels.
    /// </summary>
    public class ChannelService : AServiceBase, IChannelService
    {
        public ChannelService(ILoginService loginService) : base(loginService)
        {
        }

        public async Task<IChannel> GetChannelAsync(Guid id)
        {
            try
            {
                var client = CreateClient();
                // The channel is fetched first, then a second request loads its claims; a failure
                // in either gives null.
                return await LoadClaimsAsync(client, await client.Channels.GetChannelAsync(id));
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
                return null;
            }
        }

        /// <summary>
        /// The channels the user may add content to (a Channel.{0}.IndexContent permission).
        /// </summary>
        public async Task<IEnumerable<IChannel>> GetAllWriteAsync()
        {
            var channels = new List<IChannel>();
            try
            {
                var client = CreateClient();
                foreach (var channel in await client.Channels.GetChannelsAsync())
                {
                    // Claims are loaded one channel at a time, with one request each. If a request
                    // fails, the channels already loaded are still filtered and returned.
                    channels.Add(await LoadClaimsAsync(client, channel));
                }
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }

            // Only channels where that claim reads true are kept. The filter runs after the try,
            // so it also applies to a partly filled list.
            return channels.Where(c => c.GetObject<bool>("Channel.{0}.IndexContent")).ToList();
        }

        public async Task<int> GetContentCount(IChannel channel)
        {
            try
            {
                return await CreateClient().Channels.GetContentCountAsync(channel.Id);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
                // A server error gives 0, the same as a channel with no content.
                return 0;
            }
        }

        /// <summary>
        /// Sends one batch of content to the channel; true when the server stored it.
        /// </summary>
        public async Task<bool> AddContentAsync(IIndexChannel channel, IIndexContent[] content, CancellationToken ct)
        {
            try
            {
                return await CreateClient().Channels.AddContentAsync(channel, content, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
                return false;
            }
        }

        /// <summary>
        /// Web previews first, then an image beside the file, then the shell's thumbnail.
        /// </summary>
        public IThumbnailProvider BuildThumbnailChain()
        {
            return new CustomWebThumbnailProvider(this, new CustomImageThumbnailProvider(this, new ShellThumbnailProvider(this)));
        }

        private AvailClient CreateClient()
        {
            // The identity is read from ApplicationContext on every call, not stored in the
            // service.
            return new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
        }

        private async Task<IChannel> LoadClaimsAsync(AvailClient client, IChannel channel)
        {
            channel.Claims = (await client.Channels.GetClaimsAsync(channel)).Claims.ToList();
            // The cache entry is keyed by the id's string form and set after the claims are
            // assigned, so the cached channel carries them.
            MemoryCache.Channels.Set(channel.Id.ToString(), channel);
            return channel;
        }
    }
}
