namespace JallaBex.Support
{
    using System;

    /// <summary>
    /// Handles a single Windows native message.
    /// </summary>
    public abstract class NativeMessageHandler
    {
        /// <summary>
        /// WM_DEVICECHANGE message code.
        /// </summary>
        public const int WM_DEVICECHANGE = 537;


        /// <summary>
        /// Notifies a service that it should resume.
        /// </summary>
        public const int SERVICE_CONTROL_CONTINUE = 3;

        /// <summary>
        /// Notifies a service that it should report its current status information to the service control manager.
        /// </summary>
        public const int SERVICE_CONTROL_INTERROGATE = 4;

        /// <summary>
        /// Notifies a network service that there is a new component for binding.
        /// </summary>
        public const int SERVICE_CONTROL_NETBINDADD = 7;

        /// <summary>
        /// Notifies a network service that one of its bindings has been disabled.
        /// </summary>
        public const int SERVICE_CONTROL_NETBINDDISABLE = 10;

        /// <summary>
        /// Notifies a network service that a disabled binding has been enabled.
        /// </summary>
        public const int SERVICE_CONTROL_NETBINDENABLE = 9;

        /// <summary>
        /// Notifies a network service that a component for binding has been removed.
        /// </summary>
        public const int SERVICE_CONTROL_NETBINDREMOVE = 8;

        /// <summary>
        /// Notifies a service that its startup parameters have changed.
        /// </summary>
        public const int SERVICE_CONTROL_PARAMCHANGE = 6;

        /// <summary>
        /// Notifies a service that it should pause.
        /// </summary>
        public const int SERVICE_CONTROL_PAUSE = 2;

        /// <summary>
        /// Notifies a service about to stop that it will stop without further processing.
        /// </summary>
        public const int SERVICE_CONTROL_PRESHUTDOWN = 15;

        /// <summary>
        /// Notifies a service that the system is shutting down so the service can perform cleanup tasks.
        /// </summary>
        public const int SERVICE_CONTROL_SHUTDOWN = 5;

        /// <summary>
        /// Notifies a service that it should stop.
        /// </summary>
        public const int SERVICE_CONTROL_STOP = 1;


        /// <summary>
        /// Notifies a service of device events. (A service must have registered itself as a device notification recipient by using RegisterDeviceNotification.)
        /// </summary>
        public const int SERVICE_CONTROL_DEVICEEVENT = 11;

        /// <summary>
        /// Notifies service of a change in the hardware profile.
        /// </summary>
        public const int SERVICE_CONTROL_HARDWAREPROFILECHANGE = 12;

        /// <summary>
        /// Notifies a service of a change in the power status of the computer.
        /// </summary>
        public const int SERVICE_CONTROL_POWEREVENT = 13;

        /// <summary>
        /// Notifies a service of a change in the session status of the computer.
        /// </summary>
        public const int SERVICE_CONTROL_SESSIONCHANGE = 14;

        /// <summary>
        /// Notifies a service of a change in the system time.
        /// </summary>
        public const int SERVICE_CONTROL_TIMECHANGE = 16;

        /// <summary>
        /// Notifies a service that a trigger event registered by the service has occurred.
        /// </summary>
        public const int SERVICE_CONTROL_TRIGGEREVENT = 32;

        /// <summary>
        /// Notifies a service that a user has requested a restart of the computer from without logging on.
        /// </summary>
        public const int SERVICE_CONTROL_USERMODEREBOOT = 64;


        /// <summary>
        /// Determines whether this instance can handle the specified native message.
        /// </summary>
        /// <param name="type">The native message</param>
        /// <returns>true if this instance can handle the native message; otherwise, false</returns>
        public abstract bool CanHandle(int type);

        /// <summary>
        /// Handles the specified native message.
        /// </summary>
        /// <param name="type">Message specific type</param>
        /// <param name="data">Message specific data</param>
        public abstract void HandleMessage(int type, IntPtr data);

        /// <summary>
        /// Registers this instance.
        /// Typically called by NativeMessageBroker
        /// </summary>
        /// <param name="handle">The Window handle</param>
        public abstract void Register(IntPtr handle);

        /// <summary>
        /// Unregisters this instance
        /// Typically called by NativeMessageBroker
        /// </summary>
        public abstract void Unregister();
    }
}
