/*
 * Turns a crawled URL item into index content. YouTube links get their title from a fetch of the
 * page. Other links take it from the parsed HTML's Open Graph tag, Twitter tag or title element.
 * The URL, tags and thumbnail are copied in, and Vimeo links get their large preview replaced by a
 * player URL.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using AVAIL.Infrastructure.Helpers;
using Common.Logging;
using Hydrogen.Net.Helpers;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models;

namespace Hydrogen.Net.Services.Indexing.Pipeline
{
    internal sealed class PipelineUrlToContentTransformer : PipelineContentTransformer<Uri, Uri>
    {
        public PipelineUrlToContentTransformer()
        {
        }

        /// <summary>
        /// One UtcNow reading is used for both dates, so created and modified are equal. The hash
        /// and tags come straight from the item.
        /// </summary>
        public override IIndexContent Transform(IndexPipelineItem<Uri, Uri> item)
        {
            DateTime now = DateTime.UtcNow;
            string title = GetUrlTitle(item);
            IndexContent content = new IndexContent()
            {
                SHA256Hash = item.Hash,
                Title = title,
                DateCreated = now,
                DateModified = now
            };

            content.Locations.Add(new IndexLocation() { Value = HttpUtility.HtmlEncode(item.FileInfo.OriginalString) });
            foreach (var tag in item.Tags)
            {
                content.TagsToAdd.Add(new IndexTag { Key = tag.Item1, Value = tag.Item2 });
            }

            // A thumbnail is created only when a small thumbnail URL exists, and both previews
            // start from that one encoded URL.
            if (!string.IsNullOrEmpty(item.SmallThumbnail))
            {
                IndexThumbnail indexedThumbnail = new IndexThumbnail()
                {
                    SmallPreview = HttpUtility.HtmlEncode(item.SmallThumbnail),
                    LargePreview = HttpUtility.HtmlEncode(item.SmallThumbnail)
                };
                content.Thumbnail = indexedThumbnail;
            }

            // The Vimeo change only applies when the thumbnail above exists, so a Vimeo item
            // without a small thumbnail gets no preview at all. The player URL is stored without
            // HTML encoding.
            if (ThumbnailHelper.IsVimeoUrl(item.FileInfo.OriginalString))
            {
                if (content.Thumbnail != null)
                {
                    string largeThumbUrl = ThumbnailHelper.ExtractVimeoPlayerUrl(item.FileInfo.OriginalString);
                    content.Thumbnail.LargePreview = largeThumbUrl;
                }
            }

            return content;
        }

        /// <summary>
        /// Title order is: YouTube page title, then og:title, then twitter:title, then the head
        /// title element. The raw URL is the starting default and is kept when nothing better is
        /// found or lookup throws.
        /// </summary>
        private string GetUrlTitle(IndexPipelineItem<Uri, Uri> item)
        {
            string title = item.FileInfo.OriginalString;
            try
            {
                if (Regex.Match(item.FileInfo.OriginalString, YOUTUBE_REGEX).Success)
                {
                    title = GetYouTubeTitle(item.FileInfo.OriginalString);
                }
                else
                {
                    // For a non-YouTube item with no parsed document, the raw URL is the title and
                    // the placeholder check below is skipped.
                    if (item.Document == null)
                    {
                        return title;
                    }

                    string metaTitle = GetAttributeValue(item, "//meta[@property='og:title']");
                    if (!string.IsNullOrEmpty(metaTitle))
                    {
                        title = metaTitle;
                    }
                    else
                    {
                        string twitterTitle = GetAttributeValue(item, "//meta[@name='twitter:title']");
                        if (!string.IsNullOrEmpty(twitterTitle))
                        {
                            title = twitterTitle;
                        }
                        else
                        {
                            // The second XPath handles parses where head sits directly under the
                            // document node with no html element.
                            var titleElement = item.Document.DocumentNode.SelectSingleNode("html/head/title") ?? item.Document.DocumentNode.SelectSingleNode("head/title");
                            if (titleElement != null)
                            {
                                // Tabs and line breaks are removed before decoding; a title made
                                // only of them keeps the previous value.
                                string docTitle = Regex.Replace(titleElement.InnerText, @"\t|\n|\r", string.Empty);
                                if (!string.IsNullOrEmpty(docTitle))
                                {
                                    docTitle = HttpUtility.HtmlDecode(docTitle);
                                    title = docTitle;
                                }
                            }
                        }
                    }

                    // A title containing "loading" in any case, such as "Loading...", is treated
                    // as a placeholder. It is replaced by the author meta tag or, if that is
                    // empty, the URL's host. YouTube titles skip this check.
                    if (title.ToLowerInvariant().Contains("loading"))
                    {
                        string author = GetAttributeValue(item, "//meta[@name='author']");
                        title = string.IsNullOrEmpty(author) ? item.FileInfo.Host : author;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.WarnFormat("Error trying to get webpage title in transform to content: Error:{0}", ex);
            }

            return title;
        }

        /// <summary>
        /// Returns an empty string when the node is missing or the lookup throws, which callers
        /// read as not found. Whitespace is stripped before HTML decoding.
        /// </summary>
        private string GetAttributeValue(IndexPipelineItem<Uri, Uri> item, string xpath)
        {
            string contentAttribute = string.Empty;
            try
            {
                var node = item.Document.DocumentNode.SelectSingleNode(xpath);
                if (node != null)
                {
                    contentAttribute = HttpUtility.HtmlDecode(Regex.Replace(GetAttributeValue(node), @"\t|\n|\r", string.Empty));
                }
            }
            catch (Exception ex)
            {
                LOG.WarnFormat("Error trying to get attribute in transform to content: Error:{0}", ex);
            }

            return contentAttribute;
        }

        /// <summary>
        /// Prefers href over content, so a tag carrying both yields href; a tag with neither gives
        /// an empty string.
        /// </summary>
        public string GetAttributeValue(HtmlAgilityPack.HtmlNode node)
        {
            string value = node.GetAttributeValue("href", null);
            if (value != null)
                return value;

            value = node.GetAttributeValue("content", null);
            if (value != null)
                return value;

            return string.Empty;
        }

        /// <summary>
        /// The first request only inspects the response's Content-Type. For HTML, the page is
        /// downloaded again with WebClient, and the text between the title tags is taken with " -
        /// YouTube" removed. A WebException returns the URL as given, and a non-HTML response
        /// returns the HTML-decoded URL.
        /// </summary>
        private string GetYouTubeTitle(string url)
        {
            WebRequest request = WebRequest.Create(url);
            ((HttpWebRequest)request).UseDefaultCredentials = true;
            ((HttpWebRequest)request).ServicePoint.ConnectionLimit = 10;
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException)
            {
                return url;
            }

            if (response != null)
            {
                if (new System.Collections.Generic.List<string>(response.Headers.AllKeys).Contains("Content-Type")
                    && response.Headers["Content-Type"].StartsWith("text/html"))
                {
                    WebClient webClient = new WebClient();
                    webClient.UseDefaultCredentials = true;
                    webClient.Encoding = System.Text.Encoding.UTF8;
                    string htmlCode = webClient.DownloadString(url);
                    Regex urlRegexp = new Regex(URL_TITLE_REGEX, RegexOptions.IgnoreCase);
                    // The pattern is greedy, so it runs from the first title opening tag to the
                    // last closing tag. A page with no match gives an empty string as the title.
                    return HttpUtility.HtmlDecode(urlRegexp.Match(htmlCode).Value.Trim().Replace(" - YouTube", ""));
                }

                url = HttpUtility.HtmlDecode(url);
                return url;
            }

            return url;
        }

        private const string URL_TITLE_REGEX = "(?<=<title.*>)([\\s\\S]*)(?=</title>)";
        private static readonly ILog LOG = LogManager.GetLogger("Hydrogen.Net");

        /// <summary>
        /// Matches youtu.be and youtube.com links followed by a video id, whether the id comes as a
        /// v= query value, a /v/ segment or a bare path segment.
        /// </summary>
        private const string YOUTUBE_REGEX = @"youtu(?:\.be|be\.com)/(?:.*v(?:/|=)|(?:.*/)?)([a-zA-Z0-9-_]+)";
    }
}
