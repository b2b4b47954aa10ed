/*
 * Declares the async server calls on content items. Some fetch an item by id, by a related item or
 * through a connector. Others change what belongs to an item: comments, parameters, flags,
 * locations, hash and thumbnail. A second group manages related content and the categories those
 * relations are sorted into. Every call accepts an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Models;
using AVAIL.Infrastructure.Models.Requests;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Reads and changes content items at the server.
    /// </summary>
    public interface IContentService
    {
        Task<IContent> GetAsync(Guid id, CancellationToken ct = default(CancellationToken));

        Task<IContent> GetAsync(Guid id, Guid relatedContentId, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Looks up by a connector id and a string content id, not by a Guid.
        /// </summary>
        Task<IContent> GetContentFromConnectorAsync(Guid connectorId, string contentId, CancellationToken ct = default(CancellationToken));

        Task AddCommentAsync(IChannel channel, IContent content, IComment comment, CancellationToken ct = default(CancellationToken));

        Task RemoveCommentAsync(IContent content, IComment comment, CancellationToken ct = default(CancellationToken));

        Task<List<IComment>> GetCommentsAsync(IContent content, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Parameters are added to a list of items at once but removed from a single item.
        /// </summary>
        Task AddParametersAsync(IChannel channel, IList<IContent> content, IList<IParameter> parameters, CancellationToken ct = default(CancellationToken));

        Task RemoveParametersAsync(IChannel channel, IContent content, IList<IParameter> parameters, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// The comment is optional and defaults to null, while removing a flag takes no comment at
        /// all.
        /// </summary>
        Task AddFlagAsync(IChannel channel, IContent content, IFlagConfiguration flagConfiguration, IComment comment = null, CancellationToken ct = default(CancellationToken));

        Task RemoveFlagAsync(IChannel channel, IContent content, IFlagConfiguration flagConfiguration, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Finds the item by its Avaid hash string and the path to drop, not by its Guid.
        /// </summary>
        Task RemoveInvalidContentLocationAsync(string avaid, string badPath, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Keyed by a location string paired with the new hash, not by an IContent.
        /// </summary>
        Task UpdateContentHashAsync(string location, string hash, CancellationToken ct = default(CancellationToken));

        Task UpdateContentAsync(ContentUpdateRequest content, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Along with the item, it takes a list of associated file strings.
        /// </summary>
        Task AddContentToPublishedChannelAsync(Guid channelId, IContent file, List<string> associatedFiles, CancellationToken ct = default(CancellationToken));

        Task<string> GetFileRootFolderIdAsync(string filePath, CancellationToken ct = default(CancellationToken));

        Task DeleteVirtualizedThumbnailAsync(IContent content, CancellationToken ct = default(CancellationToken));

        Task<GetRelatedContentResponse> GetRelatedContentAsync(Guid contentId, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Narrows GetRelatedContentAsync to one target item and uses the same response type.
        /// </summary>
        Task<GetRelatedContentResponse> GetRelatedContentItemAsync(Guid contentId, Guid targetContentId, CancellationToken ct = default(CancellationToken));

        Task<CreateRelatedContentResponse> CreateRelatedContentAsync(IContent content, CreateRelatedContentRequest relatedContentRequest, CancellationToken ct = default(CancellationToken));

        Task<CreateOrUpdateContentCategoryResponse> AssignRelatedContentCategoriesAsync(IContent content, IEnumerable<CreateOrUpdateContentCategoryRequest> relatedContentCategoryRequest, CancellationToken ct = default(CancellationToken));

        Task DeleteRelatedContentAsync(IContent content, Guid targetContentId, CancellationToken ct = default(CancellationToken));

        Task<GetCategoriesResponse> GetRelatedContentCategoriesAsync(CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Without an item, the overload above returns all categories, while this one returns the
        /// categories of a single item.
        /// </summary>
        Task<GetContentCategoryResponse> GetRelatedContentCategoriesAsync(IContent content, CancellationToken ct = default(CancellationToken));

        Task<CreateCategoriesResponse> CreateRelatedContentCategoryAsync(IEnumerable<Category> categories, CancellationToken ct = default(CancellationToken));

        Task<UpdateCategoriesResponse> UpdateRelatedContentCategoriesAsync(IEnumerable<UpdateCategoryRequest> categories, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Deletion takes a single Category object, while creation and updates work on collections.
        /// </summary>
        Task DeleteRelatedContentCategoryAsync(Category category, CancellationToken ct = default(CancellationToken));
    }
}
