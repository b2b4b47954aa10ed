/*
 * Registers the application's services and the element SDK types into a Microsoft dependency
 * injection container, nearly all as singletons, so each resolves to one shared instance per
 * provider, created on first request. AddAvail calls AddElementsSDK first, then adds
 * interface-to-class mappings and several factory lambdas. Those lambdas run only when their
 * service is first resolved, so they can depend on registrations added later in the method. Both
 * methods return the same collection for chaining.
 */
using AVAIL.Elements.Implementations;
using AVAIL.Elements.Interfaces;
using AVAIL.Elements.SDK;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.DataAccess.Clients;
using Hydrogen.Net.DataAccess.Interfaces;
using Hydrogen.Net.Services;
using Hydrogen.Net.Services.Cloud;
using Hydrogen.Net.Services.Factories;
using Hydrogen.Net.Services.Indexing;
using Hydrogen.Net.Services.Palettes;
using Hydrogen.Net.Services.Plugins;
using AVAIL.Infrastructure.Interfaces.Factories;
using Avail.Plugin;
using ILoginService = AVAIL.Infrastructure.Interfaces.ILoginService;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAvail(this IServiceCollection services)
        {
            services.AddElementsSDK();

            // ***** Open Avail UI Services ***** //

            // Hydrogen-Net-Core services... //
            services.AddSingleton<IAnalyticsService, AnalyticsService>();
            services.AddSingleton<IAuthorizationService, AuthorizationService>();
            // This second IAuthorizationService registration comes after the type mapping, so a
            // single resolve returns the factory-built instance, while resolving
            // IEnumerable<IAuthorizationService> yields both.
            services.AddSingleton<IAuthorizationService>(sp =>
            {
                // ILoginService and IChannelService are registered further down; this works
                // because the lambda runs at resolve time, not during registration.
                var loginService = sp.GetRequiredService<ILoginService>();
                var hostChannel = sp.GetRequiredService<IChannelService>();
                return AuthorizationServiceFactory.GetAuthorizationService(loginService, hostChannel);
            });
            services.AddSingleton<AVAIL.Infrastructure.Interfaces.ISettingsService, SettingsService>();
            services.AddSingleton<IChannelService, ChannelService>();
            services.AddSingleton<IRecentSearchesService, RecentSearchesService>();
            services.AddSingleton<ILinkService, LinkService>();
            services.AddSingleton<ILinkNavigationService, LinkNavigationService>();
            services.AddSingleton<IParameterService, ParameterService>();
            services.AddSingleton<IContentService, ContentService>();
            services.AddSingleton<IDownloadService, DownloadService>();
            services.AddSingleton<IAccountService, AccountService>();
            services.AddSingleton<IKeyCardsService, KeyCardsService>();
            services.AddSingleton<IDynamicPathService, DynamicPathService>();
            services.AddSingleton<IChannelGroupService, ChannelGroupService>();
            services.AddSingleton<IAddinApplicationService, AddinApplicationService>();
            services.AddSingleton<ISynchronizationService, SynchronizationService>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddSingleton<IIndexContentService, IndexContentService>();
            services.AddSingleton<IPaletteService, PaletteService>();
            services.AddSingleton<IElementService, ElementService>();
            // One concrete AddinService singleton; the next two lines forward both IAddinService
            // and IAddinRegisterService to this same instance instead of creating separate ones.
            services.AddSingleton<AddinService>();
            services.AddSingleton<IAddinService>(sp => sp.GetRequiredService<AddinService>());
            services.AddSingleton<IAddinRegisterService>(sp => sp.GetRequiredService<AddinService>());
            // LoginServiceFactory is called lazily, once, when ILoginService is first requested.
            services.AddSingleton<ILoginService>(sp =>
                LoginServiceFactory.GetLoginService()
            );
            // Concrete-only registrations such as this, AWSCloudService and HashingService can be
            // resolved only by their class type.
            services.AddSingleton<ThumbnailService>();
            // DataAccess & Cloud... //
            services.AddSingleton<IContentCacheClient, ContentCacheClient>();
            services.AddSingleton<IJobQueueManager, JobQueueManager>();
            services.AddSingleton<ICloudJobFactory, CloudJobFactory>();
            services.AddSingleton<AWSCloudService>();
            services.AddSingleton<AVAIL.Infrastructure.Interfaces.IPluginService, PluginService>();
            services.AddSingleton<IScanService, ScanService>();
            services.AddSingleton<HashingService>();
            // ***** END Open Avail UI Services ***** //
            return services;
        }

        /// <summary>
        /// Adds the element storage and communicator singletons; AddAvail calls it, and it can also
        /// be used on its own.
        /// </summary>
        public static IServiceCollection AddElementsSDK(this IServiceCollection services)
        {
            services.AddSingleton<IFileStorage, BinaryFileStorage>();
            services.AddSingleton<IElementCommunicator, ElementCommunicator>();
            return services;
        }
    }
}
