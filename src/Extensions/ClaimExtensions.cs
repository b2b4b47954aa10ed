using System.Security.Claims;

namespace Hydrogen.Net.Extensions
{
    public static class ClaimExtensions
    {
        /// <summary>
        /// The permission part of a resource permission claim, e.g. "Edit" for
        /// "Channel.&lt;id&gt;.Edit"; the whole value when it has no resource part.
        /// </summary>
        public static string ResourcePermissionValue(this Claim claim)
        {
            var value = claim.Value ?? string.Empty;
            var typeEnd = value.IndexOf('.');
            var idEnd = typeEnd < 0 ? -1 : value.IndexOf('.', typeEnd + 1);
            return idEnd < 0 ? value : value.Substring(idEnd + 1);
        }
    }
}
