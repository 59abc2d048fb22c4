/*
 * Locker record with its controller, group, address, number, state and mode, plus the card UID in
 * use.
 */
using System;

namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    public class Locker
    {
        public Guid RecordId { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsExisting { get; set; }
        public Guid LockerControllerId { get; set; }
        public string LockerControllerName { get; set; }
        public Guid LockerGroupId { get; set; }
        public string LockerGroupName { get; set; }
        public byte Address { get; set; }
        public string Number { get; set; }
        public LockerState State { get; set; }

        /// <summary>
        /// Derived from State and true only for InUse and InUseAndExpired; it is not serialized.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsLocked => State == LockerState.InUse || State == LockerState.InUseAndExpired;

        public string CardUIDInUse { get; set; }
        public bool IsFreeLocker { get; set; }
        public LockerMode LockerMode { get; set; }
        public int MaxAllowedCards { get; set; }
    }
}
