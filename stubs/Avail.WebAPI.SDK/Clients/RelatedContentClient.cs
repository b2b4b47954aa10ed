// Stand-in for the content server's client library (Avail.WebAPI.SDK): the categories related
// items are sorted into, and items of outside content sources (connectors), from the server
// stand-in's store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Models;
using AVAIL.Infrastructure.Models.Requests;
using Hydrogen.Net.Core.Models;

namespace Avail.WebAPI.SDK.Clients
{
    public class RelatedContentClient : ClientBase
    {
        internal RelatedContentClient(AvailClient client) : base(client, "RelatedContent")
        {
        }

        public Task<GetCategoriesResponse> GetRelatedContentCategoriesAsync(CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) => new GetCategoriesResponse { Categories = d.Categories.Select(c => Map.Copy(c)).ToList() }, ct);
        }

        /// <summary>
        /// Stores new categories (a new id when one has none); ids and names must be new.
        /// </summary>
        public Task<CreateCategoriesResponse> CreateRelatedContentCategoryAsync(IEnumerable<Category> categories, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var created = new List<Category>();
                foreach (var category in (categories ?? Enumerable.Empty<Category>()).Where(c => c != null))
                {
                    if (string.IsNullOrWhiteSpace(category.Name))
                    {
                        throw ServerErrors.BadRequest("A category needs a name.");
                    }

                    var stored = new Category { Id = category.Id == Guid.Empty ? Guid.NewGuid() : category.Id, Name = category.Name };
                    if (d.Categories.Any(c => c.Id == stored.Id || string.Equals(c.Name, stored.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw ServerErrors.Conflict("Category " + stored.Name + " exists already.");
                    }

                    d.Categories.Add(stored);
                    created.Add(Map.Copy(stored));
                }

                return new CreateCategoriesResponse { Categories = created };
            }, ct);
        }

        public Task<UpdateCategoriesResponse> UpdateRelatedContentCategoriesAsync(IEnumerable<UpdateCategoryRequest> categories, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var updated = new List<Category>();
                foreach (var request in (categories ?? Enumerable.Empty<UpdateCategoryRequest>()).Where(c => c != null))
                {
                    var stored = Category(d.Categories, request.Id);
                    if (string.IsNullOrWhiteSpace(request.Name))
                    {
                        throw ServerErrors.BadRequest("A category needs a name.");
                    }

                    stored.Name = request.Name;
                    updated.Add(Map.Copy(stored));
                }

                return new UpdateCategoriesResponse { Categories = updated };
            }, ct);
        }

        /// <summary>
        /// Deletes the category; relations sorted into it lose their category.
        /// </summary>
        public Task DeleteRelatedContentCategoryAsync(Category category, CancellationToken ct = default(CancellationToken))
        {
            return ChangeAsync((d, user) =>
            {
                var stored = Category(d.Categories, category?.Id ?? Guid.Empty);
                d.Categories.Remove(stored);
                foreach (var relation in d.Content.SelectMany(c => c.Related).Where(r => r.CategoryId == stored.Id))
                {
                    relation.CategoryId = null;
                }
            }, ct);
        }

        private static Category Category(List<Category> categories, Guid id)
        {
            var category = categories.FirstOrDefault(c => c.Id == id);
            if (category == null)
            {
                throw ServerErrors.NotFound("Category " + id);
            }

            return category;
        }
    }

    public class ConnectorsClient : ClientBase
    {
        internal ConnectorsClient(AvailClient client) : base(client, "Connectors")
        {
        }

        /// <summary>
        /// The item a connector (outside content source) knows by <paramref name="contentId"/>.
        /// </summary>
        public Task<Content> GetContentAsync(Guid connectorId, string contentId, CancellationToken ct = default(CancellationToken))
        {
            return ReadAsync((d, user) =>
            {
                var record = d.Content.FirstOrDefault(c => c.ConnectorId == connectorId && c.ConnectorContentId == contentId);
                if (record == null)
                {
                    throw ServerErrors.NotFound("Content " + contentId + " of connector " + connectorId);
                }

                return Map.ToContent(d, Access.Content(d, user, record.Id), user);
            }, ct);
        }
    }
}
