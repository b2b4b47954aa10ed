/*
 * Wraps a group of channels behind one channel that reports every identity field, claim and lookup
 * of its instance channel. The grouped channels are only held in the Channels list, which none of
 * these members read.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Core.Models.Channels
{
    /// <summary>
    /// A channel shown in place of a group of channels; it answers as its instance channel.
    /// </summary>
    public class CompositeChannel : IChannel
    {
        public CompositeChannel(IChannel instanceChannel)
        {
            // Rejecting null here keeps every forwarding member free of null checks later.
            InstanceChannel = instanceChannel ?? throw new ArgumentNullException(nameof(instanceChannel));
        }

        public IChannel InstanceChannel { get; }

        public IList<IChannel> Channels { get; } = new List<IChannel>();

        public Guid Id => InstanceChannel.Id;

        public string Name => InstanceChannel.Name;

        public string Description => InstanceChannel.Description;

        public string DownloadLocation => InstanceChannel.DownloadLocation;

        public string PreviewImage => InstanceChannel.PreviewImage;

        public Guid SourceChannelId => InstanceChannel.SourceChannelId;

        public bool IsGlobal => InstanceChannel.IsGlobal;

        public IEnumerable<Claim> Claims
        {
            get { return InstanceChannel.Claims; }
            // Setting claims writes through to the instance channel, so the change is also visible
            // to anyone holding that channel directly.
            set { InstanceChannel.Claims = value; }
        }

        public bool IsClaimsIdentitySet => InstanceChannel.IsClaimsIdentitySet;

        public T GetObject<T>(string key)
        {
            return InstanceChannel.GetObject<T>(key);
        }
    }
}
