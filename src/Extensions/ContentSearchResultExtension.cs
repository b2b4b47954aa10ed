/*
 * Prepares search result content for use by expanding environment variables in location values and
 * adding permission claims inherited from its channels. Channel data comes from the in-memory
 * channel cache. For each of the content's channels found there, its Permission claims are
 * rewritten to name this content, optionally limited to the requested permission names. The typed
 * overloads go through the IContentSearchResult one and cast back, and all of them change objects
 * in place and return them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Cache;

namespace Hydrogen.Net.Extensions {
  public static class ContentSearchResultExtension {
    public static IAdvancedContentSearchResult DeriveClaims(this IAdvancedContentSearchResult contentSearchResult, params string[] claims) {
      // The same instance comes back from the inner call, so the cast yields the object passed in.
      return DeriveClaims((IContentSearchResult) contentSearchResult, claims) as IAdvancedContentSearchResult;
    }

    public static ICrossChannelSearchResult DeriveClaims(this ICrossChannelSearchResult contentSearchResult, params string[] claims) {
      return DeriveClaims((IContentSearchResult) contentSearchResult, claims) as ICrossChannelSearchResult;
    }

    public static IContentSearchResult DeriveClaims(this IContentSearchResult contentSearchResult, params string[] claims) {
      foreach (IContent content in contentSearchResult.Results) {
        DeriveClaims(content, claims);
      }

      return contentSearchResult;
    }

    public static IContent DeriveClaims(this IContent content, params string[] claims) {
      foreach (IParameter parameter in content.Parameters) {
        // Only Location parameters are expanded; a value holding %TEMP% gets that folder's path in
        // its place.
        if (parameter.Key == "Location" && parameter.Value != null) {
          parameter.Value = Environment.ExpandEnvironmentVariables(parameter.Value);
        }
      }

      foreach (ILocation location in content.Locations) {
        if (location.Value != null) {
          location.Value = Environment.ExpandEnvironmentVariables(location.Value);
        }
      }

      MemoryCache.Channels.Process(cache => {
        // Only channels the cache holds are looked at; the content's other channels add nothing.
        var channelIds = content.Channels.Select(channel => channel.Id.ToString()).Intersect(cache.Keys);

        // Identical claims (same type and value) granted by several channels are collapsed before
        // they are added to the content.
        var claimSet = new HashSet<Claim>();
        foreach (var channelId in channelIds) {
          var channel = cache[channelId] as IChannel;
          if (channel.Claims != null) {
            var derivedClaims = DeriveResourceClaims(channel.Claims, "Content", content.Id.ToString(), claims);
            foreach (var claim in derivedClaims) {
              claimSet.Add(claim);
            }
          }
        }

        // Claim compares by reference, so the HashSet can still hold equal claims; grouping by
        // type and value keeps the first of each.
        foreach (var claim in claimSet.GroupBy(c => new { c.Type, c.Value }).Select(g => g.First())) {
          content.Claims.Add(claim);
        }
      });

      return content;
    }

    /// <summary>
    /// Collects distinct permission names from Permission claims through ResourcePermissionValue,
    /// keeping all of them when no names are requested. It then emits one Permission claim per name
    /// in the form type.id.name, so name read on content X gives Content.X.read.
    /// </summary>
    private static ICollection<Claim> DeriveResourceClaims(IEnumerable<Claim> source, string targetResourceType, string targetId, params string[] claims) {
      var subsetClaims = new List<Claim>();
      var resourcePermissions = new HashSet<string>();

      foreach (var claim in source) {
        if (claim.Type == "Permission") {
          var resourcePermission = claim.ResourcePermissionValue();
          if (claims.Length == 0 || claims.Contains(resourcePermission)) {
            resourcePermissions.Add(resourcePermission);
          }
        }

        // Once every requested name is found no later claim can add one, so the scan stops early;
        // with no names requested it reads every claim.
        if (claims.Length > 0 && resourcePermissions.Count == claims.Count()) {
          break;
        }
      }

      foreach (var resourcePermission in resourcePermissions) {
        subsetClaims.Add(new Claim("Permission", targetResourceType + "." + targetId + "." + resourcePermission));
      }
      return subsetClaims;
    }
  }
}
