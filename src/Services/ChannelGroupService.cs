using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Clients;
using Avail.WebAPI.SDK.Exceptions;
using Hydrogen.Net.Core.Models.Channels;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Provides all service operations related to Channel Group management specific to Element Sync Application.
    /// The Channel Group service, requires an ILoginService that knows how to provide proper credentials.
    /// </summary>
    /// <seealso cref="AVAIL.Infrastructure.Interfaces.IChannelGroupService" />
    public class ChannelGroupService : AServiceBase, IChannelGroupService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelGroupService" /> class.
        /// </summary>
        /// <param name="loginService">The login service.</param>
        public ChannelGroupService(ILoginService loginService) : base(loginService)
        {
            
        }

        /// <summary>
        /// Gets the channel groups asynchronous.
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<ChannelGroup>> GetChannelGroupsAsync(CancellationToken ct = default(CancellationToken))
        {
            // Starts as an empty list so that any AvailWebException leaves the caller with an
            // empty, non-null sequence rather than null.
            IEnumerable<ChannelGroup> ret = new List<ChannelGroup>();

            try
            {
                // A new client is built per call from the current local claims identity, so each
                // request picks up whatever credentials are current at that moment.
                ret = await new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false).ChannelGroups.GetChannelGroupsAsync(ct);
            }
            catch (AvailWebException e)
            {
                // A MethodNotAllowed response is swallowed without logging; every other
                // AvailWebException is logged. In both cases the caller gets the empty list, never
                // an exception.
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the channel group asynchronous.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<ChannelGroup> GetChannelGroupAsync(Guid groupId, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                return await new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false).ChannelGroups.GetChannelGroupAsync(groupId, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
                // On any AvailWebException the caller receives null, so null means either a
                // service failure or a suppressed MethodNotAllowed; other exception types still
                // propagate.
                return null;
            }
        }

        /// <summary>
        /// Creates the channel group asynchronous.
        /// </summary>
        /// <param name="channelGroup">The channel group.</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<ChannelGroup> CreateChannelGroupAsync(ChannelGroup channelGroup, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // Returns the group as the service sends it back, which may differ from the
                // supplied instance; callers should use the returned object.
                return await new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false).ChannelGroups.CreateChannelGroupAsync(channelGroup, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
                // Null signals that creation failed or was refused; no partial group is returned.
                return null;
            }
        }

        /// <summary>
        /// Updates the channel group asynchronous.
        /// </summary>
        /// <param name="channelGroup">The channel group.</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<ChannelGroup> UpdateChannelGroupAsync(ChannelGroup channelGroup, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                return await new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false).ChannelGroups.UpdateChannelGroupAsync(channelGroup, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
                // Null signals the update failed; the supplied channelGroup is left as the caller
                // passed it.
                return null;
            }
        }

        /// <summary>
        /// Deletes the channel group asynchronous.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> DeleteChannelGroupAsync(Guid groupId, CancellationToken ct = default(CancellationToken))
        {
            bool ret = false;
            try
            {
                // Success is only recorded after the awaited delete completes without an
                // AvailWebException.
                await new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false).ChannelGroups.DeleteChannelGroupAsync(groupId, ct);
                // Set only here, so any caught service error, including MethodNotAllowed, yields
                // false.
                ret = true;
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Asynchronously adds the channel to the supplied the channel group.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="channel"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<ChannelGroup> AddChannelAsync(ChannelGroup group, IChannel channel, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);
                // A composite channel with an instance channel is sent by its instance channel's
                // id; otherwise, including a composite whose instance channel is null, the
                // channel's own id is used.
                return channel is CompositeChannel compositeChannel && compositeChannel.InstanceChannel != null 
                    ? await client.ChannelGroups.AddChannelAsync(group.Id, compositeChannel.InstanceChannel.Id, ct)
                    : await client.ChannelGroups.AddChannelAsync(group.Id, channel.Id, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }

                // Null means the add failed; exceptions other than AvailWebException, such as
                // cancellation, still propagate to the caller.
                return null;
            }
        }

        /// <summary>
        /// Asynchronously adds the channel to the supplied the channel group.
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="channelId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<ChannelGroup> AddChannelAsync(Guid groupId, Guid channelId, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);
                // Ids are passed through as given, with no composite-channel resolution; callers
                // must already supply the id the service expects.
                return await client.ChannelGroups.AddChannelAsync(groupId, channelId, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }

                return null;
            }
        }

        /// <summary>
        /// Asynchronously removes the channel from the supplied channel group.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="channel"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<ChannelGroup> RemoveChannelAsync(ChannelGroup group, IChannel channel, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);
                // Mirrors AddChannelAsync: a composite channel with a non-null instance channel is
                // removed by the instance channel's id, else by the channel's own id.
                return channel is CompositeChannel compositeChannel && compositeChannel.InstanceChannel != null
                    ? await client.ChannelGroups.RemoveChannelAsync(group.Id, compositeChannel.InstanceChannel.Id, ct)
                    : await client.ChannelGroups.RemoveChannelAsync(group.Id, channel.Id, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
                // Null means the removal failed or was refused by the service.
                return null;
            }
        }

        /// <summary>
        /// Asynchronously removes the channel from the supplied channel group.
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="channelId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<ChannelGroup> RemoveChannelAsync(Guid groupId, Guid channelId, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                var client = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false);
                // Like the id-based AddChannelAsync, this sends channelId unchanged.
                return await client.ChannelGroups.RemoveChannelAsync(groupId, channelId, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns all applications associated with the channel group specified by its unique id in the system.
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<AddinApplication>> GetApplicationsAsync(Guid groupId, CancellationToken ct = default(CancellationToken))
        {
            // Defaults to an empty list so a caught service error returns an empty sequence rather
            // than null.
            IEnumerable<AddinApplication> ret = new List<AddinApplication>();

            try
            {
                ret = await new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity, false).ChannelGroups.GetApplicationsAsync(groupId, ct);
            }
            catch (AvailWebException e)
            {
                if (e.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    LogAvailWebException(e);
                }
            }

            // Either the service's applications or the empty default list; never null unless the
            // service itself returns null.
            return ret;
        }
    }
}
