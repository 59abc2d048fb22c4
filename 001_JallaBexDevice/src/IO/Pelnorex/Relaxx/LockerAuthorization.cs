/*
 * Links a tag to one locker by record id, with the locker number, group name and a validity
 * window.
 */
using System;

namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    public class LockerAuthorization
    {
        public Guid RecordId { get; set; }
        public bool IsDeleted { get; set; }
        public Guid AuthorizationTagRecordId { get; set; }
        public Guid LockerRecordId { get; set; }
        public string LockerNumber { get; set; }
        public string LockerGroupName { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
    }
}
