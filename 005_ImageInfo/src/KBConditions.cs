using System;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace ImageInfo
{
    public partial class KnowledgeBase
    {
        /// <summary>
        /// The conditions under which a rule applies, tested on the target (partition types on the
        /// partition the current OS-migration plan is for); all must hold.
        /// </summary>
        public class ConditionItems
        {
            [XmlElement("SystemInfo")] public CondItemToSystemInfo[] SystemInfo { get; set; }
            [XmlElement("Device")] public CondItemToDevice[] Devices { get; set; }
            [XmlElement("Software")] public CondItemToSoftware[] Software { get; set; }
            [XmlElement("BIOSSetting")] public CondItemToBIOSSetting[] BIOSSettings { get; set; }
            [XmlElement("PartitionType")] public CondItemToPartitionType[] PartitionTypes { get; set; }

            public bool IsTrue(TargetInformation target)
            {
                return (SystemInfo ?? new CondItemToSystemInfo[0]).All(c => c.IsTrue(target))
                    && (Devices ?? new CondItemToDevice[0]).All(c => c.IsTrue(target))
                    && (Software ?? new CondItemToSoftware[0]).All(c => c.IsTrue(target))
                    && (BIOSSettings ?? new CondItemToBIOSSetting[0]).All(c => c.IsTrue(target))
                    && (PartitionTypes ?? new CondItemToPartitionType[0]).All(c => OsMigrationService.Instance != null && OsMigrationService.Instance.IsApplicable(c));
            }
        }

        /// <summary>
        /// One condition: what the target gives is compared with the condition's value by Op.
        /// </summary>
        public class CondItem
        {
            [XmlAttribute] public ComparisonOp Op { get; set; } = ComparisonOp.EqualTo;

            /// <summary>
            /// Compares the target's value with value: the ordering operators compare them as
            /// versions, the others as text. A missing target value only satisfies NotExist.
            /// </summary>
            public bool IsTrue(string targetValue, string value, bool ignoreCase)
            {
                if (string.IsNullOrEmpty(targetValue)) return Satisfies(ComparisonOp.NotExist);
                if (string.IsNullOrEmpty(value)) return Satisfies(ComparisonOp.Exist);
                bool ordering = Op != ComparisonOp.EqualTo && Op != ComparisonOp.NotEqualTo;
                int cmp = ordering ? TRService.Default.CompareVersion(targetValue, value)
                                   : string.Compare(targetValue, value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                return Satisfies(cmp == 0 ? ComparisonOp.EqualTo : cmp < 0 ? ComparisonOp.LessThan : ComparisonOp.GreaterThan);
            }

            /// <summary>
            /// True when what was found on the target (NotExist, Exist or an ordering of the
            /// versions) meets Op.
            /// </summary>
            protected bool Satisfies(ComparisonOp found)
            {
                bool exists = found != ComparisonOp.NotExist && found != ComparisonOp.Undefined;
                switch (Op)
                {
                    case ComparisonOp.Exist: return exists;
                    case ComparisonOp.NotExist: return found == ComparisonOp.NotExist;
                    case ComparisonOp.EqualTo: return found == ComparisonOp.EqualTo || found == ComparisonOp.Exist;
                    case ComparisonOp.NotEqualTo: return found == ComparisonOp.LessThan || found == ComparisonOp.GreaterThan;
                    case ComparisonOp.GreaterThan: return found == ComparisonOp.GreaterThan;
                    case ComparisonOp.GreaterThanOrEqualTo: return found == ComparisonOp.GreaterThan || found == ComparisonOp.EqualTo;
                    case ComparisonOp.LessThan: return found == ComparisonOp.LessThan;
                    case ComparisonOp.LessThanOrEqualTo: return found == ComparisonOp.LessThan || found == ComparisonOp.EqualTo;
                    default: return true;
                }
            }
        }

        /// <summary>
        /// A value of the target's system information, by its property name ("System ID",
        /// "OS Version", "BIOS Version", ...).
        /// </summary>
        public class CondItemToSystemInfo : CondItem
        {
            [XmlAttribute] public string Property { get; set; }
            [XmlText] public string Value { get; set; }

            public bool IsTrue(TargetInformation target)
            {
                DataTable dt = target?.SystemInfo?.DT;
                if (dt == null) return false;
                DataRow[] rows = dt.Select(TRSystemInfo.COL_PROPERTY + " = '" + TRService.Default.EscSqlValue(Property) + "'");
                return IsTrue(rows.Length > 0 ? rows[0][TRSystemInfo.COL_TARGET_SYSTEM].ToString() : null, Value, true);
            }
        }

        /// <summary>
        /// A device of the target (Match: Exact, Contain or StartWith on its id); with a
        /// DriverVersion the ordering operators compare the device's driver with it.
        /// </summary>
        public class CondItemToDevice : CondItem
        {
            public CondItemToDevice() { Op = ComparisonOp.Exist; }

            [XmlAttribute] public string Match { get; set; }
            [XmlAttribute] public bool TargetOnly { get; set; } = true;
            public string DeviceId { get; set; }
            public string ClassGuid { get; set; }
            public string Manufacturer { get; set; }
            public string DriverVersion { get; set; }

            public bool IsTrue(TargetInformation target)
            {
                TRDevices devices = target?.Devices;
                if (devices?.DT == null) return false;
                ComparisonOp found =
                    string.Equals(Match, "Contain", StringComparison.OrdinalIgnoreCase) ? devices.FindContain(DeviceId, ClassGuid, Manufacturer, DriverVersion, TargetOnly) :
                    string.Equals(Match, "StartWith", StringComparison.OrdinalIgnoreCase) ? devices.FindStartWith(DeviceId, ClassGuid, Manufacturer, DriverVersion, TargetOnly) :
                    devices.Find(DeviceId, ClassGuid, Manufacturer, DriverVersion, TargetOnly);
                return Satisfies(found);
            }
        }

        /// <summary>
        /// An installed program of the target, by name, registry key or upgrade code.
        /// </summary>
        public class CondItemToSoftware : CondItem
        {
            public CondItemToSoftware() { Op = ComparisonOp.Exist; }

            [XmlAttribute] public bool TargetOnly { get; set; } = true;
            public string Name { get; set; }
            public string RegKey { get; set; }
            public string UpgradeCode { get; set; }
            public string Version { get; set; }

            public bool IsTrue(TargetInformation target)
            {
                TRSoftwareInstalled software = target?.SoftwareInstalled;
                if (software?.DT == null) return false;
                return Satisfies(software.Find(Name, RegKey, UpgradeCode, Version, TargetOnly));
            }
        }

        /// <summary>
        /// A BIOS setting of the target, with the given value when Value is set.
        /// </summary>
        public class CondItemToBIOSSetting : CondItem
        {
            public CondItemToBIOSSetting() { Op = ComparisonOp.Exist; }

            public string Name { get; set; }
            public string Path { get; set; }
            public string Value { get; set; }

            public bool IsTrue(TargetInformation target)
            {
                TRBIOSSettings settings = target?.BIOSSettings;
                if (settings?.DT == null) return false;
                return Satisfies(settings.Find(Name, Value, Path) != null ? ComparisonOp.Exist : ComparisonOp.NotExist);
            }
        }

        /// <summary>
        /// The partition style (GPT or MBR) an OS-migration rule is for; the migration plan tests
        /// it against the style chosen.
        /// </summary>
        public class CondItemToPartitionType : CondItem
        {
            [XmlAttribute] public string Name { get; set; }
        }
    }
}
