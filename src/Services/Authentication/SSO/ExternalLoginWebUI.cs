using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Hydrogen.Net.Services.Authentication.SSO;
using IdentityModel.Client;

namespace Hydrogen.Net.Interface
{
    /// <summary>
    /// The sign-in window. It follows the provider's redirects itself and shows the provider's page
    /// when one needs the user; it completes when the navigation reaches the callback URI, with the
    /// response that URI carries. Closing the window cancels the sign-in (error "UserCancel").
    /// </summary>
    internal class ExternalLoginWebUI : WinFormsWebViewBase
    {
        private const int MAX_REDIRECTS = 20;
        private static readonly object mUiLock = new object();
        private static SynchronizationContext mUiContext;
        private readonly string mTitle;

        public ExternalLoginWebUI(string title)
        {
            mTitle = title;
        }

        public Task<AuthorizeResponse> AcquireAuthorizationAsync(Uri authorizeUri, Uri callbackUri)
        {
            return NavigateAsync(authorizeUri, callbackUri);
        }

        public Task Logout(Uri logoutUri, Uri postLogoutRedirectUri)
        {
            return NavigateAsync(logoutUri, postLogoutRedirectUri);
        }

        /// <summary>
        /// Shows the window on the sign-in windows' thread and completes with the callback response.
        /// </summary>
        private Task<AuthorizeResponse> NavigateAsync(Uri startUri, Uri callbackUri)
        {
            var result = new TaskCompletionSource<AuthorizeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            UiContext.Post(state =>
            {
                try
                {
                    var form = new Form { Text = mTitle, Width = 800, Height = 600, StartPosition = FormStartPosition.CenterScreen };
                    var browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
                    form.Controls.Add(browser);
                    Action<Uri> complete = uri =>
                    {
                        result.TrySetResult(new AuthorizeResponse(uri.AbsoluteUri));
                        form.Close();
                    };
                    browser.Navigating += (sender, e) =>
                    {
                        if (IsCallback(e.Url, callbackUri))
                        {
                            e.Cancel = true;
                            complete(e.Url);
                        }
                    };
                    form.Shown += async (sender, e) =>
                    {
                        try
                        {
                            var target = await FollowRedirectsAsync(startUri, callbackUri);
                            if (IsCallback(target, callbackUri))
                                complete(target);
                            else
                                browser.Navigate(target);
                        }
                        catch (Exception ex)
                        {
                            result.TrySetException(ex);
                            form.Close();
                        }
                    };
                    form.FormClosed += (sender, e) =>
                    {
                        result.TrySetResult(new AuthorizeResponse(callbackUri.AbsoluteUri + "?error=UserCancel"));
                        form.Dispose();
                    };
                    form.Show();
                }
                catch (Exception ex)
                {
                    result.TrySetException(ex);
                }
            }, null);
            return result.Task;
        }

        /// <summary>
        /// The thread all sign-in windows run on (single-threaded apartment, as forms need), started
        /// on first use and kept for the process: one message loop serves every window.
        /// </summary>
        private static SynchronizationContext UiContext
        {
            get
            {
                lock (mUiLock)
                {
                    if (mUiContext == null)
                    {
                        var ready = new ManualResetEventSlim();
                        Exception failure = null;
                        var thread = new Thread(() =>
                        {
                            try
                            {
                                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                                mUiContext = SynchronizationContext.Current;
                                ready.Set();
                                Application.Run();
                            }
                            catch (Exception ex)
                            {
                                // No window system (e.g. no display): the sign-in cannot be shown.
                                failure = ex;
                                ready.Set();
                            }
                        }) { Name = "Sign-in window thread", IsBackground = true };
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        ready.Wait();
                        if (mUiContext == null)
                            throw new InvalidOperationException("The sign-in window cannot be shown.", failure);
                    }

                    return mUiContext;
                }
            }
        }

        /// <summary>
        /// Follows the redirects from the URI (sending the Windows credentials where asked) and
        /// gives the callback URI once reached, else the first page that is not a redirect.
        /// </summary>
        private static async Task<Uri> FollowRedirectsAsync(Uri uri, Uri callbackUri)
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseDefaultCredentials = true }))
            {
                for (var hops = 0; hops < MAX_REDIRECTS && !IsCallback(uri, callbackUri); hops++)
                {
                    using (var response = await client.GetAsync(uri))
                    {
                        if (response.Headers.Location == null)
                            break;
                        uri = new Uri(uri, response.Headers.Location);
                    }
                }
            }

            return uri;
        }

        private static bool IsCallback(Uri uri, Uri callbackUri)
        {
            return uri.GetLeftPart(UriPartial.Path).Equals(callbackUri.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase);
        }
    }
}
