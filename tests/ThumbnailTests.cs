/*
 * Tests the thumbnail provider chain the channel service builds. In that chain each provider
 * either answers for a content item or hands it to its successor, and web previews are answered as
 * loopback URLs made by UrlAuthenticationUtility.SecureLoopback. Single providers are wired to a
 * RecordingProvider successor, so each test sees what was handed on. Server-backed content is
 * fetched through the content service, so the chain it carries is tested as assembled. Where an
 * image file is found, the result is null because loading yields nothing here. Local HttpListeners
 * serve as a slow server and as a preview host, and further tests check the channel preview
 * provider, which URLs the loopback redirects, palette thumbnails and cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Interfaces.Strategies;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Extensions;
using Hydrogen.Net.Services;
using Hydrogen.Net.Strategies;
using Hydrogen.Net.Utilities;
using File = System.IO.File;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// The thumbnail provider chain, the channel preview provider, palette thumbnails and
    /// the loopback that ThumbnailService starts. WPF is absent under Mono: loaded images are null.
    /// </summary>
    public class ThumbnailTests
    {
        /// <summary>
        /// The provider constructors take an AServiceBase, so the registered channel service is
        /// cast to it; the cast throws if the registration is of another type.
        /// </summary>
        private static AServiceBase Service => (AServiceBase)TestHost.Get<IChannelService>();

        // A successor that records what it was handed and answers a marker.
        private class RecordingProvider : IThumbnailProvider
        {
            public const string ANSWER = "next provider";

            /// <summary>
            /// Kept in call order, so Handed[0] is the first item handed on.
            /// </summary>
            public List<IContent> Handed { get; } = new List<IContent>();

            public Task<object> HandleAsync(IContent content, ThumbnailType thumbnailType, CancellationToken token)
            {
                Handed.Add(content);
                return Task.FromResult<object>(ANSWER);
            }
        }

        /// <summary>
        /// Builds content with one location and the given previews, both null by default.
        /// </summary>
        private static Content NewContent(string location, string smallPreview = null, string largePreview = null)
        {
            return new Content
            {
                Id = Guid.NewGuid(),
                Locations = { new Location { Value = location } },
                Thumbnail = new Thumbnail { SmallPreview = smallPreview, LargePreview = largePreview }
            };
        }

        private static object Handle(IThumbnailProvider provider, IContent content, ThumbnailType thumbnailType)
        {
            return provider.HandleAsync(content, thumbnailType, CancellationToken.None).GetAwaiter().GetResult();
        }

        // Requests a URL without following redirects: the status and the Location header.
        private static (HttpStatusCode Status, string Location) Get(string url)
        {
            // AllowAutoRedirect is off, so the 302 and its Location header are seen instead of
            // being followed. GetResponse throws a WebException for error statuses.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                return (response.StatusCode, response.Headers["Location"]);
            }
        }

        private static object ChainAnswer(Guid contentId, ThumbnailType thumbnailType)
        {
            // Fetching through the content service gives the item the chain that the service
            // assigns to it.
            var content = TestHost.Get<IContentService>().GetAsync(contentId).GetAwaiter().GetResult();
            return Handle(content.ThumbnailProvider, content, thumbnailType);
        }

        [Fact]
        public void ContentFromTheServerGetsWhatEachProviderOfItsChainAnswers()
        {
            // Random names keep this test's previews apart from other entries in the shared store.
            var small = "https://previews.example.test/" + Guid.NewGuid().ToString("N") + "_small.jpg";
            var large = "https://previews.example.test/" + Guid.NewGuid().ToString("N") + "_large.jpg";
            var channelId = TestHost.AddChannel("thumbnail chain", "Read");
            var page = TestHost.AddContent("web page", "https://www.example.test/page", channelId);
            // AddContent sets no thumbnail, so the previews are written into the stored record
            // directly.
            ServerStore.Change(d => d.Content.Single(c => c.Id == page).Thumbnail = new Thumbnail { SmallPreview = small, LargePreview = large });
            // A youtu.be short link with id Vid-42_x; the chain is expected to turn it into
            // img.youtube.com/vi/Vid-42_x/hqdefault.jpg behind the loopback.
            var video = TestHost.AddContent("video", "https://youtu.be/Vid-42_x", channelId);
            var drawing = TestHost.PathOf("served", Guid.NewGuid().ToString("N"), "drawing.dwg");
            File.WriteAllText(drawing, "drawing");
            // A .png with the drawing's name, beside it, is the image the chain finds for the
            // drawing.
            File.WriteAllText(Path.ChangeExtension(drawing, ".png"), "not really an image");
            var withImage = TestHost.AddContent("drawing with image", drawing, channelId);
            var plain = Path.Combine(Path.GetDirectoryName(drawing), "plain.dwg");
            File.WriteAllText(plain, "plain");
            var withoutImage = TestHost.AddContent("drawing without image", plain, channelId);

            // Each preview comes back as its own loopback URL, and requesting that URL gives a 302
            // back to the original preview.
            var smallUrl = (string)ChainAnswer(page, ThumbnailType.Small);
            var largeUrl = (string)ChainAnswer(page, ThumbnailType.Large);
            Assert.Equal(UrlAuthenticationUtility.SecureLoopback(small), smallUrl);
            Assert.Equal(UrlAuthenticationUtility.SecureLoopback(large), largeUrl);
            Assert.StartsWith("http://localhost:", smallUrl);
            Assert.Equal((HttpStatusCode.Redirect, small), Get(smallUrl));
            Assert.Equal((HttpStatusCode.Redirect, large), Get(largeUrl));
            Assert.Equal(UrlAuthenticationUtility.SecureLoopback("https://img.youtube.com/vi/Vid-42_x/hqdefault.jpg"), ChainAnswer(video, ThumbnailType.Small));
            // The image beside the file and the file itself are loaded, and neither decodes here.
            Assert.Null(ChainAnswer(withImage, ThumbnailType.Small));
            Assert.Null(ChainAnswer(withoutImage, ThumbnailType.Large));
        }

        [Fact]
        public void EachProviderHandsOnWhenItHasNothing()
        {
            // A random subfolder keeps these files apart from other tests and runs.
            var folder = Path.GetDirectoryName(TestHost.PathOf("chain", Guid.NewGuid().ToString("N"), "x"));
            var plain = Path.Combine(folder, "plain.dwg");
            var drawing = Path.Combine(folder, "drawing.dwg");
            File.WriteAllText(plain, "plain");
            File.WriteAllText(drawing, "drawing");
            File.WriteAllText(Path.Combine(folder, "drawing.png"), "not really an image");
            // plain2.png does not share plain.dwg's name, so plain.dwg still has no image beside
            // it.
            File.WriteAllText(Path.Combine(folder, "plain2.png"), "an image of another name");
            var photo = Path.Combine(folder, "photo.jpg");
            File.WriteAllText(photo, "an image without an image beside it");
            // This file is never created.
            var missing = Path.Combine(folder, "missing.dwg");

            var next = new RecordingProvider();
            // The web provider is expected to hand on when there is no preview, when only the
            // small preview exists but Large is asked for, when both exist but Square is asked
            // for, and for a YouTube watch URL when Large is asked for.
            var web = new CustomWebThumbnailProvider(Service, next);
            var noPreview = NewContent(plain);
            Assert.Equal(RecordingProvider.ANSWER, Handle(web, noPreview, ThumbnailType.Small));
            Assert.Equal(RecordingProvider.ANSWER, Handle(web, NewContent(plain, "https://previews.example.test/s.jpg"), ThumbnailType.Large));
            Assert.Equal(RecordingProvider.ANSWER, Handle(web, NewContent(plain, "https://previews.example.test/s.jpg", "https://previews.example.test/l.jpg"), ThumbnailType.Square));
            Assert.Equal(RecordingProvider.ANSWER, Handle(web, NewContent("https://www.youtube.com/watch?v=abc"), ThumbnailType.Large));
            // The very instance is handed on, not a copy.
            Assert.Same(noPreview, next.Handed[0]);
            var noThumbnail = NewContent("https://youtu.be/Vid-42_x");
            // A null Thumbnail is handed on as well. A separate recorder keeps it out of next's
            // count.
            noThumbnail.Thumbnail = null;
            Assert.Equal(RecordingProvider.ANSWER, Handle(new CustomWebThumbnailProvider(Service, new RecordingProvider()), noThumbnail, ThumbnailType.Large));

            // The image provider hands on a file with no same-named image, a missing file, and a
            // photo with nothing beside it.
            var image = new CustomImageThumbnailProvider(Service, next);
            Assert.Equal(RecordingProvider.ANSWER, Handle(image, NewContent(plain), ThumbnailType.Small));
            Assert.Equal(RecordingProvider.ANSWER, Handle(image, NewContent(missing), ThumbnailType.Small));
            Assert.Equal(RecordingProvider.ANSWER, Handle(image, NewContent(photo), ThumbnailType.Small));
            // The same-named image is loaded instead of handing on; it does not decode here.
            Assert.Null(Handle(image, NewContent(drawing), ThumbnailType.Small));

            var shell = new ShellThumbnailProvider(Service, next);
            // The shell provider hands on a web URL. For a local file it answers null itself, and
            // it also answers null without handing on when the token is already cancelled.
            Assert.Equal(RecordingProvider.ANSWER, Handle(shell, NewContent("https://www.example.test/page"), ThumbnailType.Small));
            Assert.Null(Handle(shell, NewContent(plain), ThumbnailType.Small));
            Assert.Null(shell.HandleAsync(NewContent(plain), ThumbnailType.Small, new CancellationToken(true)).GetAwaiter().GetResult());
            // 4 handed on by the web provider, 3 by the image provider and 1 by the shell provider
            // give 8.
            Assert.Equal(8, next.Handed.Count);

            // The whole chain ends with nothing for a missing file without previews.
            Assert.Null(Handle(TestHost.Get<IChannelService>().BuildThumbnailChain(), NewContent(missing), ThumbnailType.Small));
        }

        [Fact]
        public void DownloadEndsWhenItsTokenIsCancelled()
        {
            var port = TestHost.FreePort();
            using (var server = new HttpListener())
            using (var client = new WebClient())
            using (var cancel = new CancellationTokenSource())
            {
                server.Prefixes.Add("http://localhost:" + port + "/");
                server.Start();
                // The DownloadFileTaskAsync overload that takes a token is the one under test.
                var download = client.DownloadFileTaskAsync(new Uri("http://localhost:" + port + "/slow.bin"), TestHost.PathOf("slow.bin"), null, null, cancel.Token);
                // GetContext blocks until the request arrives, so the cancel below lands while the
                // download is waiting for a reply.
                server.GetContext(); // never answered
                cancel.Cancel();
                // ContinueWith absorbs a fault or cancellation, so Wait does not throw, and 10
                // seconds bounds the wait.
                Assert.True(download.ContinueWith(t => { }).Wait(10000));
                // The download may end faulted or cancelled; only success fails the test.
                Assert.NotEqual(TaskStatus.RanToCompletion, download.Status);
            }
        }

        [Fact]
        public void WebChannelProviderGivesLoopbackOnlyForAPreviewUrl()
        {
            var preview = "https://previews.example.test/channel.png";
            // The provider is expected to answer a loopback URL for a web preview and null for a
            // local file path.
            var provider = new WebChannelThumbnailProvider(Service);

            Assert.Equal(UrlAuthenticationUtility.SecureLoopback(preview),
                provider.HandleAsync(new Channel { Id = Guid.NewGuid(), PreviewImage = preview }, CancellationToken.None).Result);
            Assert.Null(provider.HandleAsync(new Channel { Id = Guid.NewGuid(), PreviewImage = TestHost.PathOf("channel.png") }, CancellationToken.None).Result);
        }

        [Fact]
        public void LoopbackRedirectsEveryUrlButHttpsRequestsToTheApiHost()
        {
            // Only https requests to the API host are exempt from redirecting; plain http to the
            // same host is still redirected.
            var other = "https://cdn.example.test/a.jpg";
            var plainApi = "http://api.platform-host.example/thumbnails/a.jpg";
            var api = "https://api.platform-host.example/thumbnails/a.jpg";

            Assert.Equal((HttpStatusCode.Redirect, other), Get(UrlAuthenticationUtility.SecureLoopback(other)));
            Assert.Equal((HttpStatusCode.Redirect, plainApi), Get(UrlAuthenticationUtility.SecureLoopback(plainApi)));
            // The API request is proxied (and fails here, where the host is unknown), not redirected.
            Assert.Null(Get(UrlAuthenticationUtility.SecureLoopback(api)).Location);
        }

        [Fact]
        public void PaletteThumbnailLoadsThePreviewThroughTheLoopback()
        {
            var port = TestHost.FreePort();
            var requested = new List<string>();
            using (var previews = new HttpListener())
            {
                previews.Prefixes.Add("http://localhost:" + port + "/");
                previews.Start();
                // One request is accepted. Its path is recorded, and four bytes that are not a
                // whole image are written back.
                previews.BeginGetContext(result =>
                {
                    var context = previews.EndGetContext(result);
                    requested.Add(context.Request.Url.AbsolutePath);
                    context.Response.OutputStream.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, 0, 4);
                    context.Response.Close();
                }, null);
                var item = new PaletteContent
                {
                    Id = Guid.NewGuid().ToString(),
                    Location = "https://www.example.test/page",
                    ThumbnailUri = "http://localhost:" + port + "/preview.png",
                    ThumbnailProvider = TestHost.Get<IChannelService>().BuildThumbnailChain()
                };

                // With no web previews on the item, the chain is expected to fetch ThumbnailUri
                // through the loopback, which redirects to the listener.
                var result = item.GetThumbnail(ThumbnailType.Small).GetAwaiter().GetResult();

                // The preview is fetched through the loopback's redirect; it cannot be decoded
                // here, so the item gets the default image and no URL.
                Assert.Equal(new[] { "/preview.png" }, requested);
                // Failing to decode still counts as a success, with the default image and no URL.
                Assert.True(result.IsSuccess);
                Assert.Null(result.Value.Url);
            }

            // A missing local file with no ThumbnailUri gives the error message, and an
            // already-cancelled token gives a cancelled result.
            var missing = new PaletteContent { Id = Guid.NewGuid().ToString(), Location = TestHost.PathOf("palette", "missing.rfa"), ThumbnailProvider = TestHost.Get<IChannelService>().BuildThumbnailChain() };
            Assert.Equal("Error getting thumbnail", missing.GetThumbnail(ThumbnailType.Small).GetAwaiter().GetResult().ErrorMessage);
            Assert.True(missing.GetThumbnail(ThumbnailType.Small, new CancellationToken(true)).GetAwaiter().GetResult().IsCanceled);
        }
    }
}
