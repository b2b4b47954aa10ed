using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using AVAIL.Infrastructure.Interfaces;
using Common.Logging;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Helpers
{
    /// <summary>
    /// Finds, loads and saves content previews. The image work is WPF: it is kept in the methods
    /// marked as such below, which are only called inside a try, so where WPF is missing (Mono)
    /// they fail there and the callers get a null image or an empty result instead.
    /// </summary>
    public static class ThumbnailHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        private const int SMALL_SIZE = 256;
        private const int LARGE_SIZE = 1024;
        private const string SMALL_SUFFIX = "_small";
        private const string LARGE_SUFFIX = "_large";
        private const string JPG = ".jpg";
        private const string PNG = ".png";

        private static readonly string[] IMAGE_EXTENSIONS = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        private const string YOUTUBE_REGEX = @"youtu(?:\.be|be\.com)/(?:.*v(?:/|=)|(?:.*/)?)([a-zA-Z0-9-_]+)";
        private const string VIMEO_REGEX = @"vimeo\.com/(?:.*/)?(\d+)";

        private static readonly HttpClient mHttpClient = new HttpClient();

        #region Url parts

        public static bool IsYouTubeUrl(string url)
        {
            return !string.IsNullOrEmpty(url) && Regex.IsMatch(url, YOUTUBE_REGEX, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The preview image of a YouTube video, e.g. https://img.youtube.com/vi/abc/hqdefault.jpg
        /// for youtu.be/abc; null for any other URL.
        /// </summary>
        public static string ExtractYoutubeThumbnail(string url)
        {
            if (!IsYouTubeUrl(url))
            {
                return null;
            }

            var videoId = Regex.Match(url, YOUTUBE_REGEX, RegexOptions.IgnoreCase).Groups[1].Value;
            return string.Format("https://img.youtube.com/vi/{0}/hqdefault.jpg", videoId);
        }

        public static bool IsVimeoUrl(string url)
        {
            return !string.IsNullOrEmpty(url) && Regex.IsMatch(url, VIMEO_REGEX, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The embeddable player of a Vimeo video, e.g. https://player.vimeo.com/video/123 for
        /// vimeo.com/123; null for any other URL.
        /// </summary>
        public static string ExtractVimeoPlayerUrl(string url)
        {
            if (!IsVimeoUrl(url))
            {
                return null;
            }

            var videoId = Regex.Match(url, VIMEO_REGEX, RegexOptions.IgnoreCase).Groups[1].Value;
            return string.Format("https://player.vimeo.com/video/{0}", videoId);
        }

        #endregion

        #region File parts

        /// <summary>
        /// Finds an image beside the file with the same name, e.g. report.png for report.pdf. The
        /// file itself is never returned.
        /// </summary>
        public static bool GetImageFile(string path, out string imageFile)
        {
            imageFile = null;
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }

                var directory = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    return false;
                }

                var name = Path.GetFileNameWithoutExtension(path);
                var fullPath = Path.GetFullPath(path);
                imageFile = Directory.EnumerateFiles(directory, name + ".*")
                    .Where(f => Path.GetFileNameWithoutExtension(f) == name)
                    .Where(f => IsImageExtension(f) && Path.GetFullPath(f) != fullPath)
                    .OrderBy(f => Array.IndexOf(IMAGE_EXTENSIONS, Path.GetExtension(f).ToLowerInvariant()))
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
                imageFile = null;
            }

            return imageFile != null;
        }

        private static bool IsImageExtension(string path)
        {
            return IMAGE_EXTENSIONS.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        private static bool IsUrl(string location)
        {
            Uri uri;
            return Uri.TryCreate(location, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The bytes of a local file or of an http(s) URL; null when they cannot be read.
        /// </summary>
        private static async Task<byte[]> ReadBytesAsync(string location, CancellationToken token)
        {
            try
            {
                if (IsUrl(location))
                {
                    using (var response = await mHttpClient.GetAsync(location, token))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }

                        return await response.Content.ReadAsByteArrayAsync();
                    }
                }

                var path = Environment.ExpandEnvironmentVariables(location);
                if (!File.Exists(path))
                {
                    return null;
                }

                using (var stream = File.OpenRead(path))
                using (var memory = new MemoryStream())
                {
                    await stream.CopyToAsync(memory, 81920, token);
                    return memory.ToArray();
                }
            }
            catch (Exception ex)
            {
                LOG.DebugFormat("Could not read image {0}: {1}", location, ex.Message);
                return null;
            }
        }

        #endregion

        #region Loading

        /// <summary>
        /// Loads the image at a path or URL, scaled for the thumbnail type. Null when it cannot be
        /// read or decoded.
        /// </summary>
        public static async Task<object> LoadThumbnailAsync(string path, ThumbnailType thumbnailType, CancellationToken token)
        {
            if (string.IsNullOrEmpty(path) || token.IsCancellationRequested)
            {
                return null;
            }

            var data = await ReadBytesAsync(path, token);
            if (data == null || token.IsCancellationRequested)
            {
                return null;
            }

            return TryDecode(data, GetMaxSize(thumbnailType), out bool hasTransparency);
        }

        private static int GetMaxSize(ThumbnailType thumbnailType)
        {
            switch (thumbnailType)
            {
                case ThumbnailType.Large:
                    return LARGE_SIZE;
                case ThumbnailType.None:
                    return 0;
                default:
                    return SMALL_SIZE;
            }
        }

        /// <summary>
        /// A stand-in image for web content without a preview; null where WPF is missing.
        /// </summary>
        public static object GetDefaultGlobeThumbnail()
        {
            try
            {
                return WpfCreateGlobe();
            }
            catch (Exception ex)
            {
                LOG.Debug("Default globe thumbnail could not be made", ex);
                return null;
            }
        }

        /// <summary>
        /// True for a decoded image with a size.
        /// </summary>
        public static bool IsValidImage(object image)
        {
            if (image == null)
            {
                return false;
            }

            try
            {
                return WpfHasPixels(image);
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes the preview to filePath, as PNG when it has transparency and as JPEG otherwise,
        /// and returns the path; null when it cannot be written.
        /// </summary>
        public static string SaveBitmapToFile(VirtualThumbnail thumbnail, string filePath)
        {
            if (thumbnail == null || thumbnail.Value == null)
            {
                return null;
            }

            try
            {
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var stream = File.Create(filePath))
                {
                    WpfEncode(thumbnail.Value, thumbnail.HasTransparency, stream);
                }

                return filePath;
            }
            catch (Exception ex)
            {
                LOG.Warn(string.Format("Thumbnail could not be saved to {0}", filePath), ex);
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                }

                return null;
            }
        }

        #endregion

        #region Virtual thumbnails

        /// <summary>
        /// The small and large previews of a file: an image file is its own preview, any other file
        /// is previewed by a same-named image beside it. Harvest content brings its own previews,
        /// so only such an image is used for it. Previews that cannot be made are empty.
        /// </summary>
        public static async Task<ThumbnailResult> GetVirtualizedThumbnailAsync(string filePath, IAddinService addinService, bool isHarvestContent)
        {
            string imageFile;
            if (string.IsNullOrEmpty(filePath))
            {
                return CreateThumbnailResult(null);
            }

            filePath = Environment.ExpandEnvironmentVariables(filePath);
            if (!GetImageFile(filePath, out imageFile) && !isHarvestContent && IsImageExtension(filePath))
            {
                imageFile = filePath;
            }

            if (imageFile == null)
            {
                return CreateThumbnailResult(null);
            }

            return CreateThumbnailResult(await ReadBytesAsync(imageFile, CancellationToken.None));
        }

        public static Task<ThumbnailResult> GetVirtualizedThumbnailAsync(IContent content, IAddinService addinService, bool isHarvestContent)
        {
            var location = content == null ? null : content.Locations.FirstOrDefault();
            return GetVirtualizedThumbnailAsync(location == null ? null : location.Value, addinService, isHarvestContent);
        }

        /// <summary>
        /// The previews of web content, downloaded from its stored preview URLs into tempPath: a
        /// YouTube location without a stored preview uses the video's image, and a Vimeo player
        /// (not an image) as large preview is replaced by the small one.
        /// </summary>
        public static async Task<ThumbnailResult> GetUrlThumbnailAsync(IContent content, IAddinService addinService, string tempPath)
        {
            var location = content.Locations.FirstOrDefault();
            var locationValue = location == null ? null : HttpUtility.HtmlDecode(location.Value);
            var smallUrl = content.Thumbnail == null ? null : HttpUtility.HtmlDecode(content.Thumbnail.SmallPreview);
            var largeUrl = content.Thumbnail == null ? null : HttpUtility.HtmlDecode(content.Thumbnail.LargePreview);

            if (string.IsNullOrEmpty(smallUrl) && IsYouTubeUrl(locationValue))
            {
                smallUrl = ExtractYoutubeThumbnail(locationValue);
            }

            if (string.IsNullOrEmpty(largeUrl) || IsVimeoUrl(largeUrl))
            {
                largeUrl = smallUrl;
            }

            if (string.IsNullOrEmpty(smallUrl))
            {
                return CreateThumbnailResult(null);
            }

            var smallData = await DownloadAsync(smallUrl, tempPath);
            var largeData = largeUrl == smallUrl ? smallData : await DownloadAsync(largeUrl, tempPath);

            return new ThumbnailResult
            {
                SmallPreview = CreateVirtualThumbnail(smallData, SMALL_SIZE, SMALL_SUFFIX),
                LargePreview = CreateVirtualThumbnail(largeData, LARGE_SIZE, LARGE_SUFFIX)
            };
        }

        /// <summary>
        /// Downloads the image into tempPath and returns its bytes; null when it cannot be had.
        /// </summary>
        private static async Task<byte[]> DownloadAsync(string url, string tempPath)
        {
            var data = await ReadBytesAsync(url, CancellationToken.None);
            if (data == null || string.IsNullOrEmpty(tempPath))
            {
                return data;
            }

            try
            {
                Directory.CreateDirectory(tempPath);
                File.WriteAllBytes(Path.Combine(tempPath, Guid.NewGuid().ToString() + GetExtension(url)), data);
            }
            catch (Exception ex)
            {
                LOG.Debug(ex);
            }

            return data;
        }

        private static string GetExtension(string location)
        {
            try
            {
                var path = IsUrl(location) ? new Uri(location).AbsolutePath : location;
                var extension = Path.GetExtension(path).ToLowerInvariant();
                return IMAGE_EXTENSIONS.Contains(extension) ? extension : JPG;
            }
            catch
            {
                return JPG;
            }
        }

        /// <summary>
        /// The channel preview image at a path or URL, at large size; its Value is null when the
        /// image cannot be read or decoded.
        /// </summary>
        public static async Task<ChannelPreviewResult> GetChannelPreviewAsync(string previewImageLocation)
        {
            var data = string.IsNullOrEmpty(previewImageLocation) ? null : await ReadBytesAsync(previewImageLocation, CancellationToken.None);
            return new ChannelPreviewResult { Value = CreateVirtualThumbnail(data, LARGE_SIZE, string.Empty) };
        }

        /// <summary>
        /// Both previews of the image data; with no data (or no imaging) both are empty.
        /// </summary>
        private static ThumbnailResult CreateThumbnailResult(byte[] data)
        {
            return new ThumbnailResult
            {
                SmallPreview = CreateVirtualThumbnail(data, SMALL_SIZE, SMALL_SUFFIX),
                LargePreview = CreateVirtualThumbnail(data, LARGE_SIZE, LARGE_SUFFIX)
            };
        }

        /// <summary>
        /// Decodes one preview. The extension is ".png" for an image with transparency and ".jpg"
        /// otherwise; the upload extension adds the size suffix, e.g. "_small.jpg".
        /// </summary>
        private static VirtualThumbnail CreateVirtualThumbnail(byte[] data, int maxSize, string suffix)
        {
            bool hasTransparency = false;
            object image = data == null ? null : TryDecode(data, maxSize, out hasTransparency);
            var extension = hasTransparency ? PNG : JPG;

            return new VirtualThumbnail
            {
                Value = image,
                HasTransparency = hasTransparency,
                Extension = extension,
                UploadExtension = suffix + extension
            };
        }

        private static object TryDecode(byte[] data, int maxSize, out bool hasTransparency)
        {
            hasTransparency = false;
            try
            {
                return WpfDecode(data, maxSize, out hasTransparency);
            }
            catch (Exception ex)
            {
                LOG.Debug("Image could not be decoded", ex);
                return null;
            }
        }

        #endregion

        #region WPF imaging (call only inside a try)

        private static readonly string[] ALPHA_FORMATS = { "Bgra32", "Pbgra32", "Rgba64", "Prgba64", "Rgba128Float", "Prgba128Float" };

        /// <summary>
        /// Decodes the image, scaled down (never up) so its longer side is at most maxSize; 0
        /// keeps the full size. The result is frozen so any thread may use it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object WpfDecode(byte[] data, int maxSize, out bool hasTransparency)
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            image.Freeze();

            hasTransparency = ALPHA_FORMATS.Contains(image.Format.ToString());

            var longest = Math.Max(image.PixelWidth, image.PixelHeight);
            if (maxSize <= 0 || longest <= maxSize)
            {
                return image;
            }

            var scale = (double)maxSize / longest;
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(image, new System.Windows.Media.ScaleTransform(scale, scale));
            scaled.Freeze();
            return scaled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool WpfHasPixels(object image)
        {
            var source = image as System.Windows.Media.Imaging.BitmapSource;
            return source != null && source.PixelWidth > 0 && source.PixelHeight > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WpfEncode(object image, bool hasTransparency, Stream stream)
        {
            System.Windows.Media.Imaging.BitmapEncoder encoder;
            if (hasTransparency)
            {
                encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            }
            else
            {
                encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
            }

            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create((System.Windows.Media.Imaging.BitmapSource)image));
            encoder.Save(stream);
        }

        /// <summary>
        /// A blue globe: a disc with its outline, the equator, two parallels and a meridian.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object WpfCreateGlobe()
        {
            var fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x7B, 0xD5));
            var pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 3);
            var center = new System.Windows.Point(64, 64);

            var group = new System.Windows.Media.DrawingGroup();
            group.Children.Add(new System.Windows.Media.GeometryDrawing(fill, pen, new System.Windows.Media.EllipseGeometry(center, 60, 60)));
            group.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen, new System.Windows.Media.EllipseGeometry(center, 26, 60)));
            group.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen, new System.Windows.Media.LineGeometry(new System.Windows.Point(4, 64), new System.Windows.Point(124, 64))));
            group.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen, new System.Windows.Media.LineGeometry(new System.Windows.Point(14, 34), new System.Windows.Point(114, 34))));
            group.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen, new System.Windows.Media.LineGeometry(new System.Windows.Point(14, 94), new System.Windows.Point(114, 94))));
            group.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen, new System.Windows.Media.LineGeometry(new System.Windows.Point(64, 4), new System.Windows.Point(64, 124))));

            var image = new System.Windows.Media.DrawingImage(group);
            image.Freeze();
            return image;
        }

        #endregion
    }
}
