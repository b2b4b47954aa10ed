namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Runs the authorization checks.
    /// </summary>
    public interface IAuthorizationService
    {
    }
}
