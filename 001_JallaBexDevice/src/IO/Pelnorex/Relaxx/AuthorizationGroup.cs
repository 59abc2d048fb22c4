/*
 * Authorization group record with a validity window, a locker limit and group kind flags, plus
 * lists of tags, locker group authorizations and time plans.
 */
using System;
using System.Collections.Generic;

namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    public class AuthorizationGroup
    {
        public Guid RecordId { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public string Name { get; set; }
        public int MaxAllowedLockers { get; set; }
        public bool IsSystemGroup { get; set; }
        public bool IsLegacyGroup { get; set; }
        public bool IsLegacyStaffGroup { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
        /// <summary>
        /// AuthorizationTag and LockerGroupAuthorization both carry an AuthorizationGroupRecordId
        /// field.
        /// </summary>
        public List<AuthorizationTag> Authorizations { get; set; }
        public List<LockerGroupAuthorization> LockerGroupAuthorizations { get; set; }
        public List<AuthorizationTimeplan> Timeplans { get; set; }
    }
}
