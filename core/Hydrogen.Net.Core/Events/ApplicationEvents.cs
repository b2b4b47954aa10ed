using System;
using AVAIL.Infrastructure.Events;

namespace Hydrogen.Net.Core.Events
{
    /// <summary>
    /// Published when the application is about to exit.
    /// </summary>
    public class ApplicationExitingEvent : PubSubEvent<ApplicationExitingEventArgs>
    {
    }

    public class ApplicationExitingEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Published when the user signed in or out.
    /// </summary>
    public class AuthenticationStatusChangeEvent : PubSubEvent<AuthenticationStatusChangeEventArgs>
    {
    }

    public class AuthenticationStatusChangeEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Published after the sign-in was refreshed.
    /// </summary>
    public class AuthenticationStatusRefreshEvent : PubSubEvent
    {
    }

    /// <summary>
    /// Asks the plug-in bridge to send its last message again (a plug-in connected).
    /// </summary>
    public class ResendPluginMessage : PubSubEvent
    {
    }

    /// <summary>
    /// A search asked for by the plug-in.
    /// </summary>
    public class SearchEvent : PubSubEvent<SearchEventArgs>
    {
    }

    public class SearchEventArgs : EventArgs
    {
        public string Query { get; set; }
    }

    /// <summary>
    /// Link events.
    /// </summary>
    public static class NavigationEvents
    {
        /// <summary>
        /// Published when a link was stored for navigation.
        /// </summary>
        public class LinkAvailableEvent : PubSubEvent<LinkAvailableEventArgs>
        {
        }

        public class LinkAvailableEventArgs : EventArgs
        {
            public LinkAvailableEventArgs(string link, bool isValid)
            {
                Link = link;
                IsValid = isValid;
            }

            public string Link { get; }

            public bool IsValid { get; }
        }
    }
}
