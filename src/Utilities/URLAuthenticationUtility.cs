using Common.Logging;
using Hydrogen.Net.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;


namespace Hydrogen.Net.Utilities
{
    public class UrlAuthenticationUtility
    {
        /// <summary>
        /// 0 means no port has been chosen yet; once Port picks one it is reused for the life of
        /// the process.
        /// </summary>
        static int _port = 0;
        static HttpListener _listener;
        static ThumbnailService _thumbnailService;
        static readonly ILog LOG = LogManager.GetLogger("VerboseLogging");

        // secure session version passed
        static uint _sessionVersion = 0;

        /// <summary>
        /// Builds an loopback url for Priravio localhost on available port
        /// </summary>
        private static string Loopback
        {
            get
            {
                return string.Format("http://localhost:{0}/", Port);
            }
        }

        /// <summary>
        /// Gets avaiable port for Priravio loopback
        /// </summary>
        private static int Port
        {
            get
            {
                if (_port == 0)
                {
                    _port = FreeTcpPort();
                }
                return _port;
            }
        }

        /*********************************
         * Constructor
         ********************************/
        public UrlAuthenticationUtility()
        {
        }

        /*********************************
         * Public Methods
         ********************************/

        /// <summary>
        /// Start listen and process https request made to http localhost loopback
        /// this should always follow url format of http://localhost:port/?redirect=encoded-url
        /// </summary>
        public static void Start(ThumbnailService thumbnailService)
        {
            _thumbnailService = thumbnailService;
            _listener = new HttpListener();
            // Loopback ends with "/", which HttpListener requires of a prefix. Start must come
            // before Run, since Run's loop ends as soon as IsListening is false.
            _listener.Prefixes.Add(Loopback);
            _listener.Start();
            Run();

        }

        /// <summary>
        /// stop listen
        /// </summary>
        public static void Stop()
        {
            // Stopping makes the blocking GetContext call in Run throw; the outer catch swallows
            // that, which is how the background loop ends.
            _listener.Stop();
            _listener.Close();
        }

        /// <summary>
        /// convert regural url to secure loopback url for Priravio Thumnail proxy purposes
        /// e.g. [URL] into [Loopback]/?redirect=[URL]
        /// </summary>
        public static string SecureLoopback(string redirectUrl)
        {
            // The redirect target is URL-encoded, so "a b&c" becomes "a+b%26c". The session
            // version only changes the URL; Process never reads it.
            return new Uri(string.Format("{0}?redirect={1}&sessionVersion={2}", Loopback, HttpUtility.UrlEncode(redirectUrl), _sessionVersion)).AbsoluteUri;
        }

        /// <summary>
        /// Increment thumbnail session version, incase of LOGON/LOGOUT events
        /// </summary>
        public static void IncrementSessionVersion()
        {
            // uint arithmetic is unchecked by default, so the value wraps to 0 after
            // uint.MaxValue.
            _sessionVersion += 1;
        }


        /*********************************
         * Private Methods
         ********************************/

        /// <summary>
        /// Retrieve open port on local computer to broadcast
        /// </summary>
        private static int FreeTcpPort()
        {
            // Port 0 lets the OS choose a free port. The probe is stopped at once so HttpListener
            // can bind the port, which is only known to be free at this moment.
            TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }

        /// <summary>
        /// Start thread pooling HttpListener requests continously in the background
        /// </summary>
        private static void Run()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                try
                {
                    // GetContext blocks until a request arrives. Each context gets its own pool
                    // item, so a slow upstream fetch does not delay accepting the next request.
                    while (_listener.IsListening)
                    {
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var ctx = c as HttpListenerContext;
                            try
                            {
                                Process(ctx);
                            }
                            catch
                            {
                                //do nothing here
                            }
                            finally
                            {
                                // Closing in finally sends the response even when Process throws;
                                // the exception itself is discarded.
                                ctx.Response.OutputStream.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Cut through the loopback url request to the actual url provided, mask PII (personal identifiable infos)
        /// such as the access token by injecting it into the url request to actual url.
        ///                       ------------
        ///   redirect url  ==>  | COMPUTER   | ===(inject PII)==> redirect url
        ///                       ------------
        /// </summary>
        private static void Process(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            DateTime startTime = DateTime.Now;

            // A missing "redirect" parameter gives null; ValidatePrefix rejects null, so the
            // request falls through to a plain redirect.
            string url = request.QueryString?["redirect"];
            string accessToken = ApplicationContext.LocalCredentials.AccessToken;

            LOG.Debug("Redirect:" + url);
            // The bearer token is attached only for an absolute https URL on the one allowed host.
            // Any other target gets a redirect that carries no token.
            if (ValidatePrefix(url))
            {
                //request to rendering
                var req = (HttpWebRequest)WebRequest.Create(new Uri(url, UriKind.Absolute));
                req.Headers.Add("Authorization", "Bearer " + accessToken);
                // 30000 ms is a 30 second limit on the upstream request.
                req.Timeout = 30000;
                using (var rsp = req.GetResponse())
                using (var stream = rsp.GetResponseStream())
                {
                    // Content type is set before the body is copied, because headers cannot change
                    // once output has started.
                    response.ContentType = rsp.ContentType;
                    stream.CopyTo(response.OutputStream);
                }
            }
            else
            {
                //redirect
                response.Redirect(url);
            }

            var endTime = DateTime.Now;
            LOG.Debug($"ThreadID:{Thread.CurrentThread.ManagedThreadId}. Stopping at {endTime}. Total time to get thumbnail: {endTime - startTime}.");
        }

        private static bool ValidatePrefix(string redirect)
        {
            if (string.IsNullOrWhiteSpace(redirect))
            {
                return false;
            }
            Uri uri;
            // The host must equal the allowed name exactly, ignoring case, so subdomains or
            // look-alike hosts do not match; the port is not compared.
            if (Uri.TryCreate(redirect, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.Host, "api.platform-host.example", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }
    }
}
