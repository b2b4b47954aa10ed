/*
 * Blocks anonymous users from the tag editor with a toast E0000021 alert and allows everyone else.
 * Only the IsAnonymous flag on the credentials decides this; no claim check or permission key is
 * involved.
 */
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Authorization;

namespace Hydrogen.Net.Services.Authorizations
{
    public class TagEditorAuthorize : AbstractAuthorizeProvider
    {
        public TagEditorAuthorize() { }

        public override IAuthorizationResult Authorize(IAuthorizationArgs args)
        {
            // Casts directly and hands off to the private overload, so a wrong argument type
            // throws InvalidCastException.
            return Authorize((TagEditorAuthArgs) args);
        }

        public override Task<IAuthorizationResult> AuthorizeAsync(IAuthorizationArgs args, CancellationToken ct)
        {
            TagEditorAuthArgs authArgs = args as TagEditorAuthArgs;
            // The cancellation token is dropped, and the private overload returns an already
            // completed task.
            return AuthorizeAsync(authArgs);
        }
        private IAuthorizationResult Authorize(TagEditorAuthArgs args)
        {
            IAuthorizationResult auth = new AuthorizationResult();
            if (args.Credentials.IsAnonymous) 
                auth = new AuthorizationResult("E0000021") { AlertType = AlertTypes.Toast };
            return auth;
        }

        private Task<IAuthorizationResult> AuthorizeAsync(TagEditorAuthArgs args)
        {
            return Task.FromResult(Authorize(args));
        }
    }
}
