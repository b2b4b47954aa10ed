namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// The user's account.
    /// </summary>
    public interface IAccountService
    {
    }
}
