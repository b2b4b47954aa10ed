using Microsoft.Toolkit.Uwp.Notifications;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Shows toast notifications (declared here because its builder comes from the stand-in library).
    /// </summary>
    public interface INotificationService
    {
        void Show(ToastContentBuilder toastContentBuilder);
    }
}
