/*
 * Serializable duration given as a count and a unit. ToTimeSpan converts it into a TimeSpan.
 */
using System;
using System.Runtime.Serialization;

namespace JallaBex.API
{
    [DataContract]
    public class TermDto
    {
        public TimeSpan ToTimeSpan()
        {
            switch (Unit)
            {
                case TermUnit.Minutes:
                    return TimeSpan.FromMinutes(Value);
                case TermUnit.Hours:
                    return TimeSpan.FromHours(Value);
                case TermUnit.Days:
                    return TimeSpan.FromDays(Value);
                case TermUnit.Weeks:
                    // Weeks become days: a term of 2 weeks gives TimeSpan.FromDays(14).
                    return TimeSpan.FromDays(Value * 7);
                default:
                    // Any other unit value has no conversion and throws rather than returning a
                    // default.
                    throw new InvalidOperationException(String.Format("Invalid unit '{0}' for {1}!", Unit, "TimeSpan"));
            }
        }

        [DataMember(Name = "termUnit")]
        public TermUnit Unit { get; set; }

        [DataMember(Name = "term")]
        public int Value { get; set; }
    }
}
