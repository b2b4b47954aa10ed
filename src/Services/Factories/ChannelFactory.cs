/*
 * Creates new channel objects through a chain of overloads that fill in defaults and pass them on
 * to the five-argument version. That version assigns a fresh identifier, UTC timestamps, the local
 * user's display name and an unpublished index-type state.
 */
using System;
using AVAIL.Infrastructure.Interfaces.Factories;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure;
using Hydrogen.Net.Core.Models;
using IChannel = AVAIL.Infrastructure.Interfaces.IChannel;

namespace Hydrogen.Net.Services.Factories
{
    public class ChannelFactory : IChannelFactory
    {
        public ChannelFactory()
        {
        }

        public IChannel CreateChannel()
        {
            // The parameterless form gives an empty name, description and email, offline false and
            // an empty creator id.
            return CreateChannel(string.Empty, string.Empty, false, string.Empty);
        }

        public IChannel CreateChannel(string name, string description, string userEmail)
        {
            return CreateChannel(name, description, false, userEmail);
        }

        public IChannel CreateChannel(string name, string description, bool isOffline, string userEmail)
        {
            return CreateChannel(name, description, isOffline, Guid.Empty, userEmail);
        }

        /// <summary>
        /// DateCreated and DateModified each read DateTime.UtcNow separately, so they can differ by
        /// a tick. AuthorName is read from ApplicationContext.LocalCredentials, so those
        /// credentials must be present before a channel is created. The isOffline argument is
        /// passed in but no line here assigns it to the channel. Source and cloud channel ids start
        /// as Guid.Empty.
        /// </summary>
        public IChannel CreateChannel(string name, string description, bool isOffline, Guid creatorUserId, string userEmail)
        {
            Channel newChannel = new Channel();
            newChannel.Id = Guid.NewGuid();
            newChannel.Name = name;
            newChannel.Description = description;
            newChannel.CreatorUserId = creatorUserId;
            newChannel.DateCreated = DateTime.UtcNow;
            newChannel.DateModified = DateTime.UtcNow;
            newChannel.UserEmail = userEmail;
            newChannel.AuthorName = ApplicationContext.LocalCredentials.DisplayName;
            newChannel.PublishStatus = PublishStatusEnum.NOT_PUBLISHED;
            newChannel.Type = ChannelTypeEnum.INDEX;
            newChannel.SourceChannelId = Guid.Empty;
            newChannel.CloudChannelId = Guid.Empty;
            
            return newChannel;
        }
    }
}
