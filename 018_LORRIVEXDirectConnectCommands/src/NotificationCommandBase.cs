namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Notification command base
    /// </summary>
    public class NotificationCommandBase : InterfaceCommandBase
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public NotificationCommandBase()
        {
            // Set for every subclass at construction, but the public setter can still clear it
            // afterwards.
            IsNotification = true;
        }
    }
}
