/*
 * Serial client for a device identified by its instance ID, whose COM port is looked up at connect
 * time rather than fixed in advance. On construction it subscribes to arrival and removal
 * notifications for the device's interface class through a native message broker. Those handlers
 * match an event to this device by port name plus instance ID, or else by device path, and then
 * raise the attached or removed callback. Dispose unsubscribes the handlers and unregisters from
 * the broker, and equality and hashing use the instance ID alone.
 */
using JallaBex.Support;

using System;
using System.Linq;

namespace JallaBex.Device.IO
{
    public class VirtualSerialClient : SerialClient, IDisposable
    {
        private readonly string devicePath;
        private readonly string instanceId;
        private readonly Guid interfaceClassGuid;
        private readonly NativeMessageBroker nativeBroker;
        private readonly DeviceNotificationHandler notificationHandler;

        public VirtualSerialClient(NativeMessageBroker nativeBroker, DeviceInformation deviceInfo)
        {
            // The instance ID drives device lookup, equality and hashing, so construction refuses
            // an empty one.
            if (string.IsNullOrEmpty(deviceInfo.InstanceId))
            {
                throw new ArgumentException("Instance ID must not be empty!");
            }

            interfaceClassGuid = deviceInfo.InterfaceClassGuid;
            devicePath = deviceInfo.DevicePath;
            instanceId = deviceInfo.InstanceId;
            this.nativeBroker = nativeBroker;

            notificationHandler = new DeviceNotificationHandler(deviceInfo.InterfaceClassGuid);

            RegisterDeviceNotificationHandler();
        }

        ~VirtualSerialClient()
        {
            // The finalizer path skips event unsubscription and only unregisters from the broker.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                notificationHandler.Arrival -= Device_Arrival;
                notificationHandler.Removal -= Device_Removal;
            }

            nativeBroker.Unregister(notificationHandler);
        }

        public override void Connect()
        {
            if (IsConnected)
                throw new InvalidOperationException("Already connected");

            // Enumerates the interface class's devices on every connect, so a port that changed
            // since construction is picked up; two devices with the same instance ID make
            // SingleOrDefault throw.
            var device = DeviceUtils.GetDevices(interfaceClassGuid, true).SingleOrDefault(dev => dev.InstanceId == instanceId);

            if (device == null)
                throw new Exception(string.Format("Unable to find device (id={0})", instanceId));
            if (string.IsNullOrEmpty(device.PortName))
                throw new Exception("Unable to find port");

            this.PortName = device.PortName;

            base.Connect();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            var other = (VirtualSerialClient)obj;

            // Two clients with the same instance ID are equal, whatever their device path or
            // broker.
            return this.instanceId == other.instanceId;
        }

        public override int GetHashCode()
        {
            return instanceId.GetHashCode();
        }

        private void Device_Arrival(object sender, DeviceNotificationEventArgs e)
        {
            // A port match needs an event port name and a device with this instance ID on that
            // port; otherwise the device path is compared case-insensitively.
            if (e.PortName != null && DeviceUtils.GetDevices(interfaceClassGuid, false).SingleOrDefault(device => device.PortName == e.PortName && device.InstanceId == instanceId) != null)
            {
                logger.DebugFormat("New device detected! (id={0}, port={1})", instanceId, e.PortName);

                OnDeviceAttached();
            }
            else if (e.DevicePath != null && string.Equals(e.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
            {
                logger.DebugFormat("New device detected! (id={0}, path={1})", instanceId, e.DevicePath);

                OnDeviceAttached();
            }
        }

        private void Device_Removal(object sender, DeviceNotificationEventArgs e)
        {
            // Uses the same two-way match as arrival: port name with instance ID first, then
            // device path.
            if (e.PortName != null && DeviceUtils.GetDevices(interfaceClassGuid, false).SingleOrDefault(device => device.PortName == e.PortName && device.InstanceId == instanceId) != null)
            {
                logger.DebugFormat("Device removed! (id={0}, port={1})", instanceId, e.PortName);

                OnDeviceRemoved();
            }
            else if (e.DevicePath != null && string.Equals(e.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
            {
                logger.DebugFormat("Device removed! (id={0}, path={1})", instanceId, e.DevicePath);

                OnDeviceRemoved();
            }
        }

        private void RegisterDeviceNotificationHandler()
        {
            notificationHandler.Arrival += Device_Arrival;
            notificationHandler.Removal += Device_Removal;

            // The handlers are attached before registering with the broker, so no notification
            // delivered right after registration finds them missing.
            nativeBroker.Register(notificationHandler);
        }
    }
}
