/*
 * Declares one authorization check, offered both as a blocking call and as an async call with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// An authorization check.
    /// </summary>
    public interface IAuthorizeProvider
    {
        IAuthorizationResult Authorize(IAuthorizationArgs args);

        Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct);
    }
}
