/*
 * Locker group record with names, flags and the last maintenance opening time.
 */
using System;

namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    public class LockerGroup
    {
        public Guid RecordId { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime LastMaintenanceOpening { get; set; }
    }
}
