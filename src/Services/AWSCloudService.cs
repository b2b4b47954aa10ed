/*
 * Publishes content, thumbnails and channel preview images to an S3 bucket, then registers the
 * resulting URLs with the content service or the web API. Each job type casts the IUploadItem to
 * its concrete job and reads the bucket endpoint from the job context. It then builds a
 * per-account AmazonS3Client from locally stored credentials, derives object keys, and streams
 * files or encoded thumbnails through TransferUtility. Progress and outcome go out as JobStatus
 * events through PostJobStatus. On an S3 expired-token error an ExpiredToken event is also raised
 * before the error is rethrown as CloudServiceException.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Avail.WebAPI.SDK.Clients;
using Hydrogen.Net.Core.Events.ContentEvents;
using Hydrogen.Net.Core.Events.PublishEvents;
using Hydrogen.Net.Core.Extensions;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Cloud;
using Hydrogen.Net.Exceptions;
using Hydrogen.Net.Helpers;
using Hydrogen.Net.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Implements the CloudServiceBase upload operations against S3. It holds no per-job state
    /// beyond constants and a shared tag list, so each job creates and disposes its own client.
    /// </summary>
    public class AWSCloudService : CloudServiceBase
    {
        #region Fields
        /// <summary>
        /// Folder under the system temp path where UploadThumbnail writes a local copy of each
        /// encoded thumbnail, mirroring the object key's subfolders.
        /// </summary>
        protected const string AVAIL_THUMBNAILS_FOLDER = "avail-thumbnails";
        /// <summary>
        /// Key prefix for marketplace content, whose keys keep the local folder structure (see
        /// GetObjectKeyWithFilePath).
        /// </summary>
        protected const string CONTENT_PREFIX = "Content/";
        /// <summary>
        /// Key prefix for non-marketplace content, whose keys are built only from the account id
        /// and content id.
        /// </summary>
        protected const string CONTENT_INTERNAL_PREFIX = "Content_Internal/";
        /// <summary>
        /// Thumbnail prefix used for marketplace or Harvest content; Thumbnails_Internal/ is used
        /// otherwise.
        /// </summary>
        protected const string THUMBNAIL_PREFIX = "Thumbnails/";
        protected const string THUMBNAIL_INTERNAL_PREFIX = "Thumbnails_Internal/";
        /// <summary>
        /// Of the associated files found beside the content, only those ending in this extension
        /// (case-insensitive) are uploaded.
        /// </summary>
        protected const string TEXT_EXTENSION = ".txt";
        /// <summary>
        /// Metadata owner key that IsHarvestContent looks up in the content's metadata.
        /// </summary>
        protected const string HARVEST_METADATA_PROVIDER = "365311e3-32da-4d4a-9ff0-16a53cc7ddb3";
        /// <summary>
        /// Job-context key holding the S3 endpoint URL; the bucket is parsed from it, and it
        /// prefixes every registered URL as endpoint + "/" + key.
        /// </summary>
        protected const string CLOUD_ENDPOINT = "CloudEndpoint";
        /// <summary>
        /// Suffixes appended to the account id to form the credential-store keys for that account's
        /// access key and secret key.
        /// </summary>
        protected const string _INTERNAL_ACCESS = "_internal_access";
        protected const string _INTERNAL_SECRET = "_internal_secret";
        /// <summary>
        /// Credential-store key of the session token; unlike the two keys above, it is not scoped
        /// by account.
        /// </summary>
        protected const string SESSION_TOKEN = "sessionToken";
        /// <summary>
        /// Single tag access=internal, attached to an upload only when PerformUploadAsync is called
        /// with useTagSet set to true.
        /// </summary>
        private readonly List<Tag> _tagSet = new List<Tag>()
            {
                    new Tag()
                { 
                    Key="access", 
                    Value="internal"
                } 
            };
        #endregion

        #region Constructors
        /// <summary>
        /// Passes the three services to the base class; nothing else is initialized here.
        /// </summary>
        public AWSCloudService(ILoginService loginService, IContentService contentService, IAddinService addInService) : base(loginService, contentService, addInService)
        {
        }
        #endregion

        #region CloudServiceBase Methods
        /// <summary>
        /// Uploads content and its associated files and thumbnails to the Cloud, and adds the content with its indexPath to cloud channel asynchronously{
        /// </summary>
        /// <returns>An awaitable task</returns>
        public override async Task PerformPublishJobUpload(IUploadItem uploadJob, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // Declared outside the try but only assigned and read inside it.
            IEnumerable<string> files;

            // Any failure inside this block posts an Error status before propagating, so listeners
            // see a terminal state for the job.
            try
            {
                // Create a copy of the publish job.
                PublishJob publishJob = (PublishJob)uploadJob;
                // Its first location is the local source path, and its IndexPath is overwritten
                // with the S3 URL before registration.
                Core.Models.Content file = publishJob.Content;

                // Triggers a status message that the upload process is starting.
                this.PostJobStatus(uploadJob, IndexJobStatusEnum.Starting, "Content Upload");

                string cloudEndpoint = publishJob.JobContext.GetValue<string>(CLOUD_ENDPOINT);

                // An IndexPath that is a valid URL not already under this endpoint marks web
                // content. For it, only thumbnails are generated and uploaded, and no file upload
                // happens.
                if (!file.IndexPath.StartsWith(cloudEndpoint) && StringExtension.IsValidUrl(file.IndexPath))
                {
                    await UploadUrlJobAsync(publishJob);

                    this.PostJobStatus(uploadJob, IndexJobStatusEnum.Complete, "Complete");
                    // Returning here skips the file existence check, the file upload, and the
                    // Complete post at the end.
                    return;
                }

                // The same account id scopes both the credential lookup and every object key built
                // below.
                Guid accountId = ApplicationContext.LocalCredentials.AccountId.GetValueOrDefault();
                using AmazonS3Client amazonClient = GetAmazonS3Client(accountId.ToString());
                bool isMarketplacePublish = publishJob.PublishType == ChannelTypeEnum.Marketplace;
                bool isHarvestContent = IsHarvestContent(publishJob.Content);
                Guid contentId = file.Id;

                // Only the first location is used as the local source path.
                string contentPath = file.Locations.FirstOrDefault().Value;
                string objectKey;
                // Marketplace keys mirror the file path, e.g.
                // Content/{accountId}/{rootId}/a/b.mp4. Other publishes use
                // Content_Internal/{accountId}/{contentId}.mp4, which drops the original file
                // name.
                if (isMarketplacePublish)
                {
                    // contentPath is passed both as the root source and as the file, so the key
                    // names the content file itself.
                    objectKey = await GetObjectKeyWithFilePath(CONTENT_PREFIX, contentPath, contentPath, accountId);
                }
                else
                {
                    objectKey = GetObjectKeyWithId(CONTENT_INTERNAL_PREFIX, accountId, contentId, Path.GetExtension(contentPath));
                }


                // This check cannot take place in the publish preperation command because we are relying on the file being present for local files
                // when performing this test. There is a case in which the complete step executes prior to this step executing and this logic is why
                // we need to keep the file test in place.
                if (await Utilities.File.GetFileInformationAsync(contentPath, true) == null)
                {
                    // Thrown inside the try, so the general catch posts Error and rethrows it.
                    throw new FileNotFoundException("File not found: " + contentPath);
                }

                // The main file goes up before the associated files and thumbnails; a failure here
                // stops the job before anything is registered.
                await PerformUploadAsync(cloudEndpoint, contentPath, objectKey, amazonClient);

                // Captured now because objectKey is reassigned for each associated file below.
                string cloudContentLocation = cloudEndpoint + "/" + objectKey;

                // now look for associated files and update the item.
                List<string> associatedFileUrls = new List<string>();
                // Only the content's own directory is searched, not its subfolders.
                files = CloudContentDirectorySearchHelper.GetAssociatedCloudContentFiles(contentPath, SearchOption.TopDirectoryOnly);
                foreach (string associateFile in files)
                {
                    if (associateFile != null && associateFile.EndsWith(TEXT_EXTENSION, StringComparison.OrdinalIgnoreCase))
                    {
                        if (isMarketplacePublish)
                        {
                            // The associated file is keyed as if it sat beside the content file,
                            // and the root folder lookup still uses the content path.
                            objectKey = await GetObjectKeyWithFilePath(CONTENT_PREFIX, contentPath, Path.GetDirectoryName(contentPath) + "\\" + Path.GetFileName(associateFile), accountId);
                        }
                        else
                        {
                            // Non-marketplace keys use the content id plus the associated file's
                            // extension, so every .txt associated file resolves to
                            // Content_Internal/{accountId}/{contentId}.txt.
                            objectKey = GetObjectKeyWithId(CONTENT_INTERNAL_PREFIX, accountId, contentId, Path.GetExtension(associateFile));
                        }

                        // Uploaded without the internal tag set, because useTagSet is left false.
                        await PerformUploadAsync(cloudEndpoint, associateFile, objectKey, amazonClient);
                        // Only an uploaded (.txt) file gets its URL registered.
                        associatedFileUrls.Add(cloudEndpoint + "/" + objectKey);
                    }
                }

                // Add the thumbnail
                ThumbnailResult thumbnailResult = await ThumbnailHelper.GetVirtualizedThumbnailAsync(file, AddinService, isHarvestContent);
                // upload thumbnails.
                // For image types, pass the actual image to the cloud.
                // For non-image types, pass a virtualized version of the thumbnail to the cloud.
                string smallThumbObjectKey = string.Empty;
                string largeThumbObjectKey = string.Empty;
                // Either flag selects the public Thumbnails/ prefix. Keys have the form
                // {prefix}{accountId}/{contentId}{UploadExtension}.
                if (isMarketplacePublish | isHarvestContent)
                {
                    smallThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_PREFIX, accountId, contentId, thumbnailResult.SmallPreview.UploadExtension);
                    largeThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_PREFIX, accountId, contentId, thumbnailResult.LargePreview.UploadExtension);
                }
                else
                {
                    smallThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_INTERNAL_PREFIX, accountId, contentId, thumbnailResult.SmallPreview.UploadExtension);
                    largeThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_INTERNAL_PREFIX, accountId, contentId, thumbnailResult.LargePreview.UploadExtension);
                }

                // Both previews must be valid images; if either fails, neither is uploaded.
                if (ThumbnailHelper.IsValidImage(thumbnailResult.SmallPreview.Value) && ThumbnailHelper.IsValidImage(thumbnailResult.LargePreview.Value))
                {
                    await UploadThumbnail(cloudEndpoint, smallThumbObjectKey, thumbnailResult.SmallPreview, amazonClient);
                    await UploadThumbnail(cloudEndpoint, largeThumbObjectKey, thumbnailResult.LargePreview, amazonClient);

                    // The URL list ends up ordered as uploaded text files first, then the small
                    // thumbnail, then the large one.
                    associatedFileUrls.Add(cloudEndpoint + "/" + smallThumbObjectKey);
                    associatedFileUrls.Add(cloudEndpoint + "/" + largeThumbObjectKey);
                }
                else
                {
                    // It is possible that we will not get a thumbnail for some types of content,
                    // for missing ffmpeg, ffprobe or csharp-img-to-thumbnail-pdf or libreoffice, dots. 
                    if (isHarvestContent)
                    {
                        // We expect special content like Harvest to provide they own Thumbnails. 
                        associatedFileUrls.Add(cloudEndpoint + "/" + smallThumbObjectKey);
                        // Harvest content still registers the thumbnail URLs computed above, even
                        // though nothing was uploaded to those keys here.
                        associatedFileUrls.Add(cloudEndpoint + "/" + largeThumbObjectKey);
                    }
                    else
                    {
                        // For other content the missing thumbnails are only logged; the job
                        // continues and completes without thumbnail URLs.
                        LOG.ErrorFormat("Large or Small Preview could not be retrieved. contentId: {0}, LargePreview is NULL: {1}, SmallPreview is NULL: {2}", publishJob.Content.Id, thumbnailResult.LargePreview.Value == null, thumbnailResult.SmallPreview.Value == null);
                    } 
                    
                }

                // add the content into the cloud channel.
                file.IndexPath = cloudContentLocation;
                // Registration comes last, after every upload, with IndexPath already pointing at
                // the S3 copy.
                await ContentService.AddContentToPublishedChannelAsync(publishJob.CloudChannelId, file, associatedFileUrls, default(System.Threading.CancellationToken));

                this.PostJobStatus(uploadJob, IndexJobStatusEnum.Complete, "Complete");
            }
            catch (AmazonS3Exception ex)
            {
                // ExpiredToken is the S3 error code for an expired session token. ExpiredToken
                // listeners receive a null payload, and the job is marked Timeout instead of
                // Error.
                if (ex.ErrorCode == "ExpiredToken")
                {
                    EventAggregator.GetEvent<ExpiredToken>().Publish(null);
                    this.PostJobStatus(uploadJob, IndexJobStatusEnum.Error, "Timeout");
                }
                else
                {
                    this.PostJobStatus(uploadJob, IndexJobStatusEnum.Error, "Error");
                }

                // Wrapped so callers see a CloudServiceException with the S3 exception inside;
                // other exceptions are rethrown unchanged below.
                throw new CloudServiceException("Amazon Error", ex);
            }
            catch
            {
                this.PostJobStatus(uploadJob, IndexJobStatusEnum.Error, "Error");
                throw;
            }            
        }

        /// <summary>
        /// Only update the thumbnail(s) on the cloud for a piece of content.  This presumes that the content has already been provisioned.
        /// </summary>
        /// <returns>An awaitable task</returns>
        public override async Task PerformThumbnailJobUpload(IUploadItem uploadJob, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            try
            {
                // The cast throws InvalidCastException for any other job type, and the general
                // catch turns that into an Error status.
                UploadThumbnailJob uploadThumbnailJob = (UploadThumbnailJob)uploadJob;
                ThumbnailResult thumbnailResult;
                string smallThumbObjectKey, largeThumbObjectKey;
                // Unlike the publish path, the account id comes from the job rather than from the
                // local credentials.
                Guid accountId = uploadThumbnailJob.AccountId;
                using AmazonS3Client amazonClient = GetAmazonS3Client(accountId.ToString());
                bool isHarvestContent = IsHarvestContent(uploadThumbnailJob.Content);
                // The string form of the id is used both in the keys and in the web API call.
                string contentId = uploadThumbnailJob.Content.Id.ToString();

#pragma warning disable RCS1146 // Use conditional access.
                string contentPath = uploadThumbnailJob.Content.Locations.FirstOrDefault().Value;
#pragma warning restore RCS1146 // Use conditional access.
                // Read after the client is built, but it is needed before any upload for the
                // bucket and the URLs.
                string cloudEndpoint = uploadThumbnailJob.JobContext.GetValue<string>(CLOUD_ENDPOINT);

                // This check cannot take place in the publish preperation command because we are relying on the file being present for local files
                // when performing this test. There is a case in which the complete step executes prior to this step executing and this logic is why
                // we need to keep the file test in place.
                if (await Utilities.File.GetFileInformationAsync(contentPath, true) == null)
                {
                    throw new FileNotFoundException("File not found: " + contentPath);
                }
                // Same web-content test as in PerformPublishJobUpload. Here it runs after the
                // local file check, and web content gets its thumbnail from the URL using the
                // job's temp path.
                if (!uploadThumbnailJob.Content.IndexPath.StartsWith(cloudEndpoint) && StringExtension.IsValidUrl(uploadThumbnailJob.Content.IndexPath))
                {
                    thumbnailResult = await ThumbnailHelper.GetUrlThumbnailAsync(uploadThumbnailJob.Content, AddinService, uploadThumbnailJob.TempPath);
                }
                else
                {
                    thumbnailResult = await ThumbnailHelper.GetVirtualizedThumbnailAsync(uploadThumbnailJob.Content, AddinService, isHarvestContent);
                }

                // These keys carry no prefix: {accountId}/{contentId}{extension}.
                smallThumbObjectKey = string.Format("{0}/{1}{2}", uploadThumbnailJob.AccountId, contentId, thumbnailResult.SmallPreview.UploadExtension);
                largeThumbObjectKey = string.Format("{0}/{1}{2}", uploadThumbnailJob.AccountId, contentId, thumbnailResult.LargePreview.UploadExtension);

                if (ThumbnailHelper.IsValidImage(thumbnailResult.SmallPreview.Value) && ThumbnailHelper.IsValidImage(thumbnailResult.LargePreview.Value))
                {
                    // Both uploads start at once and run concurrently on the same client, while
                    // the URLs are built.
                    Task smallUpload = UploadThumbnail(cloudEndpoint, smallThumbObjectKey, thumbnailResult.SmallPreview, amazonClient);
                    string smallPreview = cloudEndpoint + "/" + smallThumbObjectKey;
                    Task largeUpload = UploadThumbnail(cloudEndpoint, largeThumbObjectKey, thumbnailResult.LargePreview, amazonClient);
                    string largePreview = cloudEndpoint + "/" + largeThumbObjectKey;

                    // Both uploads must finish before the API is told about the new thumbnails; a
                    // failure in either one surfaces here.
                    await Task.WhenAll(smallUpload, largeUpload);

                    var thumbnails = new Core.Models.Thumbnail { LargePreview = largePreview, SmallPreview = smallPreview };

                    // Thumbnails are recorded through the web API rather than ContentService, and
                    // ct is forwarded to that call.
                    await new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity).Content.UpdateThumbnailsAsync(contentId, thumbnails, ct);

                    this.PostJobStatus(uploadJob, IndexJobStatusEnum.Complete, "Complete");
                }
                else
                {
                    // It is possible that we will not get a thumbnail for some types of content,
                    // for missing ffmpeg, ffprobe or csharp-img-to-thumbnail-pdf or libreoffice, dots. 
                    if (isHarvestContent)
                    {
                        // We expect special content like Harvest to provide they own Thumbnails.
                        this.PostJobStatus(uploadJob, IndexJobStatusEnum.Complete, "Complete");
                        // Returns Complete without uploading anything, since Harvest content
                        // supplies its own thumbnails.
                        return;
                    }

                    // On invalid previews for non-Harvest content nothing is uploaded: the job ends
                    // in Error.
                    LOG.ErrorFormat("Large or Small Preview could not be retrieved. contentId: {0}, LargePreview is NULL: {1}, SmallPreview is NULL: {2}", contentId, thumbnailResult.LargePreview.Value == null, thumbnailResult.SmallPreview.Value == null);
                    this.PostJobStatus(uploadJob, IndexJobStatusEnum.Error, "Error");
                }
            }
            catch (AmazonS3Exception ex)
            {
                // Same expired-token handling as the publish upload: raise ExpiredToken, post
                // Timeout, and wrap the error.
                if (ex.ErrorCode == "ExpiredToken")
                {
                    EventAggregator.GetEvent<ExpiredToken>().Publish(null);
                    this.PostJobStatus(uploadJob, IndexJobStatusEnum.Error, "Timeout");
                }
                else
                {
                    this.PostJobStatus(uploadJob, IndexJobStatusEnum.Error, "Error");
                }

                throw new CloudServiceException("Amazon Error", ex);
            }
            catch
            {
                this.PostJobStatus(uploadJob, IndexJobStatusEnum.Error, "Error");
                throw;
            }
        }

        /// <summary>
        /// Uploads a channel's preview image and records its S3 URL on the channel. There is no
        /// try/catch, so a failure propagates without an Error status; only Complete is ever
        /// posted.
        /// </summary>
        public override async Task PerformChannelPreviewImageJobUpload(IUploadItem uploadJob, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            UploadChannelPreviewImageJob uploadChannelPreviewImageJob = (UploadChannelPreviewImageJob)uploadJob;
            using var amazonClient = GetAmazonS3Client(uploadChannelPreviewImageJob.AccountId.ToString());
            var previewImageLocation = uploadChannelPreviewImageJob.PreviewImageLocation;
            var cloudEndpoint = uploadChannelPreviewImageJob.JobContext.GetValue<string>(CLOUD_ENDPOINT);
            var channelId = uploadChannelPreviewImageJob.ChannelId;

            ChannelPreviewResult channelPreviewResult = await ThumbnailHelper.GetChannelPreviewAsync(previewImageLocation);

            // Key is Channels/{accountId}/{channelId}_channel{extension}; e.g. a .png preview
            // gives Channels/{accountId}/{channelId}_channel.png.
            var previewObjectKey = $"{"Channels/"}{uploadChannelPreviewImageJob.AccountId}{'/'}{channelId}_channel{channelPreviewResult.Value.Extension}";

            // UploadThumbnail re-encodes the image as JPEG or PNG, depending on transparency,
            // before uploading it.
            await UploadThumbnail(cloudEndpoint, previewObjectKey, channelPreviewResult.Value, amazonClient);
            var s3Location = cloudEndpoint + "/" + previewObjectKey;

            var availClient = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
            await availClient.Channels.UpdateChannelPreviewImageAsync(channelId, s3Location, ct);

            // PostJobStatus fills no channel fields or job type for this job, since it matches
            // neither of the type branches there.
            this.PostJobStatus(uploadJob, IndexJobStatusEnum.Complete, "Complete");
        }

        /// <summary>
        /// Records a failed upload. Publish jobs also get a PublishError change-log entry through
        /// the web API. Every job gets the message appended to {JobStatusId}.txt in the temp
        /// folder, which is created on the first append.
        /// </summary>
        public override async Task LogUploadItemError(IUploadItem uploadItem, Exception ex, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            if (uploadItem is PublishJob)
            {
                PublishJob publishJob = (uploadItem as PublishJob);
                // Awaited before the file write, so if this call throws, the local log line is not
                // written.
                await LogPublishJobError(publishJob, ct);
            }
            string logFilePath = Path.Combine(Path.GetTempPath(), $"{uploadItem.JobStatusId}.txt");
            System.IO.File.AppendAllText(logFilePath, ex.Message + Environment.NewLine);
        }

        /// <summary>
        /// Publishes web content: no file is uploaded, only thumbnails derived from the URL. The
        /// content is then registered with its IndexPath left unchanged.
        /// </summary>
        public async Task UploadUrlJobAsync(PublishJob publishJob)
        {
            string cloudEndpoint = publishJob.JobContext.GetValue<string>(CLOUD_ENDPOINT);
            Guid accountId = ApplicationContext.LocalCredentials.AccountId.GetValueOrDefault();
            Core.Models.Content file = publishJob.Content;
            Guid contentId = file.Id;
            List<string> associatedFileUrls = new List<string>();
            bool isMarketplacePublish = publishJob.PublishType == ChannelTypeEnum.Marketplace;
            ThumbnailResult thumbnailResult = await ThumbnailHelper.GetUrlThumbnailAsync(file, AddinService, publishJob.TempPath);
            string smallThumbObjectKey = string.Empty;
            string largeThumbObjectKey = string.Empty;
            // Unlike the file path, only marketplace selects the public prefix here; the Harvest
            // check does not apply.
            if (isMarketplacePublish)
            {
                smallThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_PREFIX, accountId, contentId, thumbnailResult.SmallPreview.UploadExtension);
                largeThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_PREFIX, accountId, contentId, thumbnailResult.LargePreview.UploadExtension);
            }
            else
            {
                smallThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_INTERNAL_PREFIX, accountId, contentId, thumbnailResult.SmallPreview.UploadExtension);
                largeThumbObjectKey = GetObjectKeyWithId(THUMBNAIL_INTERNAL_PREFIX, accountId, contentId, thumbnailResult.LargePreview.UploadExtension);
            }
            if (ThumbnailHelper.IsValidImage(thumbnailResult.SmallPreview.Value) && ThumbnailHelper.IsValidImage(thumbnailResult.LargePreview.Value))
            {
                // The client is created only when there is something to upload, and it is disposed
                // at the end of this block.
                using var amazonClient = GetAmazonS3Client(accountId.ToString());
                await UploadThumbnail(cloudEndpoint, smallThumbObjectKey, thumbnailResult.SmallPreview, amazonClient);
                await UploadThumbnail(cloudEndpoint, largeThumbObjectKey, thumbnailResult.LargePreview, amazonClient);

                associatedFileUrls.Add(cloudEndpoint + "/" + smallThumbObjectKey);
                associatedFileUrls.Add(cloudEndpoint + "/" + largeThumbObjectKey);
            }
            else
            {
                // It is possible that we will not get a thumbnail for some types of content,
                // for missing ffmpeg, ffprobe or csharp-img-to-thumbnail-pdf or libreoffice, dots. 
                LOG.ErrorFormat("Large or Small Preview could not be retrieved. contentId: {0}, LargePreview is NULL: {1}, SmallPreview is NULL: {2}", publishJob.Content.Id, thumbnailResult.LargePreview.Value == null, thumbnailResult.SmallPreview.Value == null);
            }

            // Registration happens even when no thumbnails were uploaded, in which case the URL
            // list is empty.
            await ContentService.AddContentToPublishedChannelAsync(publishJob.CloudChannelId, file, associatedFileUrls, default(System.Threading.CancellationToken));
        }

        /// <summary>
        /// Builds a PublishError change-log entry against the source channel, naming the content by
        /// id and title, with the current user as author. The entry is sent through the web API.
        /// </summary>
        public async Task LogPublishJobError(PublishJob publishJob, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // Prepare the errror agains the publish job.
            var changeInfo = new ChangeInfo();
            // change log should include the content metadata.
            changeInfo.Content.Add(publishJob.Content.Id, publishJob.Content.Title);
            ChangeLogItemDTO changeLogItem = new ChangeLogItemDTO
            {
                ChannelId = publishJob.SourceChannelId,
                ChangeDate = DateTimeOffset.UtcNow,
                AuthorId = ApplicationContext.LocalCredentials.AvailUserId,
                Type = ChangeLogType.PublishError,
                AuthorName = ApplicationContext.LocalCredentials.DisplayName,
                Change = changeInfo
            };

            // A new client is built per call from the current user's claims identity.
            var availClient = new AvailClient(AuthenticationService, ApplicationContext.LocalCredentials.ClaimsIdentity);
            await availClient.Content.LogChangesAsync(changeLogItem, ct);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds a client from credentials stored per account: the access key and secret key sit
        /// under {accountId}_internal_access and {accountId}_internal_secret, plus a shared session
        /// token. The region is fixed to us-east-1, and callers own and dispose the client.
        /// </summary>
        private AmazonS3Client GetAmazonS3Client(string accountId)
        {
            string internalAccessKey = ApplicationContext.LocalCredentials.GetObject<string>(accountId + _INTERNAL_ACCESS);
            string internalSecretKey = ApplicationContext.LocalCredentials.GetObject<string>(accountId + _INTERNAL_SECRET);
            string internalSessionToken = ApplicationContext.LocalCredentials.GetObject<string>(SESSION_TOKEN);

            return new AmazonS3Client(internalAccessKey, internalSecretKey, internalSessionToken, RegionEndpoint.USEast1);
        }
        /// <summary>
        /// contentPath decides the root folder id and the root length to strip; filePath is the file
        /// actually named in the key. E.g. root "C:\", filePath "C:\a\b.txt" gives
        /// "Content/{accountId}/{rootId}/a/b.txt".
        /// </summary>
        private async Task<string> GetObjectKeyWithFilePath(string prefix, string contentPath, string filePath, Guid accountId)
        {
            // Asks ContentService for the id of the root folder that contentPath belongs to; this
            // id becomes the third key segment.
            string rootFolderId = await ContentService.GetFileRootFolderIdAsync(contentPath);
            // Only the length of contentPath's root is cut from filePath, so filePath must start
            // with that same root. Backslashes then become slashes, and leading or trailing
            // slashes are trimmed.
            return string.Format("{0}{1}/{2}/{3}", prefix, accountId, rootFolderId, filePath.Substring(Path.GetPathRoot(contentPath).Length).Replace('\\', '/').Trim('/'));
        }
        /// <summary>
        /// Flat key {prefix}{accountId}/{contentId}{extension}. The extension is appended as given,
        /// so it must carry its own dot, which Path.GetExtension supplies.
        /// </summary>
        private string GetObjectKeyWithId(string prefix, Guid accountId, Guid contentId, string extension)
        {
            return string.Format("{0}{1}/{2}{3}", prefix, accountId, contentId, extension);
        }

        /// <summary>
        /// Streams a local file to the bucket named in cloudEndpoint under objectKey.
        /// TransferUtility splits large files into 6291456-byte parts (6 × 1024 × 1024), and
        /// progress goes to the debug log.
        /// </summary>
        private async Task PerformUploadAsync(string cloudEndpoint, string filepath, string objectKey, AmazonS3Client client, bool useTagSet = false)
        {
            // AmazonS3Uri parses the bucket out of the endpoint URL; no other part of the endpoint
            // is used for the upload.
            AmazonS3Uri s3Url = new AmazonS3Uri(cloudEndpoint);
            string bucketName = s3Url.Bucket;
            // Opened read-only; a missing or unreadable file throws here, before any upload
            // starts.
            using (FileStream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
            {
                using (TransferUtility tranUtility = new TransferUtility(client))
                {
                    var request = new TransferUtilityUploadRequest
                    {
                        InputStream = stream,
                        BucketName = bucketName,
                        PartSize = 6291456, // 6MB
                        Key = objectKey
                    };

                    request.UploadProgressEvent += AWSProgressEventHandler;
                    if (useTagSet)
                    {
                        request.TagSet = _tagSet;
                    }

                    await tranUtility.UploadAsync(request);
                }
            }
        }

        /// <summary>
        /// Encodes the thumbnail into memory, caches a copy under
        /// %TEMP%/avail-thumbnails/{objectKey}, then uploads the same bytes to S3.
        /// </summary>
        private async Task UploadThumbnail(string cloudEndpoint, string objectKey, VirtualThumbnail image, AmazonS3Client amazonClient)
        {
            AmazonS3Uri s3Url = new AmazonS3Uri(cloudEndpoint);
            string bucketName = s3Url.Bucket;
            using (MemoryStream stream = new MemoryStream())
            {
                using (TransferUtility tranUtility = new TransferUtility(amazonClient))
                {
                    //https://stackoverflow.com/questions/13977108/c-sharp-about-translucent-image-to-png-or-gif-format/13978664
                    BitmapEncoder encoder;
                    // Opaque images become JPEG at maximum quality; images with transparency
                    // become interlaced PNG, which keeps the alpha channel that JPEG would drop.
                    if(!image.HasTransparency)
                    {
                        encoder = new JpegBitmapEncoder { QualityLevel = 100 };
                    }
                    else
                    {
                        encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.On };
                    }
                    
                    // A TransformedBitmap is framed directly. Any other value must be a
                    // BitmapSource, or the cast below throws, and it is frozen first so the frame
                    // gets a frozen copy.
                    var source = image.Value as TransformedBitmap;
                    if (source != null)//videothumbnail
                    {
                        encoder.Frames.Add(BitmapFrame.Create(source));
                    }
                    else
                    {
                        var frozenSource = ((BitmapSource)image.Value).GetCurrentValueAsFrozen();
                        encoder.Frames.Add(BitmapFrame.Create((BitmapSource)frozenSource));
                    }

                    encoder.Save(stream);
                    //Cache to local %tmp%/avail-thumbnails
                    string savePath = Path.Combine(Path.GetTempPath(),AVAIL_THUMBNAILS_FOLDER ,objectKey);
                    Directory.CreateDirectory(Path.GetDirectoryName(savePath));

                    using (var fileStream = System.IO.File.Create(savePath))
                    {
                        // Rewound after encoding so the whole image is copied; the copy leaves the
                        // position at the end again.
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        stream.CopyTo(fileStream);
                    }



                    // Rewound once more so the upload reads the full image rather than an empty
                    // tail.
                    stream.Seek(0, SeekOrigin.Begin);

                    var request = new TransferUtilityUploadRequest
                    {
                        InputStream = stream,
                        BucketName = bucketName,
                        PartSize = 6291456, // 6MB
                        Key = objectKey
                    };

                    request.UploadProgressEvent += AWSProgressEventHandler;

                    await tranUtility.UploadAsync(request);
                    
                }
            }
        }

        /// <summary>
        /// Receives progress from both upload methods and writes it only to the debug log.
        /// </summary>
        private void AWSProgressEventHandler(object sender, UploadProgressArgs args)
        {
            LOG.Debug($"TransferredBytes = {args.TransferredBytes}, PercentDone = {args.PercentDone}, TotalBytes = {args.TotalBytes}, filePath = {args.FilePath}");
        }

        /// <summary>
        /// Broadcasts a JobStatus event. The percentage is 100 only for Complete and 0 for any
        /// other status, with no values in between.
        /// </summary>
        private void PostJobStatus(IUploadItem job, IndexJobStatusEnum status, string message)
        {
            var jobStatus = new JobStatus
            {
                JobStatusId = job.JobStatusId,
                JobItemId = job.JobId,
                JobStatusEnum = status,
                StatusMessage = message,
                PercentageComplete = (status == IndexJobStatusEnum.Complete) ? 100 : 0,
                TotalJobs = job.JobItemCount,
                IsUploadJob = true
            };

            // Only publish and thumbnail jobs get channel fields and a job type; other job types
            // leave them unset.
            if (job is PublishJob)
            {
                PublishJob publishJob = job as PublishJob;
                jobStatus.ChannelId = publishJob.SourceChannelId;
                jobStatus.ChannelName = publishJob.SourceChannelName;
                jobStatus.JobType = "Publish Content";
            }
            else if (job is UploadThumbnailJob)
            {
                UploadThumbnailJob thumbnailJob = job as UploadThumbnailJob;
                jobStatus.ChannelId = thumbnailJob.ChannelId;
                jobStatus.ChannelName = thumbnailJob.ChannelName;
                jobStatus.JobType = "Virtualize Thumbnails";
            }

            EventAggregator.GetEvent<PublishStatusChange>().Publish(jobStatus);
        }

        /// <summary>
        /// Content counts as Harvest only when the Harvest owner has metadata and that owner's
        /// collection contains a "Source" key. If the owner is present without Source, the result
        /// is false.
        /// </summary>
        private bool IsHarvestContent(Core.Models.Content content)
        {
            bool isHarvestSource = false;
            if (content.Metadata.HasOwner(HARVEST_METADATA_PROVIDER))
            {
                isHarvestSource = content.Metadata.ByOwner(HARVEST_METADATA_PROVIDER).Collection.Any(x => x.Key == "Source");
            }
            return isHarvestSource;
        }
        #endregion
    }
}
