/*
 * Listens for Windows device-change notifications on a window or service handle and turns device
 * arrivals and completed removals into delayed Arrival and Removal events. Register builds a
 * device-interface filter in unmanaged memory and registers it, and Unregister releases the
 * registration. HandleMessage decodes each broadcast into a shared pending
 * DeviceNotificationEventArgs, and ScheduleEvent restarts a one-shot 1000 ms timer. A burst of
 * notifications therefore collapses into one event, raised when the timer fires.
 */
using JallaBex.Support;
using System;
using System.Runtime.InteropServices;

namespace JallaBex.Device.IO
{
    public class DeviceNotificationHandler : NativeMessageHandler
    {
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        private const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

        /// <summary>
        /// Event codes that HandleMessage receives as its type argument; it acts only on arrival
        /// and remove-complete.
        /// </summary>
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEQUERYREMOVE = 0x8001;
        private const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        private const int DBT_DEVICEREMOVEPENDING = 0x8003;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVICETYPESPECIFIC = 0x8005;

        /// <summary>
        /// Values of the devicetype header field; HandleMessage decodes the port and
        /// device-interface kinds.
        /// </summary>
        private const int DBT_DEVTYP_OEM = 0x00000000;
        private const int DBT_DEVTYP_DEVNODE = 0x00000001;
        private const int DBT_DEVTYP_VOLUME = 0x00000002;
        private const int DBT_DEVTYP_PORT = 0x00000003;
        private const int DBT_DEVTYP_NET = 0x00000004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        private const int DBT_DEVTYP_HANDLE = 0x00000006;

        public struct DEV_BROADCAST_HANDLE
        {
            public int dbch_size;
            public uint dbch_devicetype;
            public uint dbch_reserved;
            public IntPtr dbch_handle;
            public IntPtr dbch_hdevnotify;
            public Guid dbch_eventguid;
            public long dbch_nameoffset;
            public byte dbch_data;
            public byte dbch_data1;
        }

        private struct DEV_BROADCAST_NET
        {
            public int dbcn_size;
            public uint dbcn_devicetype;
            public uint dbcn_reserved;
            public uint dbcn_resource;
            public uint dbcn_flags;
        }

        private struct DEV_BROADCAST_OEM
        {
            public int dbco_size;
            public uint dbco_devicetype;
            public uint dbco_reserved;
            public uint dbco_identifier;
            public uint dbco_suppfunc;
        }

        /// <summary>
        /// With CharSet.Auto and ByValTStr, the name is stored inline as 255 characters, and
        /// Marshal.SizeOf of this struct gives the dbcc_size passed to Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public uint dbcc_devicetype;
            public uint dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        private struct DEV_BROADCAST_DEVNODE
        {
            public int dbcd_size;
            public uint dbcd_devicetype;
            public uint dbcd_reserved;
            public uint dbcd_devnode;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEV_BROADCAST_PORT
        {
            public int dbcp_size;
            public uint dbcp_devicetype;
            public uint dbcp_reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcp_name;
        }

        private struct DEV_BROADCAST_VOLUME
        {
            public int dbcv_size;
            public uint dbcv_devicetype;
            public uint dbcv_reserved;
            public uint dbcv_unitmask;
            public ushort dbcv_flags;
        }

        /// <summary>
        /// These are the shared leading fields, which HandleMessage reads first to learn the device
        /// type before reading the full structure at the same address.
        /// </summary>
        private struct DEV_BROADCAST_HEADER
        {
            public int dbcd_size;
            public uint dbcd_devicetype;
            public uint dbcd_reserved;
        }
        /// <summary>
        /// Filter passed to RegisterDeviceNotification. The parameterless constructor leaves its
        /// class GUID as Guid.Empty, and HandleMessage treats that as accepting every interface
        /// class.
        /// </summary>
        private readonly DEV_BROADCAST_DEVICEINTERFACE notificationFilter;
        private readonly int notificationFlags;
        private readonly System.Timers.Timer timer;
        /// <summary>
        /// The pending handler and args that Timer_Elapsed will raise; both are null when nothing
        /// is scheduled.
        /// </summary>
        private EventHandler<DeviceNotificationEventArgs> scheduledEventHandler;
        private DeviceNotificationEventArgs scheduledEventArgs;
        private IntPtr notificationHandle = IntPtr.Zero;

        /// <summary>
        /// Watches all device interface classes, because the ALL_INTERFACE_CLASSES flag makes
        /// Windows ignore the filter's class GUID.
        /// </summary>
        public DeviceNotificationHandler()
        {
            timer = CreateTimer();
            notificationFilter = CreateFilter();
            notificationFlags = DEVICE_NOTIFY_ALL_INTERFACE_CLASSES;
        }

        /// <summary>
        /// Watches one interface class. Windows filters by the GUID, and HandleMessage also drops
        /// interface messages whose class GUID differs.
        /// </summary>
        public DeviceNotificationHandler(Guid guid)
        {
            timer = CreateTimer();
            notificationFilter = CreateFilter(guid);
            notificationFlags = DEVICE_NOTIFY_WINDOW_HANDLE;
        }

        public event EventHandler<DeviceNotificationEventArgs> Arrival;
        public event EventHandler<DeviceNotificationEventArgs> Removal;

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr RegisterDeviceNotification(IntPtr handle, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Auto)]
        static extern uint UnregisterDeviceNotification(IntPtr handle);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        static extern bool IsWindow(IntPtr hWnd);

