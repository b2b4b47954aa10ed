// Stand-in for the content server: the records of the server's state kept by ServerStore (the
// JSON data file has exactly this shape; see the comment at the top of ServerStore.cs).
using System;
using System.Collections.Generic;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Models;
using Avail.WebAPI.SDK.Models;
using Hydrogen.Net.Core.Models;
using Newtonsoft.Json.Linq;

namespace Avail.WebAPI.SDK.Server
{
    /// <summary>
    /// The whole state of the content server stand-in.
    /// </summary>
    public class ServerData
    {
        public int TokenLifetimeMinutes { get; set; } = 60;

        /// <summary>
        /// Calls the server answers with 405 (Method Not Allowed): a sub-client name ("Applications")
        /// or a sub-client and member ("ChannelGroups.GetApplicationsAsync").
        /// </summary>
        public List<string> UnsupportedCalls { get; set; } = new List<string>();

        public List<AccountRecord> Accounts { get; set; } = new List<AccountRecord>();

        public List<UserRecord> Users { get; set; } = new List<UserRecord>();

        public List<Plan> Plans { get; set; } = new List<Plan>();

        public List<TokenRecord> Tokens { get; set; } = new List<TokenRecord>();

        public List<ChannelRecord> Channels { get; set; } = new List<ChannelRecord>();

        public List<ContentRecord> Content { get; set; } = new List<ContentRecord>();

        public List<Category> Categories { get; set; } = new List<Category>();

        public List<ChannelGroup> ChannelGroups { get; set; } = new List<ChannelGroup>();

        public List<AddinApplication> Applications { get; set; } = new List<AddinApplication>();

        public List<DynamicPath> DynamicPaths { get; set; } = new List<DynamicPath>();

        public List<DynamicPathConfig> DynamicPathConfig { get; set; } = new List<DynamicPathConfig>();

        public List<LinkRecord> Links { get; set; } = new List<LinkRecord>();

        public List<KeyCardLayout> KeyCardLayouts { get; set; } = new List<KeyCardLayout>();

        public List<RecentSearchRecord> RecentSearches { get; set; } = new List<RecentSearchRecord>();

        public List<FlagConfiguration> FlagConfigurations { get; set; } = new List<FlagConfiguration>();

        public ApplicationConfiguration ApplicationConfiguration { get; set; } = new ApplicationConfiguration();

        public List<SynchronizationSequence> SyncSequences { get; set; } = new List<SynchronizationSequence>();

        public List<ChangeLogItemDTO> ChangeLogs { get; set; } = new List<ChangeLogItemDTO>();

        public List<FileRootFolderRecord> FileRootFolders { get; set; } = new List<FileRootFolderRecord>();
    }

    public class AccountRecord
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid NamespaceId { get; set; }

        /// <summary>
        /// Cloud storage credentials handed out at login as "&lt;accountId&gt;_internal_access",
        /// "&lt;accountId&gt;_internal_secret" and "sessionToken".
        /// </summary>
        public string S3AccessKey { get; set; }

        public string S3SecretKey { get; set; }

        public string S3SessionToken { get; set; }

