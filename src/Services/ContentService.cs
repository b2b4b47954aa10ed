/*
 * Client-side gateway for content operations on the Avail web API. Each call builds a fresh
 * AvailClient from AuthenticationService and the current local credentials' claims identity, then
 * forwards the request. Most methods catch AvailWebException, log it through LogAvailWebException
 * and return null, false, an empty value or a default-constructed response instead of throwing.
 * The two GetAsync overloads also enrich the fetched content: they attach a thumbnail chain from
 * the channel service, let the download service substitute its cached copy, keep only channels
 * found in the in-memory channel cache, and derive content claims. Adding and removing flags go
 * through private helpers that wrap the flag's key and value together with a generated system
 * comment.
 */
using Avail.WebAPI.SDK.Clients;
using AVAIL.Infrastructure.Exceptions;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using AVAIL.Infrastructure.Models.Requests;
using Hydrogen.Net.Cache;
using Hydrogen.Net.Core;
using Hydrogen.Net.Core.Authorization;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Extensions;
using Hydrogen.Net.Utilities;
using Avail.WebAPI.SDK.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Avail.WebAPI.SDK.Enumerations;
using System.IO;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Depends on the channel service for thumbnail chains and channel lookups, and on the download
    /// service for cached content; both are injected and can be replaced through the public
    /// setters.
    /// </summary>
    public class ContentService : AServiceBase, IContentService
    {
        public IChannelService ChannelService { get; set; }
        public IDownloadService DownloadService { get; set; }


        public ContentService(ILoginService loginService,
                               IChannelService channelService,
                               IDownloadService downloadService
             ) : base(loginService)
        {
            this.ChannelService = channelService;
            this.DownloadService = downloadService;
        }

        /// <summary>
        /// Returns null when the web call fails with AvailWebException, because that error is only
        /// logged. UnauthorizedException is passed on to the caller, and any other exception
        /// propagates unhandled.
        /// </summary>
        public async Task<IContent> GetAsync(Guid id, CancellationToken ct = default(CancellationToken))
        {
            IContent ret = null;
            try
            {
                IContent content = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.GetAsync(id, ct);
                content.ThumbnailProvider = this.ChannelService.BuildThumbnailChain();
                // Reassigned because GetContentFromCache returns the object the rest of the method
                // works on, so every later step applies to that returned content.
                content = this.DownloadService.GetContentFromCache(content);
                var cachedChannels = new List<IChannel>();
                // Channels missing from the memory cache are dropped. If the content lists three
                // channels and only two are cached, the content ends up with those two.
                foreach (var channel in content.Channels)
                {
                    IChannel cached;
                    Hydrogen.Net.Cache.MemoryCache.Channels.Get<IChannel>(channel.Id.ToString(), out cached);
                    if (cached != null)
                    {
                        cachedChannels.Add(cached);
                    }
                }
                content.Channels = cachedChannels;
                ret = content;

                ret.DeriveClaims(Constants.CLAIMS_CONTENT);
                // When no content claims come out and at least one cached channel remains, the
                // first channel is fetched by id and claims are derived once more. The fetched
                // channel itself is not kept.
                if (!ret.Claims.Any() && content.Channels.Any())
                {
                    await ChannelService.GetChannelAsync(content.Channels[0].Id);
                    ret.DeriveClaims(Constants.CLAIMS_CONTENT);
                }
            }
            catch (UnauthorizedException uex)
            {
                // Unauthorized errors reach the caller instead of being logged like other web
                // errors.
                throw uex;
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Looks up content held by an external connector using the connector id and that
        /// connector's own content id string; web errors are logged and null is returned.
        /// </summary>
        public async Task<IContent> GetContentFromConnectorAsync(Guid connectorId, string contentId, CancellationToken ct = default(CancellationToken))
        {
            Core.Models.Content ret = null;
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Connectors.GetContentAsync(connectorId, contentId, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Posts a comment on the content within the given channel. A web error is only logged, so
        /// the caller gets no signal that the comment was not stored.
        /// </summary>
        public async Task AddCommentAsync(IChannel channel, IContent content, IComment comment, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.AddCommentAsync(channel, content, comment, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        /// <summary>
        /// Removes the comment from the content; web failures are logged and swallowed.
        /// </summary>
        public async Task RemoveCommentAsync(IContent content, IComment comment, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.RemoveCommentAsync(content, comment, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        /// <summary>
        /// All content items and parameters go out in a single client call; the channel argument is
        /// not part of that request.
        /// </summary>
        public async Task AddParametersAsync(IChannel channel, IList<IContent> content, IList<IParameter> parameters, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.AddParametersAsync(content, parameters, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        /// <summary>
        /// Deletes the given parameters from one content item in a single client call; web errors
        /// are only logged.
        /// </summary>
        public async Task RemoveParametersAsync(IChannel channel, IContent content, IList<IParameter> parameters, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.DeleteParametersAsync(content, parameters, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        // Comment is optional
        public async Task AddFlagAsync(IChannel channel, IContent content, IFlagConfiguration flagConfiguration, IComment comment = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // SaveFlagAsync yields null when the web call fails, but that result is not passed on,
            // so this method completes normally either way.
            IFlag flag = await SaveFlagAsync(channel, content, flagConfiguration, comment, ct);
        }

        public async Task RemoveFlagAsync(IChannel channel, IContent content, IFlagConfiguration flagConfiguration, CancellationToken ct = default(CancellationToken))
        {
            // DeleteFlagAsync yields false on a web failure; that value is not returned to the
            // caller.
            var reply = await DeleteFlagAsync(channel, content, flagConfiguration, ct);
        }

        /// <summary>
        /// Any exception is logged here, not just AvailWebException. The list starts out empty, so
        /// a failed call yields an empty list rather than null.
        /// </summary>
        public async Task<List<IComment>> GetCommentsAsync(IContent content, CancellationToken ct = default(CancellationToken))
        {
            List<Hydrogen.Net.Core.Models.Comment> ret = new List<Core.Models.Comment>();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.GetCommentsAsync(content, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            catch (System.Exception ex)
            {
                LOG.Error(ex);
            }
            // Each Comment model is viewed as IComment to match the interface's return type.
            return new List<IComment>(ret.Cast<IComment>());
        }

        /// <summary>
        /// Asks the service to drop a stored path that no longer resolves for the content
        /// identified by the avaid string.
        /// </summary>
        public async Task RemoveInvalidContentLocationAsync(string avaid, string badPath, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.RemoveInvalidPathFromContentAsync(avaid, badPath, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }


        /// <summary>
        /// Location and hash are packed into an UpdateHashDTO so the service can record the new
        /// hash for that file location.
        /// </summary>
        public async Task UpdateContentHashAsync(string location, string hash, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                UpdateHashDTO update = new UpdateHashDTO {
                    Location = location,
                    Hash = hash
                };

                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.UpdateContentHashAsync(update, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        /// <summary>
        /// No exception handling here, so web errors reach the caller; the element statuses
        /// returned by UpdateContentImpl are discarded.
        /// </summary>
        public async Task UpdateContentAsync(ContentUpdateRequest content, CancellationToken ct = default(CancellationToken))
        {
            await UpdateContentImpl(content, ct);
        }

        private async Task<List<ElementStatus>> UpdateContentImpl(ContentUpdateRequest content, CancellationToken ct = default(CancellationToken))
        {
            // A null request short-circuits to null without creating a client or making any
            // network call.
            if (content == null)
            {
                return null;
            }

            return await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.UpdateAsync(content, ct);
        }

        /// <summary>
        /// The file is cast to Core.Models.Content before the cloud content is built with its
        /// associated files. A different IContent implementation causes an InvalidCastException,
        /// which the AvailWebException handler does not catch.
        /// </summary>
        public async Task AddContentToPublishedChannelAsync(Guid channelId, IContent file, List<string> associatedFiles, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            try
            {
                Hydrogen.Net.Core.Models.CloudContent content = Hydrogen.Net.Core.CloudContentFactory.CreateCloudContent((Core.Models.Content)file, associatedFiles);
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.AddContentToPublishedChannelAsync(channelId, content, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        public async Task<string> GetFileRootFolderIdAsync(string filePath, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            string ret = string.Empty;
            try
            {
                // Only the root of the path is sent. On Windows, for "C:\Data\a.txt"
                // Path.GetPathRoot yields "C:\", and a relative path yields an empty string. On a
                // web error the method returns string.Empty.
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.GetFileRootFolderIdAsync(System.IO.Path.GetPathRoot(filePath), ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        public async Task DeleteVirtualizedThumbnailAsync(IContent content, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            try
            {
                // Content must be non-null, because its Id is read inside the try block and a
                // NullReferenceException is not caught here.
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.DeleteVirtualizedThumbnailAsync(content.Id, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            finally
            {
                // Runs whether the delete succeeds, fails with a logged web error or throws
                // something else, so the session version always advances after an attempt.
                UrlAuthenticationUtility.IncrementSessionVersion();
            }
        }

        /// <summary>
        /// Same enrichment steps as GetAsync(id), but the client fetch also passes
        /// relatedContentId, and the same exception rules apply.
        /// </summary>
        public async Task<IContent> GetAsync(Guid id, Guid relatedContentId, CancellationToken ct = default(CancellationToken))
        {
            IContent ret = null;
            try
            {
                IContent content = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.GetAsync(id, relatedContentId, ct);
                content.ThumbnailProvider = this.ChannelService.BuildThumbnailChain();
                content = this.DownloadService.GetContentFromCache(content);
                var cachedChannels = new List<IChannel>();
                foreach (var channel in content.Channels)
                {
                    IChannel cached;
                    Hydrogen.Net.Cache.MemoryCache.Channels.Get<IChannel>(channel.Id.ToString(), out cached);
                    if (cached != null)
                    {
                        cachedChannels.Add(cached);
                    }
                }
                content.Channels = cachedChannels;
                ret = content;

                ret.DeriveClaims(Constants.CLAIMS_CONTENT);
                // As in the single-id overload, a second claim derivation happens only when the
                // first produced no claims and a cached channel is available.
                if (!ret.Claims.Any() && content.Channels.Any())
                {
                    await ChannelService.GetChannelAsync(content.Channels[0].Id);
                    ret.DeriveClaims(Constants.CLAIMS_CONTENT);
                }
            }
            catch (UnauthorizedException uex)
            {
                throw uex;
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// On a web error the default-constructed response is returned rather than null, so callers
        /// always get an object back.
        /// </summary>
        public async Task<GetRelatedContentResponse> GetRelatedContentAsync(Guid contentId, CancellationToken ct = default(CancellationToken))
        {
            GetRelatedContentResponse ret = new GetRelatedContentResponse();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.GetRelatedContentAsync(contentId, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Fetches one relationship between the content and a specific target item; a failure
        /// yields an empty response object.
        /// </summary>
        public async Task<GetRelatedContentResponse> GetRelatedContentItemAsync(Guid contentId, Guid targetContentId, CancellationToken ct = default(CancellationToken))
        {
            GetRelatedContentResponse ret = new GetRelatedContentResponse();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.GetRelatedContentItemAsync(contentId, targetContentId, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Creates a relationship from the content's id as described by the request; a web error
        /// leaves the default response in place.
        /// </summary>
        public async Task<CreateRelatedContentResponse> CreateRelatedContentAsync(IContent content, CreateRelatedContentRequest relatedContentRequest, CancellationToken ct = default(CancellationToken))
        {
            CreateRelatedContentResponse ret = new CreateRelatedContentResponse();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.CreateRelatedContentAsync(content.Id, relatedContentRequest, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        public async Task<CreateOrUpdateContentCategoryResponse> AssignRelatedContentCategoriesAsync(IContent content, IEnumerable<CreateOrUpdateContentCategoryRequest> relatedContentCategoryRequest,
            CancellationToken ct = default(CancellationToken))
        {
            // The fallback response is built with an empty category list, so a failed call still
            // returns a list callers can enumerate.
            CreateOrUpdateContentCategoryResponse ret = new CreateOrUpdateContentCategoryResponse(new List<ContentCategory>());
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.AssignRelatedContentCategoriesAsync(content.Id,
                    relatedContentCategoryRequest, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Removes the relationship between the content and the target id; failures are only
        /// logged.
        /// </summary>
        public async Task DeleteRelatedContentAsync(IContent content, Guid targetContentId, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.DeleteRelatedContentAsync(content.Id, targetContentId, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        /// <summary>
        /// Uses the client's RelatedContent area to list categories without tying them to any
        /// content; the overload below asks the Content area for one item's categories.
        /// </summary>
        public async Task<GetCategoriesResponse> GetRelatedContentCategoriesAsync(CancellationToken ct = default(CancellationToken))
        {
            GetCategoriesResponse ret = new GetCategoriesResponse();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).RelatedContent.GetRelatedContentCategoriesAsync(ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Returns the related-content categories assigned to this content's id, or an empty
        /// response on a web error.
        /// </summary>
        public async Task<GetContentCategoryResponse> GetRelatedContentCategoriesAsync(IContent content, CancellationToken ct = default(CancellationToken))
        {
            GetContentCategoryResponse ret = new GetContentCategoryResponse();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.GetRelatedContentCategoriesAsync(content.Id, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Creates the given categories in one call; the default response stands in when the call
        /// fails.
        /// </summary>
        public async Task<CreateCategoriesResponse> CreateRelatedContentCategoryAsync(IEnumerable<Category> categories,
            CancellationToken ct = default(CancellationToken))
        {
            CreateCategoriesResponse ret = new CreateCategoriesResponse();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).RelatedContent.CreateRelatedContentCategoryAsync(categories, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Batch update of existing categories; on a web error the default-constructed response is
        /// returned.
        /// </summary>
        public async Task<UpdateCategoriesResponse> UpdateRelatedContentCategoriesAsync(IEnumerable<UpdateCategoryRequest> categories, CancellationToken ct = default(CancellationToken))
        {
            UpdateCategoriesResponse ret = new UpdateCategoriesResponse();
            try
            {
                ret = await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).RelatedContent.UpdateRelatedContentCategoriesAsync(categories, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
            return ret;
        }

        /// <summary>
        /// Deletes one category definition through the RelatedContent area; failures are logged and
        /// swallowed.
        /// </summary>
        public async Task DeleteRelatedContentCategoryAsync(Category category, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).RelatedContent.DeleteRelatedContentCategoryAsync(category, ct);
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
            }
        }

        #region Private Methods

        /// <summary>
        /// Builds a flag from the configuration's key and value plus a system comment under the
        /// local user's id. For a flag value of Approved the comment text is flagged as "Approved"
        /// followed by a trailing space. Returns a Flag wrapping the DTO on success, or null after
        /// logging a web error.
        /// </summary>
        private async Task<IFlag> SaveFlagAsync(IChannel channel, IContent content, IFlagConfiguration flagConfig, IComment comment = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            var systemComment = new Core.Models.Comment()
            {
                AvailUserId = ApplicationContext.LocalCredentials.AvailUserId,
                Content = content,
                IsSystem = true,
                Text = "flagged as \"" + flagConfig.Value + "\" "
            };

            var param = new Core.Models.Parameter() {
                Key = flagConfig.Key,
                Value = flagConfig.Value
            };

            var flag = new Core.Models.FlagDTO()
            {
                Parameter = param,
                SystemComment = systemComment
            };

            if (comment != null)
            {
                // The caller's comment is copied into a new Core.Models.Comment so the DTO carries
                // the concrete model type rather than the interface instance.
                flag.UserComment = new Core.Models.Comment(comment);
            }

            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.AddFlagAsync(channel, content, flag, ct);                
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
                return null;
            }

            return new Core.Models.Flag(flag);
        }

        /// <summary>
        /// Mirrors SaveFlagAsync for removal, with system text such as removed flag "Approved" with
        /// no trailing space and no user comment. Returns true on success and false after logging a
        /// web error.
        /// </summary>
        private async Task<bool> DeleteFlagAsync(IChannel channel, IContent content, IFlagConfiguration flagConfig, CancellationToken ct = default(CancellationToken))
        {
            var systemComment = new Core.Models.Comment()
            {
                AvailUserId = ApplicationContext.LocalCredentials.AvailUserId,
                Content = content,
                IsSystem = true,
                Text = "removed flag \"" + flagConfig.Value + "\"",               
            };

            var param = new Core.Models.Parameter()
            {
                Key = flagConfig.Key,
                Value = flagConfig.Value
            };

            var flag = new Core.Models.FlagDTO()
            {
                Parameter = param,
                SystemComment = systemComment
            };
            
            try
            {
                await (new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity)).Content.RemoveFlagAsync(channel, content, flag, ct);                
            }
            catch (AvailWebException we)
            {
                LogAvailWebException(we);
                return false;
            }

            return true;
        }
        #endregion
    }
}
