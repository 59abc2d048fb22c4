/*
 * Decodes and edits locker data held on Hitag1S and MifareClassic transponders. Model.Parse turns
 * a transponder type and version into a memory geometry. LockerSegment.Parse uses that geometry to
 * check the number of block addresses before building a segment over a block or page device, while
 * a third constructor wraps raw bytes read-only instead. Each accessor switches on the type and
 * version fixed at construction to pick hard-coded byte offsets, and any combination other than
 * Hitag1S 1.1/2.0 or MifareClassic 1.1/3.0 throws. Per-level getters cover levels 0 to 5, and the
 * level-free properties either combine them or replace them, depending on the model.
 */
using System;
using System.Linq;
using log4net;
using JallaBex.Device.API;
using JallaBex.Device.IO.Segment;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public static class Burg
    {
        /// <summary>
        /// Immutable geometry of one supported model. The constructor is private, so populated
        /// values come only from Parse, while default(Model) has a null Name and zero sizes.
        /// </summary>
        public struct Model
        {
            private Model(string name, Version version, byte numPages, byte pageSize, byte numBlocks)
            {
                Name = name;
                Version = version;
                Blocks = numBlocks;
                PageSize = pageSize;
                Pages = numPages;
            }

            /// <summary>
            /// Versions are compared with System.Version equality, so every component must match:
            /// new Version("1.1.0") is not equal to new Version("1.1") and is rejected as
            /// unsupported. Example: Hitag1S with 2.0 gives 4 pages of 4 bytes in 4 blocks.
            /// </summary>
            public static Model Parse(DeviceDataCarrierType transponderType, Version version)
            {
                byte numPages;
                byte numBlocks;
                byte pageSize;
                string name;
                switch (transponderType)
                {
                    case DeviceDataCarrierType.Hitag1S:
                        numPages = 4;
                        pageSize = 4;

                        // Only the block count differs between the two Hitag1S versions; page
                        // count and page size are shared.
                        if (version.Equals(new Version("1.1")))
                            numBlocks = 3;
                        else if (version.Equals(new Version("2.0")))
                            numBlocks = 4;
                        else
                            throw new ArgumentException("Unsupported model!", nameof(version));

                        name = "Hitag";
                        break;
                    case DeviceDataCarrierType.MifareClassic:
                        numPages = 1;
                        pageSize = 16;
                        numBlocks = 3;

                        // Both MifareClassic versions share one geometry, so the version is only
                        // validated here and does not change the numbers.
                        if (!version.Equals(new Version("1.1")) && !version.Equals(new Version("3.0")))
                            throw new ArgumentException("Unsupported model!", nameof(version));

                        name = "Mifare Classic";
                        break;
                    default:
                        throw new ArgumentException("Unsupported transponder type!", nameof(transponderType));
                }
                return new Model(name, version, numPages, pageSize, numBlocks);
            }
            
            public string Name { get; }
            public Version Version { get; }
            public byte Blocks { get; }
            public byte PageSize { get; }
            public byte Pages { get; }
            
            /// <summary>
            /// Bytes spanned by the model: Hitag1S 1.1 gives 4 × 4 × 3 = 48, Hitag1S 2.0 gives 4 ×
            /// 4 × 4 = 64, and either MifareClassic version gives 1 × 16 × 3 = 48. Each fixed
            /// offset used by LockerSegment below is smaller than the matching total.
            /// </summary>
            public int TotalSize => Pages * PageSize * Blocks;
        }

        /// <summary>
        /// The transponder type and model version stored at construction select the byte layout
        /// every accessor reads, so they must agree with the bytes behind the segment.
        /// </summary>
        public class LockerSegment : BaseSegment
        {
            public const DeviceDataCarrierSegmentType Type = DeviceDataCarrierSegmentType.LockerSegmentBurg;
            
            /// <summary>
            /// Never changed after construction. Each property re-checks both fields on every call
            /// instead of keeping a Model.
            /// </summary>
            private readonly DeviceDataCarrierType transponderType;
            private readonly Version modelVersion;

            /// <summary>
            /// Private, so device-backed segments are created only through Parse, which has already
            /// checked the model and the block-address count.
            /// </summary>
            private LockerSegment(DeviceDataCarrierType transponderType, Version modelVersion, byte[] blockAddresses,
                int numPages, int pageSize, IBlockDevice device)
                : base(blockAddresses, numPages, pageSize, device)
            {
                this.transponderType = transponderType;
                this.modelVersion = modelVersion;
            }

            /// <summary>
            /// Page-device counterpart of the block-device constructor; only the device interface
            /// handed to the base differs.
            /// </summary>
            private LockerSegment(DeviceDataCarrierType transponderType, Version modelVersion, byte[] blockAddresses,
                int numPages, int pageSize, IPageDevice device)
                : base(blockAddresses, numPages, pageSize, device)
            {
                this.transponderType = transponderType;
                this.modelVersion = modelVersion;
            }
            
            /// <summary>
            /// Builds a segment over bytes already in memory. No Model check runs here, so an
            /// unsupported type or version shows up only when an accessor throws
            /// InvalidOperationException. The lambda returns the caller's array itself, and writes
            /// that reach the ReadOnlyDataSource throw.
            /// </summary>
            public LockerSegment(DeviceDataCarrierType transponderType, Version modelVersion, byte[] data)
                : base(new ReadOnlyDataSource(new Lazy<byte[]>(() => data)))
            {
                this.transponderType = transponderType;
                this.modelVersion = modelVersion;
            }

            /// <summary>
            /// Validates the model first, which throws ArgumentException for an unsupported type or
            /// version. It then requires exactly one block address per model block: Hitag1S 2.0
            /// needs 4 and the others 3, and a mismatch throws ArgumentOutOfRangeException naming
            /// the expected and actual counts.
            /// </summary>
            public static LockerSegment Parse(DeviceDataCarrierType transponderType, Version modelVersion,
                byte[] blockAddresses, IBlockDevice device)
            {
                var model = Model.Parse(transponderType, modelVersion);
                if (blockAddresses.Length != model.Blocks)
                    throw new ArgumentOutOfRangeException(
                        nameof(blockAddresses),
                        $"Invalid length for {model.Name} model v{model.Version} (expected={model.Blocks}, actual={blockAddresses.Length})");

                return new LockerSegment(transponderType, modelVersion, blockAddresses, model.Pages, model.PageSize,
                    device);
            }

            /// <summary>
            /// Same checks as the block-device overload, ending in the page-device constructor.
            /// </summary>
            public static LockerSegment Parse(DeviceDataCarrierType transponderType, Version modelVersion,
                byte[] blockAddresses, IPageDevice device)
            {
                var model = Model.Parse(transponderType, modelVersion);
                if (blockAddresses.Length != model.Blocks)
                    throw new ArgumentOutOfRangeException(
                        nameof(blockAddresses),
                        $"Invalid length for {model.Name} model v{model.Version} (expected={model.Blocks}, actual={blockAddresses.Length})");

                return new LockerSegment(transponderType, modelVersion, blockAddresses, model.Pages, model.PageSize,
                    device);
            }
            
            /// <summary>
            /// True if any level reports a warning: Range.Byte(0, 6) supplies the levels passed to
            /// GetBatteryWarning, and Any stops at the first true. MifareClassic 1.1 has no
            /// per-level data, so it tests byte 18 directly, where 3 or more means a warning.
            /// </summary>
            public bool BatteryWarning
            {
                get
                {
                    switch (transponderType)
                    {
                        case DeviceDataCarrierType.Hitag1S:
                            if (modelVersion.Equals(new Version("1.1")))
                                return Range.Byte(0, 6).Any(level => GetBatteryWarning(level));

                            if (modelVersion.Equals(new Version("2.0")))
                                return Range.Byte(0, 6).Any(level => GetBatteryWarning(level));

                            throw new InvalidOperationException("Unsupported model!");
                        case DeviceDataCarrierType.MifareClassic:
                            if (modelVersion.Equals(new Version("1.1")))
                                return this[18] >= 3;

                            if (modelVersion.Equals(new Version("3.0")))
                                return Range.Byte(0, 6).Any(level => GetBatteryWarning(level));

                            throw new InvalidOperationException("Unsupported model!");
                        default:
                            throw new InvalidOperationException("Unsupported transponder type!");
                    }
                }
            }

            /// <summary>
            /// Levels above 5 throw ArgumentOutOfRangeException before the version is checked. On
            /// Hitag1S each level owns two bits of a 16-bit value built from two bytes, the first
            /// being the high byte, and a pair value of 2 or 3 means a warning.
            /// </summary>
            public bool GetBatteryWarning(byte level)
            {
                switch (transponderType)
                {
                    case DeviceDataCarrierType.Hitag1S:
                        if (level > 5)
                            throw new ArgumentOutOfRangeException(nameof(level));

                        // Worked example for 1.1: byte 29 = 0x00 and byte 30 = 0x08 give 0x0008.
                        // Level 1 shifts right by 2 to 0x02, which masks to 2, so the result is
                        // true; level 0 gives 0x08 & 3 = 0, so false. Version 2.0 does the same
                        // with bytes 45 and 46.
                        if (modelVersion.Equals(new Version("1.1")))
                            return ((((this[29] << 8) | this[30]) >> (level << 1)) & 3) >= 2;

                        if (modelVersion.Equals(new Version("2.0")))
                            return ((((this[45] << 8) | this[46]) >> (level << 1)) & 3) >= 2;

                        throw new InvalidOperationException("Unsupported model!");
                    case DeviceDataCarrierType.MifareClassic:
                        if (level > 5)
                            throw new ArgumentOutOfRangeException(nameof(level));

                        if (modelVersion.Equals(new Version("1.1")))
                            throw new InvalidOperationException(
                                $"Levels not supported for Mifare Classic model v{modelVersion}");

                        // MifareClassic 3.0 keeps one byte per level at offsets 10 to 15 and
                        // compares its high nibble: 0x35 gives 3 and true, while 0x2F gives 2 and
                        // false.
                        if (modelVersion.Equals(new Version("3.0")))
                            return this[10 + level] >> 4 >= 3;

                        throw new InvalidOperationException("Unsupported model!");
                    default:
                        throw new InvalidOperationException("Unsupported transponder type!");
                }
            }

            /// <summary>
            /// On Hitag1S the lock byte is masked with 63, keeping its low six bits; this is the
            /// same byte GetIsLocked passes to IsBitSet with the level. MifareClassic 1.1 demands
            /// the exact value 0x55 in byte 31, and 3.0 asks each level through GetIsLocked until
            /// one is true.
            /// </summary>
            public bool IsLocked
            {
                get
                {
                    switch (transponderType)
                    {
                        case DeviceDataCarrierType.Hitag1S:
                            if (modelVersion.Equals(new Version("1.1")))
                                return (this[31] & 63) != 0;

                            if (modelVersion.Equals(new Version("2.0")))
                                return (this[47] & 63) != 0;

                            throw new InvalidOperationException("Unsupported model!");
                        case DeviceDataCarrierType.MifareClassic:
                            if (modelVersion.Equals(new Version("1.1")))
                                return this[31] == 0x55;

                            if (modelVersion.Equals(new Version("3.0")))
                                return Range.Byte(0, 6).Any(level => GetIsLocked(level));

                            throw new InvalidOperationException("Unsupported model!");
                        default:
                            throw new InvalidOperationException("Unsupported transponder type!");
                    }
                }
            }

            /// <summary>
            /// Same level and version checks as GetBatteryWarning. Hitag1S 1.1 tests byte 31 and
            /// 2.0 tests byte 47.
            /// </summary>
            public bool GetIsLocked(byte level)
            {
                switch (transponderType)
                {
                    case DeviceDataCarrierType.Hitag1S:
                        if (level > 5)
                            throw new ArgumentOutOfRangeException(nameof(level));

                        if (modelVersion.Equals(new Version("1.1")))
                            return this[31].IsBitSet(level);

                        if (modelVersion.Equals(new Version("2.0")))
                            return this[47].IsBitSet(level);

                        throw new InvalidOperationException("Unsupported model!");
                    case DeviceDataCarrierType.MifareClassic:
                        if (level > 5)
                            throw new ArgumentOutOfRangeException(nameof(level));

                        if (modelVersion.Equals(new Version("1.1")))
                            throw new InvalidOperationException(
                                $"Levels not supported for Mifare Classic model v{modelVersion}");

                        // Shares the per-level bytes 10 to 15 with the battery warning. Mask 0x05
                        // keeps bits 0 and 2, so 0x31 counts as locked and 0x3A does not.
                        if (modelVersion.Equals(new Version("3.0")))
                            return (this[10 + level] & 0x05) != 0;

                        throw new InvalidOperationException("Unsupported model!");
                    default:
                        throw new InvalidOperationException("Unsupported transponder type!");
                }
            }
            
            /// <summary>
            /// Only MifareClassic 1.1 stores a single locker number, in bytes 22 and 23. Every
            /// other model must use GetLockerNumber with a level, and asking here throws.
            /// </summary>
            public ushort LockerNumber
            {
                get
                {
                    if (transponderType == DeviceDataCarrierType.MifareClassic && modelVersion.Equals(new Version("1.1")))
                        return BigEndianConverter.ToUInt16(Read(22, 2), 0);

                    throw new InvalidOperationException("Unable to determine without specifying a level!");
                }
            }

            /// <summary>
            /// Each level maps to a two-byte field decoded by BigEndianConverter, and the order is
            /// not sequential. On Hitag1S 1.1, levels 0 and 1 sit at 24 and 26, levels 2 and 3 at
            /// 20 and 22, and levels 4 and 5 at 16 and 18, so each pair of levels moves four bytes
            /// lower. Hitag1S 2.0 repeats this pattern 16 bytes higher.
            /// </summary>
            public ushort GetLockerNumber(byte level)
            {
                if (transponderType == DeviceDataCarrierType.Hitag1S)
                {
                    if (modelVersion.Equals(new Version("1.1")))
                    {
                        switch (level)
                        {
                            case 0:
                                return BigEndianConverter.ToUInt16(Read(24, 2), 0);
                            case 1:
                                return BigEndianConverter.ToUInt16(Read(26, 2), 0);
                            case 2:
                                return BigEndianConverter.ToUInt16(Read(20, 2), 0);
                            case 3:
                                return BigEndianConverter.ToUInt16(Read(22, 2), 0);
                            case 4:
                                return BigEndianConverter.ToUInt16(Read(16, 2), 0);
                            case 5:
                                return BigEndianConverter.ToUInt16(Read(18, 2), 0);
                            default:
                                throw new ArgumentOutOfRangeException(nameof(level));
                        }
                    }

                    if (modelVersion.Equals(new Version("2.0")))
                    {
                        switch (level)
                        {
                            case 0:
                                return BigEndianConverter.ToUInt16(Read(40, 2), 0);
                            case 1:
                                return BigEndianConverter.ToUInt16(Read(42, 2), 0);
                            case 2:
                                return BigEndianConverter.ToUInt16(Read(36, 2), 0);
                            case 3:
                                return BigEndianConverter.ToUInt16(Read(38, 2), 0);
                            case 4:
                                return BigEndianConverter.ToUInt16(Read(32, 2), 0);
                            case 5:
                                return BigEndianConverter.ToUInt16(Read(34, 2), 0);
                            default:
                                throw new ArgumentOutOfRangeException(nameof(level));
                        }
                    }

                    throw new InvalidOperationException("Unsupported model!");
                }

                if (transponderType == DeviceDataCarrierType.MifareClassic)
                {
                    // Any level, even one above 5, ends in InvalidOperationException here, because
                    // no range check comes before this version test.
                    if (modelVersion.Equals(new Version("1.1")))
                        throw new InvalidOperationException(
                            $"Levels not supported for Mifare Classic model v{modelVersion}");
                    
                    // Swaps only the first two levels, 0 at 22 and 1 at 20, then runs upward two
                    // bytes per level, from 24 for level 2 to 30 for level 5.
                    if (modelVersion.Equals(new Version("3.0")))
                    {
                        switch (level)
                        {
                            case 0:
                                return BigEndianConverter.ToUInt16(Read(22, 2), 0);
                            case 1:
                                return BigEndianConverter.ToUInt16(Read(20, 2), 0);
                            case 2:
                                return BigEndianConverter.ToUInt16(Read(24, 2), 0);
                            case 3:
                                return BigEndianConverter.ToUInt16(Read(26, 2), 0);
                            case 4:
                                return BigEndianConverter.ToUInt16(Read(28, 2), 0);
                            case 5:
                                return BigEndianConverter.ToUInt16(Read(30, 2), 0);
                            default:
                                throw new ArgumentOutOfRangeException(nameof(level));
                        }
                    }

                    throw new InvalidOperationException("Unsupported model!");
                }

                throw new InvalidOperationException("Unsupported transponder type!");
            }
            
            /// <summary>
            /// Expiry is read from or written to fixed BCD bytes, with arguments in the order year,
            /// month, day, then hour, minute, second. MifareClassic 1.1 stores the date only, so
            /// its value has a midnight time.
            /// </summary>
            public DateTime? ValidTo
            {
                get
                {
                    switch (transponderType)
                    {
                        case DeviceDataCarrierType.Hitag1S:
                            // Hitag1S 1.1 stores the date at descending offsets 42, 41 and 40, the
                            // hour and minute at 37 and 36, and the second at 43. Version 2.0 uses
                            // the same pattern 24 bytes lower.
                            if (modelVersion.Equals(new Version("1.1")))
                                return GetValidTo(42, 41, 40, 37, 36, 43);

                            if (modelVersion.Equals(new Version("2.0")))
                                return GetValidTo(18, 17, 16, 13, 12, 19);

                            throw new InvalidOperationException("Unsupported model!");
                        case DeviceDataCarrierType.MifareClassic:
                            if (modelVersion.Equals(new Version("1.1")))
                                return GetValidTo(35, 34, 33);

                            if (modelVersion.Equals(new Version("3.0")))
                                return GetValidTo(2, 1, 0, 5, 4, 3);

                            throw new InvalidOperationException("Unsupported model!");
                        default:
                            throw new InvalidOperationException("Unsupported transponder type!");
                    }
                }
                // Uses exactly the getter's offsets for each model. Null writes zeros, which the
                // getter reads back as null.
                set
                {
                    switch (transponderType)
                    {
                        case DeviceDataCarrierType.Hitag1S:
                            if (modelVersion.Equals(new Version("1.1")))
                            {
                                SetValidTo(value, 42, 41, 40, 37, 36, 43);
                                return;
                            }

                            if (modelVersion.Equals(new Version("2.0")))
                            {
                                SetValidTo(value, 18, 17, 16, 13, 12, 19);
                                return;
                            }

                            throw new InvalidOperationException("Unsupported model!");
                        case DeviceDataCarrierType.MifareClassic:
                            if (modelVersion.Equals(new Version("1.1")))
                            {
                                SetValidTo(value, 35, 34, 33);
                                return;
                            }

                            if (modelVersion.Equals(new Version("3.0")))
                            {
                                SetValidTo(value, 2, 1, 0, 5, 4, 3);
                                return;
                            }

                            throw new InvalidOperationException("Unsupported model!");
                        default:
                            throw new InvalidOperationException("Unsupported transponder type!");
                    }
                }
            }

            /// <summary>
            /// Month and day are cast to Bcd and converted to plain numbers, whereas the year byte
            /// stays in BCD for ToFourDigitYear. All three zero means no date. A mix such as a
            /// nonzero year with month 0 makes the DateTime constructor throw
            /// ArgumentOutOfRangeException.
            /// </summary>
            private DateTime? GetValidTo(int yearIndex, int monthIndex, int dayIndex)
            {
                var year = this[yearIndex];
                var month = BigEndianConverter.ToByte((Bcd) this[monthIndex], 0);
                var day = BigEndianConverter.ToByte((Bcd) this[dayIndex], 0);

                if (year == 0 && month == 0 && day == 0)
                    return null;

                return new DateTime(ToFourDigitYear(year), month, day);
            }
            
            /// <summary>
            /// Checks the date before touching the time bytes, so a cleared date yields null
            /// whatever the time bytes hold.
            /// </summary>
            private DateTime? GetValidTo(int yearIndex, int monthIndex, int dayIndex, int hourIndex, int minuteIndex,
                int secondIndex)
            {
                var year = this[yearIndex];
                var month = BigEndianConverter.ToByte((Bcd) this[monthIndex], 0);
                var day = BigEndianConverter.ToByte((Bcd) this[dayIndex], 0);

                if (year == 0 && month == 0 && day == 0)
                    return null;

                var hour = BigEndianConverter.ToByte((Bcd) this[hourIndex], 0);
                var minute = BigEndianConverter.ToByte((Bcd) this[minuteIndex], 0);
                var second = BigEndianConverter.ToByte((Bcd) this[secondIndex], 0);

                return new DateTime(ToFourDigitYear(year), month, day, hour, minute, second);
            }

            /// <summary>
            /// Keeps only element [1] of the year's BCD encoding, matching the single year byte the
            /// getter reads; month and day each fit one BCD byte.
            /// </summary>
            private void SetValidTo(DateTime? value, int yearIndex, int monthIndex, int dayIndex)
            {
                this[yearIndex] = value == null ? (byte) 0 : BigEndianConverter.GetBcd((ushort) value.Value.Year)[1];
                this[monthIndex] = value == null ? (byte) 0 : BigEndianConverter.GetBcd((byte) value.Value.Month);
                this[dayIndex] = value == null ? (byte) 0 : BigEndianConverter.GetBcd((byte) value.Value.Day);
            }

            private void SetValidTo(DateTime? value, int yearIndex, int monthIndex, int dayIndex, int hourIndex,
                int minuteIndex, int secondIndex)
            {
                // Reuses the date-only writer so both layouts write the date the same way; the
                // three time bytes follow.
                SetValidTo(value, yearIndex, monthIndex, dayIndex);
                this[hourIndex] = value == null ? (byte) 0 : BigEndianConverter.GetBcd((byte) value.Value.Hour);
                this[minuteIndex] = value == null ? (byte) 0 : BigEndianConverter.GetBcd((byte) value.Value.Minute);
                this[secondIndex] = value == null ? (byte) 0 : BigEndianConverter.GetBcd((byte) value.Value.Second);
            }

            /// <summary>
            /// Builds a full year by decoding, as one BCD value, element [0] of the current year's
            /// BCD encoding followed by the stored byte. The result therefore depends on the clock
            /// at read time, not at write time.
            /// </summary>
            private static ushort ToFourDigitYear(byte bcd)
            {
                return BigEndianConverter.ToUInt16(
                    (Bcd) new[] {BigEndianConverter.GetBcd((ushort) DateTime.Now.Year)[0], bcd}, 0);
            }
            
            /// <summary>
            /// Allows reads only: index writes and Save both throw InvalidOperationException, so
            /// bytes supplied through the raw-data constructor cannot be changed or persisted
            /// through this source.
            /// </summary>
            private class ReadOnlyDataSource : ArrayDataSource
            {
                public ReadOnlyDataSource(Lazy<byte[]> data)
                    : base(data)
                {
                }

                public override byte this[int index]
                {
                    get { return base[index]; }
                    set { throw new InvalidOperationException("Segment is read-only!"); }
                }

                public override void Save()
                {
                    throw new InvalidOperationException("Segment is read-only!");
                }
            }
        }
    }
}
