/*
 * Abstract base for a cloud upload service. The login service goes to the base class, and the
 * content and add-in services are kept as settable properties for subclasses. Each subclass must
 * supply the three job uploads and the error logging, and each of these takes an upload item and
 * an optional cancellation token.
 */
using AVAIL.Infrastructure.Interfaces;
using System;
using System.Threading.Tasks;
using Avail.WebAPI.SDK.Enumerations;

namespace Hydrogen.Net.Services
{
    public abstract class CloudServiceBase : AServiceBase, ICloudService
    {
        public IContentService ContentService { get; set; }
        public IAddinService AddinService { get; set; }

        public CloudServiceBase(ILoginService loginService, IContentService contentService, IAddinService addinService) : base(loginService)
        {
            this.ContentService = contentService;
            this.AddinService = addinService;
        }

        /// <summary>
        /// The publish, thumbnail and channel preview image uploads differ only in the job kind
        /// they handle, and the base class holds no upload state of its own.
        /// </summary>
        public abstract Task PerformPublishJobUpload(IUploadItem job, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken));
        public abstract Task PerformThumbnailJobUpload(IUploadItem job, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken));
        public abstract Task PerformChannelPreviewImageJobUpload(IUploadItem job, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken));
        public abstract Task LogUploadItemError(IUploadItem job, Exception ex, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken));
    }
}
