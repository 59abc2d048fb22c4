using JallaBex.Support;
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Windows;

namespace JallaBex.Notifications.UI
{
    /// <summary>
    /// A client's end of the notification service. The factory connects the service with this
    /// object as its callback; each notification the service sends is added to Notifications on
    /// the UI thread, for a view to show (Styles/Notifications.xaml holds their template).
    /// </summary>
    public class NotificationClient : INotificationCallback, INotificationModel, IDisposable
    {
        public NotificationClient(Func<object, INotificationService> factory)
        {
            Notifications = new ObservableCollection<Notification>();
            Service = factory(this);
        }

        public ObservableCollection<Notification> Notifications { get; private set; }

        public INotificationService Service { get; private set; }

        public void Show(Notification notification)
        {
            Application.Current.Dispatcher.Invoke(() => Notifications.Add(notification));
        }

        /// <summary>
        /// Closes the channel; one the service has already dropped fails, which is ignored.
        /// </summary>
        public void Dispose()
        {
            Try.Catch<Exception>(() => ((ICommunicationObject)Service).Close());
        }
    }
}
