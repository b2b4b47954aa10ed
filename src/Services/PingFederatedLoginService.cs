/*
 * Obtains a token from a WS-Trust 1.3 endpoint using the current Windows user's network
 * credentials, as the token step of the ExternalLoginService flow. The synchronous WCF issue call
 * is wrapped in Task.Run so that the async override does not block the caller's thread.
 */
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Tokens;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services
{
    internal class PingFederatedLoginService : ExternalLoginService
    {
        protected override Task<string> GetAccessTokenAsync()
        {
            return Task.Run(() => GetAccessToken());
        }

        protected string GetAccessToken()
        {
            LOG.Debug("PingFederatedLoginService.GetAccessToken() - begin");
            LOG.Debug($"PingFederatedLoginService.GetAccessToken() - authority = '{mAuthority}'");
            LOG.Debug($"PingFederatedLoginService.GetAccessToken() - realm = '{mRealm}'");
            LOG.Debug("PingFederatedLoginService.GetAccessToken() - Construct WS2007HttpBinding");
            var binding = new WS2007HttpBinding();
            // Transport security with a Windows message credential. With no security context
            // session and no service credential negotiation, each issue request is one
            // self-contained exchange.
            binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
            binding.Security.Message.EstablishSecurityContext = false;
            binding.Security.Message.NegotiateServiceCredential = false;
            LOG.Debug($"PingFederatedLoginService.GetAccessToken() - NegotiateServiceCredential = '{binding.Security.Message.NegotiateServiceCredential}'");
            LOG.Debug($"PingFederatedLoginService.GetAccessToken() - EstablishSecurityContext = '{binding.Security.Message.EstablishSecurityContext}'");
            LOG.Debug("PingFederatedLoginService.GetAccessToken() - Construct channel factory");
            var address = new EndpointAddress(mAuthority);
            var factory = new WSTrustChannelFactory(binding, address);
            factory.TrustVersion = TrustVersion.WSTrust13;
            // DefaultNetworkCredentials sends the signed-in Windows user's identity, so no user
            // name or password is asked for.
            factory.Credentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
            // MustUnderstandBehavior(false) lets the client accept responses whose mustUnderstand
            // headers it does not process.
            factory.Endpoint.EndpointBehaviors.Add(new MustUnderstandBehavior(false));
            LOG.Debug("PingFederatedLoginService.GetAccessToken() - construct RequestSecurityToken");
            // Asks for a bearer token to be issued, scoped to mRealm through AppliesTo.
            var rst = new RequestSecurityToken
            {
                RequestType = "http://schemas.microsoft.com/idfx/requesttype/issue",
                KeyType = "http://schemas.microsoft.com/idfx/keytype/bearer",
                AppliesTo = new EndpointReference(mRealm)
            };
            LOG.Debug("PingFederatedLoginService.GetAccessToken() - factory.CreateChannel()");
            var channel = factory.CreateChannel();
            LOG.Debug("PingFederatedLoginService.GetAccessToken() - channel.Issue()");
            GenericXmlSecurityToken rstr = channel.Issue(rst) as GenericXmlSecurityToken;
            LOG.Debug("PingFederatedLoginService.GetAccessToken() - end");

            // The issued token's raw XML is returned as the string result rather than a parsed
            // value.
            return rstr.TokenXml.OuterXml.ToString();
        }
    }
}
