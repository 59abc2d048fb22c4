namespace JallaBex.Device.Manager
{
    using System;
    using System.Collections.Generic;
    using JallaBex.Device.API;

    /// <summary>
    /// A device the device manager creates from the back end's configuration, opens, closes and
    /// hands commands to.
    /// </summary>
    public interface IDevice
    {
        long Id { get; }

        string Name { get; }

        bool IsOpen { get; }

        DateTime LastModified { get; set; }

        EmergencyMode EmergencyMode { get; set; }

        bool UseEmergencyModeForAllErrors { get; set; }

        List<DeviceEntranceActionDto> EntranceActions { get; set; }

        event EventHandler ConnectionLost;

        event EventHandler Arrival;

        event EventHandler Removal;

        void Open();

        void Close();

        void Reconnect();

        void UpdateStatus();

        void Schedule(Action action, int interval);
    }
}
