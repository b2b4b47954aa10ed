namespace Hydrogen.Net.Services
{
    using AVAIL.Infrastructure;
    using AVAIL.Infrastructure.Interfaces;

    using Avail.WebAPI.SDK.Clients;
    using Avail.WebAPI.SDK.Exceptions;

    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Implements the <see cref="IAddinApplicationService"/> interface to provide a service for managing add-in applications.
    /// </summary>
    public class AddinApplicationService : AServiceBase, IAddinApplicationService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddinApplicationService"/> class.
        /// </summary>
        /// <param name="loginService">The login service.</param>
        public AddinApplicationService(ILoginService loginService)
            : base(loginService)
        {
        }

        /// <summary>
        /// Get the application's channel groups from the server.
        /// </summary>
        /// <param name="appId">The identifier for the application.</param>
        /// <param name="ct">The cancellation token.</param>
        /// <returns>The retrieved collection of channel groups.</returns>
        public async Task<IEnumerable<ChannelGroup>> GetChannelGroupsAsync(Guid appId, CancellationToken ct = default(CancellationToken))
        {
            // Only AvailWebException is caught; any other exception, including cancellation
            // through ct, propagates to the caller unchanged.
            try
            {
                // A fresh client is built per call from the current local credentials, so a change
                // of identity between calls is picked up without holding client state in this
                // service.
                return await new AvailClient(this.AuthenticationService, this.ApplicationContext.LocalCredentials.ClaimsIdentity).Applications.GetChannelGroupsAsync(appId, ct);
            }
            catch (AvailWebException ex)
            {
                // A 405 from the server is treated as an expected outcome rather than an error, so
                // it is swallowed silently; every other status code is logged before falling back.
                if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    this.LogAvailWebException(ex);
                }

                // Probably the endpoint isn't supported by server or we're disconnected? fall back to the local record.
                return new List<ChannelGroup>();
            }
        }

        /// <summary>
        /// Get an application from the server.
        /// </summary>
        /// <param name="appId">The identifier for the application.</param>
        /// <param name="ct">The cancellation token.</param>
        /// <returns>The retrieved application.</returns>
        public async Task<AddinApplication> GetAsync(Guid appId, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // Unlike the collection getters, this overload falls back to null rather than an
                // empty value, so callers must null-check the result.
                return await new AvailClient(this.AuthenticationService, this.ApplicationContext.LocalCredentials.ClaimsIdentity).Applications.GetAsync(appId, ct);
            }
            catch (AvailWebException ex)
            {
                if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    this.LogAvailWebException(ex);
                }

                // Probably the endpoint isn't supported by server or we're disconnected? fall back to the local record.
                return null;
            }
        }

        /// <summary>
        /// Get all applications from the server.
        /// </summary>
        /// <param name="ct">The cancellation token.</param>
        /// <returns>The collection of retrieved applications.</returns>
        public async Task<IEnumerable<AddinApplication>> GetAsync(CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // On failure the caller receives an empty list, which is indistinguishable from a
                // server that genuinely has no applications.
                return await new AvailClient(this.AuthenticationService, this.ApplicationContext.LocalCredentials.ClaimsIdentity).Applications.GetAsync(ct);
            }
            catch (AvailWebException ex)
            {
                if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    this.LogAvailWebException(ex);
                }

                // Probably the endpoint isn't supported by server or we're disconnected? fall back to the local record.
                return new List<AddinApplication>();
            }
        }

        /// <summary>
        /// Updates the application's channel groups on the server.
        /// </summary>
        /// <param name="addinId">The addin identifier.</param>
        /// <param name="application">The application.</param>
        /// <param name="ct">The cancellation token.</param>
        /// <returns>
        /// <c>true</c> if channel groups were updated successfully.
        /// </returns>
        public async Task<bool> UpdateChannelGroupsAsync(Guid addinId, AddinApplication application, CancellationToken ct = default(CancellationToken))
        {
            // Starts false so that every caught failure path returns false without assigning it
            // again.
            var ret = false;
            try
            {
                await new AvailClient(this.AuthenticationService, this.ApplicationContext.LocalCredentials.ClaimsIdentity).Applications.UpdateChannelGroupsAsync(addinId, application, ct);
                // Set only after the awaited call completes without throwing; a rejected or
                // unserved request leaves it false.
                ret = true;
            }
            catch (AvailWebException ex)
            {
                // Same policy as the getters: 405 is not logged, other server errors are logged,
                // and in both cases the result stays false instead of throwing.
                if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    this.LogAvailWebException(ex);
                }

                // Probably the endpoint isn't supported by server or we're disconnected? fall back to the local record.
                // ret is false.
            }

            return ret;
        }

        /// <summary>
        /// Add a channel group to the application on the server.
        /// </summary>
        /// <param name="addinId">The addin identifier.</param>
        /// <param name="channelGroupId">The channel group identifier.</param>
        /// <param name="ct">The cancellation token.</param>
        /// <returns>
        /// <c>true</c> if the channel group was added to the application.
        /// </returns>
        public async Task<bool> AddChannelGroupAsync(Guid addinId, Guid channelGroupId, CancellationToken ct = default(CancellationToken))
        {
            // Starts false so that any caught failure, logged or not, reports that the group was
            // not added.
            var ret = false;
            try
            {
                await new AvailClient(this.AuthenticationService, this.ApplicationContext.LocalCredentials.ClaimsIdentity).Applications.AddChannelGroupAsync(addinId, channelGroupId, ct);
                // Reached only when the server call returns normally, so true means the server
                // accepted the addition.
                ret = true;
            }
            catch (AvailWebException ex)
            {
                // A 405 yields false without a log entry; callers cannot tell it apart from a
                // logged failure by the return value alone.
                if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    this.LogAvailWebException(ex);
                }

                // Probably the endpoint isn't supported by server or we're disconnected? fall back to the local record.
                // ret is false.
            }

            return ret;
        }

        /// <summary>
        /// Remove a channel group from the application on the server.
        /// </summary>
        /// <param name="addinId">The addin identifier.</param>
        /// <param name="channelGroupId">The channel group identifier.</param>
        /// <param name="ct">The cancellation token.</param>
        /// <returns>
        /// <c>true</c> if the channel group was removed from the application.
        /// </returns>
        public async Task<bool> RemoveChannelGroupAsync(Guid addinId, Guid channelGroupId, CancellationToken ct = default(CancellationToken))
        {
            // Starts false so that any caught failure reports that the group was not removed.
            var ret = false;
            try
            {
                await new AvailClient(this.AuthenticationService, this.ApplicationContext.LocalCredentials.ClaimsIdentity).Applications.RemoveChannelGroupAsync(addinId, channelGroupId, ct);
                // Reached only when the server call returns normally, so true means the server
                // accepted the removal.
                ret = true;
            }
            catch (AvailWebException ex)
            {
                // As with the other methods, 405 is silent and any other status code is logged
                // before returning false.
                if (ex.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    this.LogAvailWebException(ex);
                }

                // Probably the endpoint isn't supported by server or we're disconnected? fall back to the local record.
                // ret is false.
            }

            return ret;
        }
    }
}
