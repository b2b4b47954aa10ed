// Stand-in for the content server's client library (Avail.WebAPI.SDK): the answer types of the
// server calls that the callers know only by their interfaces.
using System;
using AVAIL.Infrastructure.Interfaces;

namespace Avail.WebAPI.SDK.Models
{
    /// <summary>
    /// The plan of an account. A plan is unpaid unless its data says otherwise: Status other than
    /// "GOOD" and IsLicensed false.
    /// </summary>
    public class Plan : IPlan
    {
        public Guid AccountId { get; set; }

        public string Status { get; set; } = "TRIAL";

        public bool IsLicensed { get; set; }

        public string DownloadLocation { get; set; }

        public int ContentThreshold { get; set; } = 100;

        public int ChannelThreshold { get; set; } = 1;
    }

    /// <summary>
    /// A flag users may set on content (its tag key and value); AccountId null = every account.
    /// </summary>
    public class FlagConfiguration : IFlagConfiguration
    {
        public Guid? AccountId { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// A named base path that dynamic paths are resolved against.
    /// </summary>
    public class DynamicPathConfig : IDynamicPathConfig
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// A tag (key and value) used by content of a channel.
    /// </summary>
    public class ChannelParameter : IChannelParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// The sign-in provider the server names for a login.
    /// </summary>
    public class LoginProvider : IProvider
    {
        public string Issuer { get; set; }

        public string ClientId { get; set; }

        public string RedirectUri { get; set; }

        public string Scopes { get; set; }
    }
}
