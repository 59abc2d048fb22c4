/*
 * Grants an authorization group access to a locker group, holding the full LockerGroup object, a
 * locker limit and a validity window.
 */
using System;

namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    public class LockerGroupAuthorization
    {
        public Guid RecordId { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public Guid AuthorizationGroupRecordId { get; set; }
        public int MaxAllowedLockers { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
        public LockerGroup LockerGroup { get; set; }
    }
}
