// Stand-in for the user's web browser in an OIDC sign-in: an IdentityModel.OidcClient IBrowser that follows the
// provider's redirects with HttpClient (no automatic redirects) and returns the callback URL it is sent to.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Browser;

namespace Hydrogen.Net.Stubs.Oidc
{
    public class LoopbackBrowser : IBrowser
    {
        private const int MAX_REDIRECTS = 10;

        /// <summary>
        /// When true the user "closes the window": every call answers UserCancel without any request.
        /// </summary>
        public bool Cancel { get; set; }

        public LoopbackBrowser(bool cancel = false)
        {
            Cancel = cancel;
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            if (Cancel)
            {
                return new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "UserCancel" };
            }

            using (HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true }))
            {
                client.Timeout = options.Timeout > TimeSpan.Zero ? options.Timeout : TimeSpan.FromMinutes(1);
                string url = options.StartUrl;

                try
                {
                    for (int hop = 0; hop <= MAX_REDIRECTS; hop++)
                    {
                        if (hop > 0 && IsEndUrl(url, options.EndUrl))
                        {
                            return new BrowserResult { ResultType = BrowserResultType.Success, Response = url };
                        }

                        using (HttpResponseMessage response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false))
                        {
                            int status = (int)response.StatusCode;
                            if (status >= 300 && status < 400 && response.Headers.Location != null)
                            {
                                Uri location = response.Headers.Location;
                                url = (location.IsAbsoluteUri ? location : new Uri(new Uri(url), location)).AbsoluteUri;
                                continue;
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                return new BrowserResult
                                {
                                    ResultType = BrowserResultType.HttpError,
                                    Error = ((int)response.StatusCode).ToString() + " " + await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                                };
                            }

                            // A page that does not send the browser on: the flow ends here (e.g. a sign-out page).
                            return new BrowserResult { ResultType = BrowserResultType.Success, Response = url };
                        }
                    }
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "Timeout" };
                }
                catch (HttpRequestException e)
                {
                    return new BrowserResult { ResultType = BrowserResultType.HttpError, Error = e.Message };
                }

                return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "Too many redirects" };
            }
        }

        private static bool IsEndUrl(string url, string endUrl)
        {
            return !string.IsNullOrEmpty(endUrl) && url.StartsWith(endUrl, StringComparison.OrdinalIgnoreCase);
        }
    }
}
