namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Input of an authorization check.
    /// </summary>
    public interface IAuthorizationArgs
    {
        ILocalCredentials Credentials { get; }
    }
}
