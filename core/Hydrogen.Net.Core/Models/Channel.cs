/*
 * Holds a channel's stored fields and answers permission and setting lookups from the claims
 * attached to it. Claims are left out of JSON, so a deserialized channel has none until they are
 * assigned. GetObject formats the key with the channel id, then either tests for a matching
 * Permission claim or converts the value of a claim whose type is that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// A channel. Its claims are the user's permissions on it: Permission claims whose value is
    /// "Channel.&lt;id&gt;.&lt;Action&gt;".
    /// </summary>
    public class Channel : IChannel
    {
        public const string PERMISSION_CLAIM = "Permission";

        private IEnumerable<Claim> mClaims;

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public Guid CreatorUserId { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public string UserEmail { get; set; }

        public string AuthorName { get; set; }

        public PublishStatusEnum PublishStatus { get; set; }

        public ChannelTypeEnum Type { get; set; }

        public Guid SourceChannelId { get; set; }

        public Guid CloudChannelId { get; set; }

        public string DownloadLocation { get; set; }

        public string PreviewImage { get; set; }

        public bool IsGlobal { get; set; }

        [JsonIgnore]
        public IEnumerable<Claim> Claims
        {
            get { return mClaims; }
            // ToList takes a copy, so later changes to the source sequence are not seen; null
            // stays null and marks the claims as not set.
            set { mClaims = value?.ToList(); }
        }

        [JsonIgnore]
        public bool IsClaimsIdentitySet => mClaims != null;

        public T GetObject<T>(string key)
        {
            var formattedKey = string.Format(key, Id);
            var claims = mClaims ?? Enumerable.Empty<Claim>();

            if (typeof(T) == typeof(bool))
            {
                // A bool request is a permission check: true only if a Permission claim's value
                // equals the formatted key, ignoring case.
                object found = claims.Any(c => c.Type == PERMISSION_CLAIM && string.Equals(c.Value, formattedKey, StringComparison.OrdinalIgnoreCase));
                return (T)found;
            }

            var claim = claims.FirstOrDefault(c => c.Type == formattedKey);
            // A missing claim gives default(T); an unparsable value does too, through ClaimValue.
            return claim == null ? default(T) : ClaimValue.Convert<T>(claim.Value);
        }
    }
}
