using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Services.Authorizations;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Hydrogen.Net.Tests")]

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Holds one of each authorization provider and answers an authorization request with the
    /// provider of the given type. Init builds the providers.
    /// </summary>
    public class AuthorizationService : IAuthorizationService
    {
        private readonly ILoginService mLoginService;
        private readonly IChannelService mChannelService;
        private readonly Dictionary<Type, AbstractAuthorizeProvider> mProviders = new Dictionary<Type, AbstractAuthorizeProvider>();

        public AuthorizationService(ILoginService loginService, IChannelService channelService)
        {
            mLoginService = loginService;
            mChannelService = channelService;
        }

        public void Init()
        {
            mProviders.Clear();
            foreach (var provider in new AbstractAuthorizeProvider[]
            {
                new AccessMarketplaceChannelAuthorization(mLoginService),
                new AddFlagAuthorize(mLoginService),
                new ConsumeChannelAuthorize(),
                new CreateChannelAuthorize(mChannelService),
                new DefineDownloadLocationAuthorize(mLoginService),
                new DeleteChannelAuthorize(mLoginService),
                new DownloadContentAuthorize(mLoginService),
                new EditChannelAuthorize(mLoginService),
                new IndexContentAuthorization(mChannelService),
                new LoadClaimsAuthorization(mLoginService),
                new OpenContentAuthorize(mLoginService),
                new OpenLocationAuthorize(mLoginService),
                new PublisherAuthorize(),
                new RemoveContentAuthorization(),
                new RemoveFlagAuthorize(mLoginService),
                new ResyncContentAuthorization(),
                new ShareChannelAuthorize(mLoginService),
                new TagEditorAuthorize(),
                new UseApplicationAuthorization()
            })
            {
                mProviders[provider.GetType()] = provider;
            }
        }

        public IAuthorizationResult Authorize<TProvider>(IAuthorizationArgs args) where TProvider : AbstractAuthorizeProvider
        {
            return GetProvider<TProvider>().Authorize(args);
        }

        public Task<IAuthorizationResult> AuthorizeAsync<TProvider>(IAuthorizationArgs args, CancellationToken ct = default(CancellationToken)) where TProvider : AbstractAuthorizeProvider
        {
            return GetProvider<TProvider>().AuthorizeAsync(args, ct);
        }

        private AbstractAuthorizeProvider GetProvider<TProvider>()
        {
            // A service made by the container without Init builds its providers on first use.
            if (mProviders.Count == 0)
            {
                Init();
            }

            return mProviders[typeof(TProvider)];
        }
    }
}
