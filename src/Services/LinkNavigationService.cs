/*
 * Remembers incoming link URLs and later resolves the cached one into an ILink. The static Store
 * validates a link, caches its path and publishes LinkAvailableEvent with the validity every time.
 * Get takes a cached path, asks the static LinkService for it and then empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Events;

namespace Hydrogen.Net.Services
{
    public class LinkNavigationService : AServiceBase, ILinkNavigationService
    {
        /// <summary>
        /// Static and replaced by each constructor call, so Get uses the service given to the most
        /// recently built instance.
        /// </summary>
        public static ILinkService LinkService { get; set; }

        /// <summary>
        /// Holds URI absolute paths only, with duplicates collapsed, and is shared by all instances
        /// and by the static Store.
        /// </summary>
        public static HashSet<string> LinkCache = new HashSet<string>();

        public LinkNavigationService(ILinkService linkService)
        {
            LinkService = linkService;
        }

        public static LinkStoreResult Store(string link)
        {
            LinkStoreResult result = new LinkStoreResult(link);

            if(string.IsNullOrEmpty(link))
            {
                result.IsValid = false;
            }
            else
            {
                try
                {
                    // Relative or malformed text makes the Uri constructor throw, which is caught
                    // below and marks the result invalid.
                    var uri = new Uri(link.Trim());
                    // A link whose path is just "/" counts as valid but caches nothing, so Get
                    // later finds no link. A link ending in /abc caches "/abc".
                    if (uri.AbsolutePath != "/")
                    {
                         LinkCache.Add(uri.AbsolutePath);
                    }
                    result.IsValid = true;
                }
                catch (Exception ex)
                {
                    result.IsValid = false;
                    LOG.Error("Invalid arguments. ERROR ", ex);
                }
            }

            var args = new NavigationEvents.LinkAvailableEventArgs(result.Link, result.IsValid);
            EventAggregator.GetEvent<NavigationEvents.LinkAvailableEvent>().Publish(args);

            return result;
        }

        public async Task<ILink> Get()
        {
            ILink link = null;
            // LastOrDefault takes the last entry in the HashSet's enumeration order.
            var linkUrl = LinkCache.LastOrDefault();

            if(!string.IsNullOrEmpty(linkUrl))
            { 
                try
                {
                    var result = await LinkService.GetLinkAsync(linkUrl);
                    if(result!= null)
                    {
                        link = result;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error("LinkUrl is invalid. link: " + linkUrl + " - ERROR ", ex);
                }
                finally
                {
                    // The cache is cleared whether the lookup succeeds or fails, so each stored
                    // link is tried only once.
                    LinkCache.Clear();
                }
            }
            return link;
        }
    }
}
