/*
 * Time plan entry for one weekday with a validity window, tied to a tag by record id.
 */
using System;

namespace JallaBex.Device.IO.Pelnorex.Relaxx
{
    public class AuthorizationTimeplan
    {
        public Guid RecordId { get; set; }
        public bool IsDeleted { get; set; }
        public Guid AuthorizationTagRecordId { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
    }
}
