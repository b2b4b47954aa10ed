namespace Hydrogen.Net.Services
{
    /// <summary>
    /// ADFS 2.0 issues its token over the same WS-Trust 1.3 call with Windows credentials as
    /// PingFederate.
    /// </summary>
    internal class ADFS2LoginService : PingFederatedLoginService
    {
    }
}
