namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Result of a sign-in call.
    /// </summary>
    public interface ICallStatus
    {
    }
}
