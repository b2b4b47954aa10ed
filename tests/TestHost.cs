/*
 * Builds the app's service provider once per test run with the same Program steps the app uses,
 * after the static constructor has pointed every config, data and log location at a fresh
 * temporary root and seeded the server store with one account and one user. The provider is lazy,
 * so the first test that touches it pays for the startup, and every later test shares its
 * services, session and server data. Helpers add channels and content to the store, sign in again,
 * build SecureStrings and find free loopback ports. Parallel test runs are disabled for the
 * assembly because tests share this state and process-wide environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.App;
using Hydrogen.Net.Core.Events;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// One composition per test run, made the way the start makes it, against the stand-ins, with
    /// every data folder under a fresh temporary root. It signs in as <see cref="EMAIL"/>.
    /// </summary>
    public static class TestHost
    {
        public const string EMAIL = "tester@example.test";
        public const string PASSWORD = "secret";

        /// <summary>
        /// The new Guid per run keeps each run's files apart from any other run's.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "hydrogen-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Guid UserId = Guid.NewGuid();
        public static readonly Guid AccountId = Guid.NewGuid();

        /// <summary>
        /// With the default Lazy mode, Start runs at most once even if first accesses race. If it
        /// throws, the exception is cached and rethrown on every later access, so one failed
        /// startup fails every test that uses Provider.
        /// </summary>
        private static readonly Lazy<ServiceProvider> mProvider = new Lazy<ServiceProvider>(Start);

        public static ServiceProvider Provider => mProvider.Value;

        public static T Get<T>() => Provider.GetRequiredService<T>();

        /// <summary>
        /// A path under the test root; its folder is created.
        /// </summary>
        public static string PathOf(params string[] parts)
        {
            // Example: PathOf("start", "x") returns Root/start/x and creates Root/start, but not
            // the file.
            var path = Path.Combine(Root, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>
        /// Adds a channel to the server's store in which the signed-in user may do the given actions.
        /// </summary>
        public static Guid AddChannel(string name, params string[] actions)
        {
            var id = Guid.NewGuid();
            // Permissions map the test user's id, as a string, to the action names, so only that
            // user gets them.
            ServerStore.Change(d => d.Channels.Add(new ChannelRecord
            {
                Id = id,
                Name = name,
                CreatorUserId = UserId,
                DateCreated = DateTime.UtcNow,
                DateModified = DateTime.UtcNow,
                Permissions = { [UserId.ToString()] = new List<string>(actions) }
            }));
            return id;
        }

        /// <summary>
        /// Adds a content item in the given channels to the server's store.
        /// </summary>
        public static Guid AddContent(string title, string location, params Guid[] channelIds)
        {
            var id = Guid.NewGuid();
            // The Avaid is a fresh random hex string, and the item has exactly one location.
            ServerStore.Change(d => d.Content.Add(new ContentRecord
            {
                Id = id,
                Title = title,
                Avaid = Guid.NewGuid().ToString("N"),
                DateCreated = DateTime.UtcNow,
                DateModified = DateTime.UtcNow,
                Locations = { location },
                ChannelIds = new List<Guid>(channelIds)
            }));
            return id;
        }

        /// <summary>
        /// Static field initializers run before this body, so Root is already set. The body runs
        /// before the first use of any member, and so before the lazy Start reads these variables.
        /// </summary>
        static TestHost()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(Root, "programdata"));
            Environment.SetEnvironmentVariable(ServerStore.DATA_FILE_SETTING, Path.Combine(Root, "server.json"));
            Environment.SetEnvironmentVariable("AVAIL_TOAST_LOG", Path.Combine(Root, "toasts.log"));
            Environment.SetEnvironmentVariable("AVAIL_ANALYTICS_LOG", Path.Combine(Root, "analytics.log"));
            Environment.SetEnvironmentVariable("AVAIL_CAD_HOST_LOG", Path.Combine(Root, "cadhost.log"));
            // Reload comes after the data-file variable is set, so the store is read from the new
            // location before the account and user are added.
            ServerStore.Reload();
            ServerStore.Change(d =>
            {
                d.Accounts.Add(new AccountRecord { Id = AccountId, Name = "Test account", NamespaceId = Guid.NewGuid() });
                d.Users.Add(new UserRecord { Id = UserId, Email = EMAIL, Password = PASSWORD, DisplayName = "Test User", AccountId = AccountId,
                    Settings = { ["IsRegistered"] = "true" } });
            });
        }

        /// <summary>
        /// Signs <see cref="EMAIL"/> in again, so the session carries what the server's data says now.
        /// </summary>
        public static void SignIn()
        {
            SignIn(Get<ILoginService>());
        }

        public static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        /// <summary>
        /// A loopback port that is free now.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the operating system choose a port. The listener is stopped at once, so
            // the port is free only as of this call, and something else could bind it before the
            // caller does.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private static void SignIn(ILoginService loginService)
        {
            // The third argument is false here, where the child's login in the start test passes
            // true. GetResult blocks and rethrows the task's own exception rather than an
            // AggregateException.
            var status = loginService.LoginAsync(EMAIL, Secure(PASSWORD), false).GetAwaiter().GetResult();
            Assert.True(Program.IsSuccess(status), "sign-in of the test user failed: " + status);
        }

        /// <summary>
        /// The steps follow the app's order: compose, start, Program.SignIn, then an explicit
        /// sign-in that asserts success. An empty authentication status change is then published,
        /// and hashing is started last, after the signed-in session exists.
        /// </summary>
        private static ServiceProvider Start()
        {
            var provider = Program.Compose();
            Program.Start(provider);
            Program.SignIn(provider);
            SignIn(provider.GetRequiredService<ILoginService>());
            EventAggregator.GetEvent<AuthenticationStatusChangeEvent>().Publish(new AuthenticationStatusChangeEventArgs());
            Program.StartHashing(provider);
            return provider;
        }
    }
}
