namespace Hydrogen.Net.Core.Authorization.Arguments
{
    /// <summary>
    /// Input of the marketplace channel access check; InvalidateClaims makes every polling pass
    /// fetch the channel's claims again.
    /// </summary>
    public class AccessChannelAuthArgs : ChannelAuthorizationArgs
    {
        public bool InvalidateClaims { get; set; }
    }
}
