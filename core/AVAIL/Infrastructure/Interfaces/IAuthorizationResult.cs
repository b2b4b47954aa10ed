namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Outcome of an authorization check; ErrorCode "E0000000" means allowed.
    /// </summary>
    public interface IAuthorizationResult
    {
        AlertTypes AlertType { get; }

        string Message { get; }

        string ErrorCode { get; }

        bool Result { get; }
    }
}
