/*
 * Exercises sign-in through the login service that LoginServiceFactory returns for the current
 * environment variables, against user records in ServerStore and a sign-in provider started by
 * OidcProviderStub. The constructor saves the variables the tests change and the server's token
 * lifetime, and points XDG_CONFIG_HOME at a new folder. Dispose puts them back and signs the
 * TestHost user in again. Each test adds a user with a unique email and signs in by password or
 * through LoopbackBrowser, and Start simulates a program start. Results are checked in
 * ApplicationContext.LocalCredentials and in the credentials rows of the local database.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.App;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Services;
using Hydrogen.Net.Services.Factories;
using Hydrogen.Net.Stubs.Oidc;
using Xunit;
using LocalDatabase = Hydrogen.Net.DataAccess.Clients.AvailClient;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Sign-in through the login service LoginServiceFactory chooses, against the
    /// server and sign-in service stand-ins. Each test starts on an empty avail.db (a first start of
    /// its own) and ends with the test user of <see cref="TestHost"/> signed in again.
    /// </summary>
    public class SignInTests : IDisposable
    {
        /// <summary>
        /// The environment variables these tests change; the constructor saves them and Dispose
        /// restores them by index, so both arrays keep the same order.
        /// </summary>
        private static readonly string[] SETTINGS =
        {
            "XDG_CONFIG_HOME", "AVAIL_OIDC_AUTHORITY", "AVAIL_EXTERNAL_LOGIN", "AVAIL_EXTERNAL_AUTHORITY",
            "AVAIL_EXTERNAL_CLIENT_ID", "AVAIL_EXTERNAL_REDIRECT_URI"
        };

        /// <summary>
        /// Loopback address given as AVAIL_EXTERNAL_REDIRECT_URI to the external login services.
        /// </summary>
        private const string REDIRECT_URI = "http://127.0.0.1:7890/callback";

        private readonly string[] mSavedSettings;
        private readonly int mSavedTokenLifetime;

        public SignInTests()
        {
            // Fails at once if the host has no provider, before any state is saved.
            Assert.NotNull(TestHost.Provider);
            // An unset variable is saved as null, and SetEnvironmentVariable with null deletes it,
            // so Dispose also removes variables that a test set.
            mSavedSettings = SETTINGS.Select(Environment.GetEnvironmentVariable).ToArray();
            mSavedTokenLifetime = ServerStore.Read(d => d.TokenLifetimeMinutes);
            // A new Guid folder for each test, so configuration written by earlier tests is not
            // seen.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestHost.PathOf("signin", Guid.NewGuid().ToString("N"), "x"));
        }

        public void Dispose()
        {
            for (var i = 0; i < SETTINGS.Length; i++)
            {
                Environment.SetEnvironmentVariable(SETTINGS[i], mSavedSettings[i]);
            }
            ServerStore.Change(d => d.TokenLifetimeMinutes = mSavedTokenLifetime);
            // Signing the TestHost user in last leaves later tests signed in, whatever user or
            // anonymous session this test left behind.
            TestHost.SignIn();
        }

        [Fact]
        public async Task FirstStartIsAnonymousAndRememberedSignInIsRestoredAtRestart()
        {
            // The password is stored as plain text in the server's user record; the same string is
            // passed through TestHost.Secure to sign in.
            var email = AddUser("pw-1");

            // On a first start with no stored credentials, the check succeeds and leaves exactly
            // one anonymous row with a non-empty InstanceId.
            Assert.True(Program.IsSuccess(Start(LoginServiceFactory.GetLoginService())));
            var stored = StoredCredentials().Single();
            Assert.True(stored.IsAnonymous);
            Assert.NotEqual(Guid.Empty, stored.InstanceId);
            Assert.Equal(ApplicationContext.LocalCredentials.AvailUserId, stored.AvailUserId);

            // The last argument is true here, and false in the test of a sign-in that is not
            // remembered; the restart below relies on this sign-in being kept.
            var status = await LoginServiceFactory.GetLoginService().LoginAsync(email, TestHost.Secure("pw-1"), true);
            Assert.True(Program.IsSuccess(status), status.ToString());
            var signedIn = ApplicationContext.LocalCredentials;
            Assert.False(signedIn.IsAnonymous);
            Assert.Equal(email, signedIn.Email);
            Assert.Equal(TestHost.AccountId, signedIn.AccountId);

            // A restart: a new login service reads avail.db and renews with the stored refresh token.
            status = Start(LoginServiceFactory.GetLoginService());
            Assert.True(Program.IsSuccess(status), status?.ToString());
            Assert.Equal(email, ApplicationContext.LocalCredentials.Email);
            Assert.Equal(signedIn.AvailUserId, ApplicationContext.LocalCredentials.AvailUserId);
            // A different access token shows that the start renewed the session rather than
            // reusing the stored token.
            Assert.NotEqual(signedIn.AccessToken, ApplicationContext.LocalCredentials.AccessToken);
        }

        [Fact]
        public async Task SignInNotRememberedGivesAnonymousStartKeepingTheEmail()
        {
            var email = AddUser("pw-2");
            var login = LoginServiceFactory.GetLoginService();
            // Signed in with false: at the next start the session is anonymous with no AccountId,
            // but the email is kept.
            Assert.True(Program.IsSuccess(await login.LoginAsync(email, TestHost.Secure("pw-2"), false)));

            Assert.True(Program.IsSuccess(Start(LoginServiceFactory.GetLoginService())));
            Assert.True(ApplicationContext.LocalCredentials.IsAnonymous);
            Assert.Equal(email, ApplicationContext.LocalCredentials.Email);
            Assert.Null(ApplicationContext.LocalCredentials.AccountId);
            var stored = StoredCredentials().Single();
            Assert.True(stored.IsAnonymous);
            Assert.NotEqual(Guid.Empty, stored.InstanceId);
        }

        [Fact]
        public async Task WrongPasswordGivesE0000017AndKeepsTheAnonymousSession()
        {
            var email = AddUser("pw-3");
            var login = LoginServiceFactory.GetLoginService();
            Assert.True(Program.IsSuccess(Start(login)));

            var status = await login.LoginAsync(email, TestHost.Secure("wrong"), true);

            // The status is cast to CallStatus to read its error code.
            Assert.Equal("E0000017", ((CallStatus)status).Code);
            Assert.True(ApplicationContext.LocalCredentials.IsAnonymous);
            Assert.True(StoredCredentials().Single().IsAnonymous);
        }

        [Fact]
        public async Task ValidateAccessTokenFailsWithinThreeMinutesOfExpiry()
        {
            var email = AddUser("pw-4");
            var login = LoginServiceFactory.GetLoginService();
            Assert.True(Program.IsSuccess(await login.LoginAsync(email, TestHost.Secure("pw-4"), true)));
            // The first token is issued with the saved lifetime, which is long enough to validate.
            Assert.True(login.ValidateAccessToken());

            // With a lifetime of 2 minutes, a token issued now is already within the 3-minute
            // margin, so it fails validation at once.
            ServerStore.Change(d => d.TokenLifetimeMinutes = 2);
            Assert.True(Program.IsSuccess(await login.LoginAsync(email, TestHost.Secure("pw-4"), true)));
            Assert.False(login.ValidateAccessToken());
        }

        [Fact]
        public async Task RememberedPasswordSessionIsRenewedAtTheSignInServiceForItsOwnUser()
        {
            var email = AddUser("pw-5");
            // The provider is started for a different user, so a refresh that returned the
            // provider's user instead of the user who signed in would fail the email check.
            using (var provider = OidcProviderStub.Start(AddUser("unused")))
            {
                // Set before the login service is created.
                Environment.SetEnvironmentVariable("AVAIL_OIDC_AUTHORITY", provider.Authority);
                var login = LoginServiceFactory.GetLoginService();
                Assert.True(Program.IsSuccess(await login.LoginAsync(email, TestHost.Secure("pw-5"), true)));
                var signedIn = ApplicationContext.LocalCredentials;

                var status = await login.RefreshAsync();

                Assert.True(Program.IsSuccess(status), status.ToString());
                Assert.Equal(email, ApplicationContext.LocalCredentials.Email);
                Assert.NotEqual(signedIn.AccessToken, ApplicationContext.LocalCredentials.AccessToken);
            }
        }

        [Fact]
        public async Task BrowserSignInRefreshesAndSignOutDeletesStoredAndPluginCredentials()
        {
            // The provider signs in this email, so the browser sign-in returns this user; the
            // password is never used.
            var email = AddUser("unused");
            using (var provider = OidcProviderStub.Start(email))
            {
                Environment.SetEnvironmentVariable("AVAIL_OIDC_AUTHORITY", provider.Authority);
                var login = LoginServiceFactory.GetLoginService();

                var status = await login.LoginAsync(new LoopbackBrowser());
                Assert.True(Program.IsSuccess(status), status.ToString());
                var signedIn = ApplicationContext.LocalCredentials;
                Assert.Equal(email, signedIn.Email);
                Assert.Equal(TestHost.AccountId, signedIn.AccountId);
                Assert.NotNull(ApplicationContext.IdToken);

                status = await login.RefreshAsync();
                Assert.True(Program.IsSuccess(status), status.ToString());
                Assert.Equal(email, ApplicationContext.LocalCredentials.Email);
                Assert.NotEqual(signedIn.AccessToken, ApplicationContext.LocalCredentials.AccessToken);

                using (var database = new LocalDatabase())
                {
                    // A plugin credentials row is stored first, so the test can show that sign-out
                    // deletes it.
                    database.PluginCredentialsRepository.Insert(new PluginCredentials { Id = Guid.NewGuid(), AccessToken = "a", RefreshToken = "r" });
                    database.Save();
                }

                await login.LogoutAsync(new LoopbackBrowser());

                // Exactly one sign-out request reached the provider.
                Assert.Equal(1, provider.SignOutCount);
                Assert.DoesNotContain(StoredCredentials(), c => c.AvailUserId == signedIn.AvailUserId);
                using (var database = new LocalDatabase())
                {
                    Assert.Empty(database.PluginCredentialsRepository.Get());
                }
                Assert.True(ApplicationContext.LocalCredentials.IsAnonymous);
            }
        }

        [Fact]
        public async Task CancelledBrowserSignInGivesE0000027()
        {
            using (var provider = OidcProviderStub.Start(AddUser("unused")))
            {
                Environment.SetEnvironmentVariable("AVAIL_OIDC_AUTHORITY", provider.Authority);

                // With cancel: true, LoopbackBrowser cancels the browser step, which must give
                // E0000027.
                var status = await LoginServiceFactory.GetLoginService().LoginAsync(new LoopbackBrowser(cancel: true));

                Assert.Equal("E0000027", ((CallStatus)status).Code);
            }
        }

        [Fact]
        public async Task EachExternalProviderNameChoosesItsServiceWhichSignsInAtTheServer()
        {
            var email = AddUser("unused");
            using (var provider = OidcProviderStub.Start(email))
            {
                Environment.SetEnvironmentVariable("AVAIL_OIDC_AUTHORITY", provider.Authority);
                // All external sign-ins use the provider's authorize endpoint and the loopback
                // redirect.
                Environment.SetEnvironmentVariable("AVAIL_EXTERNAL_AUTHORITY", provider.AuthorizeEndpoint);
                Environment.SetEnvironmentVariable("AVAIL_EXTERNAL_CLIENT_ID", "hydrogen-external");
                Environment.SetEnvironmentVariable("AVAIL_EXTERNAL_REDIRECT_URI", REDIRECT_URI);

                // OIDC is expected to choose OIDCLoginService, while AZURE and ADFS3 both choose
                // AzureLoginService; each must sign in the provider's user.
                foreach (var name in new[] { "OIDC", "AZURE", "ADFS3" })
                {
                    var login = ExternalLogin(name, name == "OIDC" ? "OIDCLoginService" : "AzureLoginService");
                    var status = await login.LoginAsync(null);
                    Assert.True(Program.IsSuccess(status), name + ": " + status);
                    Assert.Equal(email, ApplicationContext.LocalCredentials.Email);
                    Assert.False(ApplicationContext.LocalCredentials.IsAnonymous);
                }

                // WS-Trust (WSTrustChannelFactory) is missing from Mono: the token request fails.
                foreach (var name in new[] { "PING", "ADFS2" })
                {
                    // PING is expected to choose PingFederatedLoginService and ADFS2 to choose
                    // ADFS2LoginService; both must fail with E0000001.
                    var login = ExternalLogin(name, name == "PING" ? "PingFederatedLoginService" : "ADFS2LoginService");
                    Assert.Equal("E0000001", ((CallStatus)(await login.LoginAsync(null))).Code);
                }
            }
        }

        /// <summary>
        /// A start of the program: the persistent-login check of a new login service, on a thread of its
        /// own, since it sets the thread principal, which Mono lets be set once per thread (.NET once per
        /// process).
        /// </summary>
        private static ICallStatus Start(ILoginService login)
        {
            // Join waits only until PersistentLoginCheckAsync has returned its task; GetResult
            // then blocks the calling thread until that task completes.
            Task<ICallStatus> check = null;
            var thread = new Thread(() => check = login.PersistentLoginCheckAsync());
            thread.Start();
            thread.Join();
            return check.GetAwaiter().GetResult();
        }

        private static ILoginService ExternalLogin(string name, string serviceName)
        {
            Environment.SetEnvironmentVariable("AVAIL_EXTERNAL_LOGIN", name);
            var login = LoginServiceFactory.GetLoginService();
            // Reads the private mWorker field by reflection to check the concrete service chosen;
            // if the field is renamed, GetField returns null and the GetValue call throws.
            var worker = typeof(LoginServiceWorker).GetField("mWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(login);
            Assert.Equal(serviceName, worker.GetType().Name);
            return login;
        }

        private static string AddUser(string password)
        {
            // A Guid in each email keeps the users added by different tests and runs apart in the
            // shared server data.
            var email = "signin-" + Guid.NewGuid().ToString("N") + "@example.test";
            ServerStore.Change(d => d.Users.Add(new UserRecord
            {
                Id = Guid.NewGuid(), Email = email, Password = password, DisplayName = "Sign-in User", AccountId = TestHost.AccountId
            }));
            return email;
        }

        private static LocalCredentials[] StoredCredentials()
        {
            using (var database = new LocalDatabase())
            {
                // ToArray reads every row before the database is disposed at the end of the using
                // block.
                return database.CredentialsRepository.Get().ToArray();
            }
        }

    }
}
