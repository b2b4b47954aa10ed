namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Sign-in provider settings an OIDC client is built from.
    /// </summary>
    public interface IProvider
    {
        string Issuer { get; }

        string ClientId { get; }

        string RedirectUri { get; }

        string Scopes { get; }
    }
}
