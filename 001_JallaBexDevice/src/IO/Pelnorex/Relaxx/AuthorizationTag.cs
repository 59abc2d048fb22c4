/*
 * Authorization tag record for a card, holding its card number, UID and index, member and name
 * fields, and locker limits both overall and per locker group. It also has a validity window and
 * its own locker authorizations and time plans.
 */
using System;
using System.Collections.Generic;

namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    public class AuthorizationTag
    {
        public Guid RecordId { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public Guid AuthorizationGroupRecordId { get; set; }
        public Guid MainCardRecordId { get; set; }
        public int MaxAllowedLockers { get; set; }
        public int MaxAllowedLockersPerLockerGroup { get; set; }
        public byte CardIndex { get; set; }
        public string CardNumber { get; set; }
        public string CardUID { get; set; }
        public string MemberNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Comments { get; set; }
        public string Info1 { get; set; }
        public string Info2 { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
        public bool AutomaticallyDelete { get; set; }
        /// <summary>
        /// LockerAuthorization and AuthorizationTimeplan entries carry an AuthorizationTagRecordId
        /// field.
        /// </summary>
        public List<LockerAuthorization> LockerAuthorizations { get; set; }
        public List<AuthorizationTimeplan> Timeplans { get; set; }
    }
}
