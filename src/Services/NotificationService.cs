/*
 * Shows a toast notification that the caller has already built with ToastContentBuilder, adding
 * nothing and checking nothing before showing it.
 */
using AVAIL.Infrastructure.Interfaces;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Hydrogen.Net.Services
{
    public class NotificationService : AServiceBase, INotificationService
    {
        public NotificationService(ILoginService loginService) : base(loginService)
        {
            
        }

        public void Show(ToastContentBuilder toastContentBuilder)
        {
            toastContentBuilder.Show();
        }
    }
}
