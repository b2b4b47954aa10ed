/*
 * Holds one user's sign-in state in both a live ClaimsIdentity and a database row. The claims
 * constructor copies each claim into a column and keeps the whole claim set as JSON in
 * StoredClaims. A row loaded through the parameterless constructor has no identity; the
 * ClaimsIdentity getter rebuilds it from StoredClaims on first use. Properties marked NotMapped
 * and GetObject then read from that rebuilt identity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Claims;
using AVAIL.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// The signed-in (or anonymous) user. Built from the server's claims at login and stored in
    /// avail.db; the claims are kept in a text column so the identity can be rebuilt after a
    /// restart.
    /// </summary>
    [Table("local_credentials")]
    public class LocalCredentials : ILocalCredentials
    {
        private ClaimsIdentity mClaimsIdentity;

        public LocalCredentials()
        {
        }

        /// <summary>
        /// mClaimsIdentity must be set before the GetObject calls below, because GetObject reads
        /// through the ClaimsIdentity getter. A null identity leaves StoredClaims null and every
        /// property at its default.
        /// </summary>
        public LocalCredentials(ClaimsIdentity claimsIdentity)
        {
            mClaimsIdentity = claimsIdentity;
            StoredClaims = SerializeClaims(claimsIdentity);

            if (claimsIdentity == null)
            {
                return;
            }

            InstanceId = GetObject<Guid>(nameof(InstanceId));
            AvailUserId = GetObject<Guid?>(nameof(AvailUserId));
            AccountId = GetObject<Guid?>(nameof(AccountId));
            NamespaceId = GetObject<Guid>(nameof(NamespaceId));
            Email = GetObject<string>(nameof(Email));
            DisplayName = GetObject<string>(nameof(DisplayName));
            AccessToken = GetObject<string>(nameof(AccessToken));
            RefreshToken = GetObject<string>(nameof(RefreshToken));
            IsAnonymous = GetObject<bool>(nameof(IsAnonymous));
            // A missing or empty Expiry claim becomes DateTime.MinValue rather than null, because
            // the column is not nullable.
            var expiry = GetObject<DateTime?>(nameof(Expiry));
            Expiry = expiry.HasValue ? expiry.Value.ToUniversalTime() : DateTime.MinValue;
        }

        [Key]
        [Column("id")]
        public Guid Id { get; set; }

        [Column("instance_id")]
        public Guid InstanceId { get; set; }

        [Column("is_anonymous")]
        public bool IsAnonymous { get; set; }

        [Column("email")]
        public string Email { get; set; }

        [Column("avail_user_id")]
        public Guid? AvailUserId { get; set; }

        [Column("account_id")]
        public Guid? AccountId { get; set; }

        [Column("namespace_id")]
        public Guid NamespaceId { get; set; }

        [Column("access_token")]
        public string AccessToken { get; set; }

        [Column("refresh_token")]
        public string RefreshToken { get; set; }

        [Column("expiry")]
        public DateTime Expiry { get; set; }

        [Column("display_name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// The claims of <see cref="ClaimsIdentity"/> as JSON, for storage.
        /// </summary>
        [Column("claims")]
        [JsonIgnore]
        public string StoredClaims { get; set; }

        [NotMapped]
        [JsonIgnore]
        public ClaimsIdentity ClaimsIdentity
        {
            get
            {
                // A row read from the database arrives with only StoredClaims. The identity is
                // rebuilt once and cached, so later reads skip the JSON parse.
                if (mClaimsIdentity == null && !string.IsNullOrEmpty(StoredClaims))
                {
                    mClaimsIdentity = DeserializeClaims(StoredClaims);
                }

                return mClaimsIdentity;
            }
        }

        /// <summary>
        /// These values are read from the claims on each access and have no column of their own.
        /// They are therefore only as current as StoredClaims.
        /// </summary>
        [NotMapped]
        public Guid? PriravioUserId => GetObject<Guid?>(nameof(PriravioUserId));

        [NotMapped]
        public bool IsLicensed => GetObject<bool>(nameof(IsLicensed));

        [NotMapped]
        public bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

        /// <summary>
        /// A signed-in user whose refresh token was kept ("remember me").
        /// </summary>
        [NotMapped]
        public bool IsPersistingLogin => !IsAnonymous && !string.IsNullOrEmpty(RefreshToken);

        /// <summary>
        /// Only the first claim of the given type is used. A missing claim, or a null identity,
        /// gives default(T): Guid.Empty for Guid, null for Guid?, false for bool.
        /// </summary>
        public T GetObject<T>(string key)
        {
            var claim = ClaimsIdentity?.FindFirst(key);
            return claim == null ? default(T) : ClaimValue.Convert<T>(claim.Value);
        }

        private static string SerializeClaims(ClaimsIdentity identity)
        {
            if (identity == null)
            {
                return null;
            }

            // Each claim is kept as a [type, value] pair, so other claim fields are not stored.
            // For example, authentication type "Bearer" with one claim of type "Email" and value
            // "x" becomes {"AuthenticationType":"Bearer","Claims":[["Email","x"]]}.
            var stored = new StoredIdentity
            {
                AuthenticationType = identity.AuthenticationType,
                Claims = identity.Claims.Select(c => new[] { c.Type, c.Value }).ToList()
            };
            return JsonConvert.SerializeObject(stored);
        }

        private static ClaimsIdentity DeserializeClaims(string json)
        {
            var stored = JsonConvert.DeserializeObject<StoredIdentity>(json);
            // A stored document with no Claims array gives an identity with no claims instead of
            // throwing. Each pair is read as element 0 for the type and element 1 for the value.
            var claims = (stored.Claims ?? new List<string[]>()).Select(c => new Claim(c[0], c[1]));
            return new ClaimsIdentity(claims, stored.AuthenticationType);
        }

        private class StoredIdentity
        {
            public string AuthenticationType { get; set; }

            public List<string[]> Claims { get; set; }
        }
    }
}
