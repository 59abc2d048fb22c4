/*
 * Exposes a live notification collection together with the service behind it.
 */
using System.Collections.ObjectModel;

namespace JallaBex.Notifications.UI
{
    public interface INotificationModel
    {
        ObservableCollection<Notification> Notifications { get; }
        INotificationService Service { get; }
    }
}
