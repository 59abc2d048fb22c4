/*
 * Represents an application version of two to four numeric parts that serializes through data
 * contracts, with an absent build or revision held as null. It can be built from parts, from a
 * string parsed by System.Version, or from a System.Version, whose -1 for a missing part becomes
 * null. Equality, ordering, hashing and text all use the same Major, Minor, Build and Revision
 * fields, and the operators defer to CompareTo and Equals.
 */
using System;
using System.Runtime.Serialization;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class Version : IComparable, IComparable<Version>, IEquatable<Version>
    {
        [DataMember(Name = "Major", Order = 0, EmitDefaultValue = true)]
        public int Major { get; set; }

        [DataMember(Name = "Minor", Order = 1, EmitDefaultValue = true)]
        public int Minor { get; set; }

        /// <summary>
        /// Build and Revision are left out of serialized output when null, so a two-part version
        /// stays two-part on the wire.
        /// </summary>
        [DataMember(Name = "Build", Order = 2, EmitDefaultValue = false)]
        public int? Build { get; set; }

        [DataMember(Name = "Revision", Order = 3, EmitDefaultValue = false)]
        public int? Revision { get; set; }

        public Version() : this(major: 0, minor: 0, build: null, revision: null)
        {
        }

        public Version(int major, int minor) : this(major, minor, build: null, revision: null)
        {
        }

        public Version(int major, int minor, int? build) : this(major, minor, build, revision: null)
        {
        }

        public Version(int major, int minor, int? build, int? revision)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        /// <summary>
        /// Parsing goes through System.Version.Parse, so malformed text throws instead of producing
        /// 0.0.
        /// </summary>
        public Version(string version) : this(System.Version.Parse(version))
        {
        }

        public Version(System.Version version) : this(version.Major, version.Minor, GetOptional(version.Build), GetOptional(version.Revision))
        {
        }

        public static bool operator ==(Version v1, Version v2)
        {
            // Casting to object compares references and avoids a recursive call into this
            // operator; two nulls are equal, and a single null is unequal.
            if ((object)v1 == null)
                return (object)v2 == null;

            return v1.Equals(v2);
        }

        public static bool operator !=(Version v1, Version v2)
        {
            return !(v1 == v2);
        }

        public static bool operator <(Version v1, Version v2)
        {
            if ((object)v1 == null)
                throw new ArgumentNullException("v1");
            return v1.CompareTo(v2) < 0;
        }

        public static bool operator <=(Version v1, Version v2)
        {
            if ((object)v1 == null)
                throw new ArgumentNullException("v1");
            return v1.CompareTo(v2) <= 0;
        }

        public static bool operator >(Version v1, Version v2)
        {
            // The operands are swapped onto the less-than operator, so a null right-hand side here
            // throws an ArgumentNullException naming v1.
            return v2 < v1;
        }

        public static bool operator >=(Version v1, Version v2)
        {
            return v2 <= v1;
        }

        public int CompareTo(object other)
        {
            if (other == null)
                throw new ArgumentNullException();

            Version vOther = other as Version;
            if (vOther == null)
                throw new ArgumentException(string.Format("Object must be of type '{0}'", GetType()));

            return CompareTo(vOther);
        }

        public int CompareTo(Version other)
        {
            if (other == null)
                throw new ArgumentNullException();

            if (Major != other.Major)
            {
                if (Major > other.Major)
                    return 1;
                return -1;
            }
            if (Minor != other.Minor)
            {
                if (Minor > other.Minor)
                    return 1;
                return -1;
            }
            // A missing part counts as -1, below any real value, so 1.2 sorts before 1.2.0, and
            // 1.2.0 sorts before 1.2.0.0.
            if (Build != other.Build)
            {
                if (Build.GetValueOrDefault(-1) > other.Build.GetValueOrDefault(-1))
                    return 1;
                return -1;
            }
            if (Revision != other.Revision)
            {
                if (Revision.GetValueOrDefault(-1) > other.Revision.GetValueOrDefault(-1))
                    return 1;
                return -1;
            }
            return 0;
        }

        public override bool Equals(object other)
        {
            Version vOther = other as Version;
            return Equals(vOther);
        }

        public bool Equals(Version other)
        {
            if (other == null)
                return false;

            if (Major == other.Major && Minor == other.Minor && Build == other.Build && Revision == other.Revision)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            int buildHashCode = Build.HasValue ? Build.Value : -1;
            int revisionHashCode = Revision.HasValue ? Revision.Value : -1;

            return 0 | ((this.Major & 0x0F) << 28) | ((this.Minor & 0xFF) << 20) | ((buildHashCode & 0xFF) << 12) | (revisionHashCode & 0xFFF);
        }

        public override string ToString()
        {
            string format = Major + "." + Minor;
            // Revision is written only after a Build, so a version that has a Revision but no
            // Build prints as two parts.
            if (!Build.HasValue) return format;
            format += "." + Build;
            if (!Revision.HasValue) return format;
            format += "." + Revision;
            return format;
        }

        private static int? GetOptional(int value)
        {
            // System.Version reports an absent build or revision as -1, which maps to null here.
            if (value == -1) return null;
            return value;
        }
    }
}