        public override bool CanHandle(int type)
        {
            return (type == WM_DEVICECHANGE || type == SERVICE_CONTROL_DEVICEEVENT);
        }

        public override void HandleMessage(int type, IntPtr data)
        {
            if (type == DBT_DEVICEARRIVAL || type == DBT_DEVICEREMOVECOMPLETE)
            {
                // Read only the common header to learn which structure data points to.
                DEV_BROADCAST_HEADER header = (DEV_BROADCAST_HEADER)Marshal.PtrToStructure(data, typeof(DEV_BROADCAST_HEADER));
                // Reuses the pending args while an event is still scheduled. For example, a port
                // message followed by an interface message within 1000 ms yields one event
                // carrying both PortName and DevicePath.
                DeviceNotificationEventArgs eventArgs = (scheduledEventArgs ?? (new DeviceNotificationEventArgs()));

                if (header.dbcd_devicetype == DBT_DEVTYP_PORT)
                {
                    DEV_BROADCAST_PORT port = (DEV_BROADCAST_PORT)Marshal.PtrToStructure(data, typeof(DEV_BROADCAST_PORT));
                    eventArgs.PortName = port.dbcp_name;
                }
                else if (header.dbcd_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    DEV_BROADCAST_DEVICEINTERFACE deviceInterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(data, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                    // With an empty filter GUID every class passes; otherwise a message for
                    // another class is dropped without scheduling anything.
                    if ((notificationFilter.dbcc_classguid != Guid.Empty) && (deviceInterface.dbcc_classguid != notificationFilter.dbcc_classguid))
                    {
                        return;
                    }
                    // A removal is ignored while DeviceUtils.IsAttached still reports the path,
                    // which leaves any pending event unchanged.
                    if ((type == DBT_DEVICEREMOVECOMPLETE) && DeviceUtils.IsAttached(deviceInterface.dbcc_name))
                    {
                        return;
                    }
                    eventArgs.DevicePath = deviceInterface.dbcc_name;
                }

                // Other device types, such as volume or OEM, fall through here and still schedule
                // an event with whatever fields the args already hold.
                if (type == DBT_DEVICEARRIVAL)
                {
                    ScheduleEvent(Arrival, eventArgs, 1000);
                }
                else if (type == DBT_DEVICEREMOVECOMPLETE)
                {
                    // If an arrival is followed within the delay by a removal that was not dropped
                    // above, only Removal stays scheduled, and it is raised with the shared args.
                    ScheduleEvent(Removal, eventArgs, 1000);
                }
            }
        }

        public override void Register(IntPtr handle)
        {
            // A handle that IsWindow rejects is treated as a service status handle. For example,
            // the parameterless constructor with a service handle registers with flags 4 | 1 = 5.
            Register(handle, IsWindow(handle) ? DEVICE_NOTIFY_WINDOW_HANDLE : DEVICE_NOTIFY_SERVICE_HANDLE);
        }

        private void Register(IntPtr handle, int flags)
        {
            // Copies the managed filter into an unmanaged buffer of dbcc_size bytes, because
            // RegisterDeviceNotification takes a pointer.
            IntPtr filterBuffer = Marshal.AllocHGlobal(notificationFilter.dbcc_size);
            Marshal.StructureToPtr(notificationFilter, filterBuffer, true);
            notificationHandle = RegisterDeviceNotification(handle, filterBuffer, notificationFlags | flags);
        }

        public override void Unregister()
        {
            // Clearing the handle afterwards makes repeated Unregister calls do nothing.
            if (notificationHandle != IntPtr.Zero)
            {
                UnregisterDeviceNotification(notificationHandle);
                notificationHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, since the timer has no SynchronizingObject. Clearing the
        /// pending pair makes the next message start with fresh args.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            scheduledEventHandler.Raise(this, scheduledEventArgs);
            scheduledEventHandler = null;
            scheduledEventArgs = null;
        }

        private System.Timers.Timer CreateTimer()
        {
            System.Timers.Timer newTimer = new System.Timers.Timer();
            newTimer.Elapsed += Timer_Elapsed;
            newTimer.AutoReset = false;
            return newTimer;
        }

        /// <summary>
        /// Each call replaces the pending handler and args. Setting Interval on a running
        /// System.Timers.Timer restarts its countdown, so the event fires interval ms after the
        /// last notification of a burst.
        /// </summary>
        private void ScheduleEvent(EventHandler<DeviceNotificationEventArgs> eventHandler, DeviceNotificationEventArgs eventArgs, int interval)
        {
            scheduledEventHandler = eventHandler;
            scheduledEventArgs = eventArgs;
            timer.Interval = interval;
            if (!timer.Enabled)
            {
                timer.Start();
            }
        }

        private static DEV_BROADCAST_DEVICEINTERFACE CreateFilter()
        {
            return new DEV_BROADCAST_DEVICEINTERFACE()
            {
                dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE
            };
        }

        private static DEV_BROADCAST_DEVICEINTERFACE CreateFilter(Guid guid)
        {
            return new DEV_BROADCAST_DEVICEINTERFACE()
            {
                dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = guid
            };
        }
    }
}