        /// <summary>
        /// Further claims given to every user of the account (claim type = key).
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    }

    public class UserRecord
    {
        public Guid Id { get; set; }

        public string Email { get; set; }

        public string Password { get; set; }

        public string DisplayName { get; set; }

        public Guid? AccountId { get; set; }

        public Guid? PriravioUserId { get; set; }

        /// <summary>
        /// The stand-in user of an installation that has not signed in (made at anonymous login).
        /// </summary>
        public bool IsAnonymous { get; set; }

        public Guid? InstanceId { get; set; }

        /// <summary>
        /// Further claims given to the user (claim type = key), e.g. "ThumbnailLocation",
        /// "IsRegistered", "PublishMode", "DefineDownload", "Content.Resync", "Plugin.SeeProjectMode".
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    }

    public class TokenRecord
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public Guid UserId { get; set; }

        public Guid InstanceId { get; set; }

        public DateTime Expiry { get; set; }

        /// <summary>
        /// The sign-in provider's token a single sign-on login was made with.
        /// </summary>
        public string AuthorityAccessToken { get; set; }
    }

    public class ChannelRecord
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public ChannelTypeEnum Type { get; set; }

        public PublishStatusEnum PublishStatus { get; set; }

        public Guid CreatorUserId { get; set; }

        public string AuthorName { get; set; }

        public string UserEmail { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public string DownloadLocation { get; set; }

        public string PreviewImage { get; set; }

        public bool IsGlobal { get; set; }

        public Guid SourceChannelId { get; set; }

        public Guid CloudChannelId { get; set; }

        /// <summary>
        /// Members: user id (or e-mail) to the actions the user may take, e.g. "Read", "Edit",
        /// "EditName", "EditDescription", "AddTag", "Flag", "Download", "DefineDownload",
        /// "OpenContent", "OpenLocation", "IndexContent", "RemoveContent", "Delete", "Share", "Copy".
        /// Each action becomes a claim Permission = "Channel.&lt;id&gt;.&lt;Action&gt;".
        /// </summary>
        public Dictionary<string, List<string>> Permissions { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// States given to every member as Permission claims too, e.g. "IsLocked", "VendorAuthorization".
        /// </summary>
        public List<string> Flags { get; set; } = new List<string>();

        /// <summary>
        /// Tag keys whose values the channel restricts (the key-restricted channel parameters).
        /// </summary>
        public List<string> RestrictedKeys { get; set; } = new List<string>();

        /// <summary>
        /// Items published to this (cloud) channel with the URLs of their uploaded files.
        /// </summary>
        public List<CloudContent> PublishedContent { get; set; } = new List<CloudContent>();
    }

    public class ContentRecord
    {
        public Guid Id { get; set; }

        /// <summary>
        /// SHA-256 of the file, base64.
        /// </summary>
        public string Avaid { get; set; }

        public string Title { get; set; }

        public string DisplayTitle { get; set; }

        public string IndexPath { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public List<string> Locations { get; set; } = new List<string>();

        public List<Guid> ChannelIds { get; set; } = new List<Guid>();

        public List<ParameterRecord> Parameters { get; set; } = new List<ParameterRecord>();

        public List<OwnersMetadata> Metadata { get; set; } = new List<OwnersMetadata>();

        public Thumbnail Thumbnail { get; set; }

        public List<CommentRecord> Comments { get; set; } = new List<CommentRecord>();

        public List<FlagRecord> Flags { get; set; } = new List<FlagRecord>();

        public List<RelationRecord> Related { get; set; } = new List<RelationRecord>();

        /// <summary>
        /// The connector (outside content source) the item comes from, and its id there.
        /// </summary>
        public Guid? ConnectorId { get; set; }

        public string ConnectorContentId { get; set; }
    }

    public class ParameterRecord
    {
        public string Key { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// The channel the tag was set in; null for a tag of the item itself.
        /// </summary>
        public Guid? ChannelId { get; set; }

        public bool IsGlobal { get; set; }

        public Guid? NamespaceId { get; set; }
    }

    public class CommentRecord
    {
        public Guid Id { get; set; }

        public Guid? AvailUserId { get; set; }

        public Guid? ChannelId { get; set; }

        public string Text { get; set; }

        public bool IsSystem { get; set; }

        public DateTime DateCreated { get; set; }
    }

    public class FlagRecord
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public Guid? ChannelId { get; set; }

        public Guid? AvailUserId { get; set; }

        public DateTime DateCreated { get; set; }
    }

    public class RelationRecord
    {
        public Guid TargetContentId { get; set; }

        public Guid? CategoryId { get; set; }
    }

    public class LinkRecord
    {
        public string Id { get; set; }

        /// <summary>
        /// The link's class ("&lt;full name&gt;, &lt;assembly&gt;") and the link as JSON.
        /// </summary>
        public string Type { get; set; }

        public JObject Data { get; set; }

        public Guid? CreatorUserId { get; set; }

        public DateTime DateCreated { get; set; }
    }

    public class RecentSearchRecord
    {
        public Guid Id { get; set; }

        public Guid UserId { get; set; }

        public string ChannelId { get; set; }

        public string SearchText { get; set; }

        public DateTime DateCreated { get; set; }
    }

    public class FileRootFolderRecord
    {
        public Guid? AccountId { get; set; }

        public string PathRoot { get; set; }

        public string Id { get; set; }
    }
}
