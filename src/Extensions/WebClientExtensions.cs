/*
 * Turns WebClient's event-based file download into an awaitable task that also reports progress
 * and follows a cancellation token. The completed event settles a task completion source as
 * failed, canceled or done, and the method awaits that task.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Hydrogen.Net.Extensions {
  internal static class WebClientExtensions {
    public static async Task DownloadFileTaskAsync(this WebClient webClient, Uri address, string fileName, object state, DownloadProgressChangedEventHandler progressChangedEventHandler, CancellationToken ct) {
      TaskCompletionSource<object> tcs = new TaskCompletionSource<object>(state);

      // The TrySet calls ignore a second attempt to settle the task instead of throwing.
      AsyncCompletedEventHandler completedHandler = (cs, ce) => {
        if (ce.Error != null)
          tcs.TrySetException(ce.Error);
        else if (ce.Cancelled)
          tcs.TrySetCanceled(ct);
        else
          tcs.TrySetResult(null);
      };

      // Handlers and the token's cancel registration are attached per call and always detached in
      // finally, so reusing the same WebClient does not stack handlers from earlier downloads.
      CancellationTokenRegistration registration = default;
      try {
        // Cancelling the token calls CancelAsync, and the completed event then reports Cancelled,
        // so the awaited task ends as canceled.
        registration = ct.Register(webClient.CancelAsync);
        webClient.DownloadFileCompleted += completedHandler;
        webClient.DownloadProgressChanged += progressChangedEventHandler;

        webClient.DownloadFileAsync(address, fileName, state);

        await tcs.Task;
      } finally {
        registration.Dispose();
        webClient.DownloadFileCompleted -= completedHandler;
        webClient.DownloadProgressChanged -= progressChangedEventHandler;
      }
    }
  }
}
