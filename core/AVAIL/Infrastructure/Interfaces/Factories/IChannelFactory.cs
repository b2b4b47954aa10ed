/*
 * Declares the ways to build an IChannel, from an empty one up to one with a name, description,
 * offline flag, creator id and the user's e-mail.
 */
using System;
using AVAIL.Infrastructure.Interfaces;

namespace AVAIL.Infrastructure.Interfaces.Factories
{
    /// <summary>
    /// Makes new channels.
    /// </summary>
    public interface IChannelFactory
    {
        IChannel CreateChannel();

        IChannel CreateChannel(string name, string description, string userEmail);

        IChannel CreateChannel(string name, string description, bool isOffline, string userEmail);

        IChannel CreateChannel(string name, string description, bool isOffline, Guid creatorUserId, string userEmail);
    }
}
