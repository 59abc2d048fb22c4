using System;

namespace JallaBex.Support
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The wire name of the value: its EnumMember value, or else its field name.
        /// </summary>
        public static string GetName(this Enum value)
        {
            return EnumUtils.GetName(value.GetType(), value);
        }
    }
}
