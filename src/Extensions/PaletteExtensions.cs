/*
 * Fetches a thumbnail for a palette item by wrapping it in a Content object and asking that
 * object's thumbnail provider. A string result from the provider is treated as an image address
 * and loaded; any other non-null result is used as the image itself. A loaded image is cached on
 * the content's thumbnail before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVAIL.Infrastructure;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Helpers;

namespace Hydrogen.Net.Extensions {
  public static class PaletteExtensions {
    public static async Task<Result<GetThumbnailResult>> GetThumbnail(this PaletteContent paletteContent, ThumbnailType thumbnailType, CancellationToken token = default) {
      // A token that is already cancelled returns a canceled result before any work.
      if (token.IsCancellationRequested) {
        return Result.Canceled<GetThumbnailResult>();
      }

      var imageUrl = string.IsNullOrEmpty(paletteContent.ThumbnailUri) ? null : paletteContent.ThumbnailUri;

      // new Guid throws when the palette Id is not in GUID form.
      var content = new Content {
        Id = new Guid(paletteContent.Id),
        DisplayTitle = paletteContent.Name,
        Locations = new List<ILocation> {
          new Location {
            Value = paletteContent.Location
          }
        },
        Thumbnail = new Thumbnail {
          SmallPreview = imageUrl,
          LargePreview = imageUrl
        },
        ThumbnailProvider = paletteContent.ThumbnailProvider
      };

      var thumbnailResult = await content.ThumbnailProvider.HandleAsync(content, thumbnailType, token);
      // A null from the provider is reported as an error result.
      if (thumbnailResult == null) {
        return Result.Error<GetThumbnailResult>("Error getting thumbnail");
      }

      switch (thumbnailResult) {
        case string bitmapUrl:
          var thumbnailBitmap = await ThumbnailHelper.LoadThumbnailAsync(bitmapUrl, thumbnailType, token);
          // If the address can't be loaded, a default globe image is returned with no address and
          // nothing is cached.
          if (thumbnailBitmap == null) {
            return Result.Ok(new GetThumbnailResult() {
              Bitmap = ThumbnailHelper.GetDefaultGlobeThumbnail()
            });
          }

          content.Thumbnail.CacheThumbnail(thumbnailType, thumbnailBitmap, bitmapUrl);
          return Result.Ok(new GetThumbnailResult() {
            Bitmap = thumbnailBitmap,
            Url = bitmapUrl
          });
        default:
          // Non-string results are cached and returned with no address.
          content.Thumbnail.CacheThumbnail(thumbnailType, thumbnailResult, null);
          return Result.Ok(new GetThumbnailResult() {
            Bitmap = thumbnailResult
          });
      }
    }
  }
}
