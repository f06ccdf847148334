/*
 * Compares two device and driver inventories read from XML, a target and a reference, and fills
 * the result table DT with one row per device, marked as matching, newer, out of date, to install
 * or to remove. Compare loads the Devices node of both inputs into sorted views. It passes each
 * target device through a cascade of FindDevice lookups that loosen the device ID match step by
 * step, and records each pair with CompareAndAddDeviceToResultTable or each unmatched device with
 * AddDeviceToResultTable. GetRecommendations works on the DT that Compare built: it applies
 * knowledge-base driver entries to the rows, then drops rows the knowledge base marks as ignored.
 * GetStatistics, GetSummary and the Find methods read that same table, and Compare also gathers
 * USB and UEFI firmware identities of target devices into UsbDevices and UefiDevices.
 */
using System.Collections.Generic;
using System.Linq;
using HPIAResources;
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace ImageInfo
{
    /// <summary>
    /// Device and driver comparer built on TRBase, whose DT, OverallResult, MergeDT and ResultsHtml
    /// members it fills; the constructor passes null to the base.
    /// </summary>
    public class TRDevices : TRBase
    {
        #region Constants
        /// <summary>
        /// Path of the XML node that XmlHelper.LoadConfig turns into a DataSet for both the target
        /// and the reference input.
        /// </summary>
        private const string XPATH = "/ImagePal/Devices";
        /// <summary>
        /// Sort applied to both input views, so view indices are ordered by class GUID and then
        /// device ID rather than by table order.
        /// </summary>
        private const string DEFAULT_DATA_SORT = "ClassGuid ASC, DeviceId ASC";
        private const string CLASS_EXTENSION = "Extension";
        /// <summary>
        /// Class GUID value that marks a device without a driver; comparing against it sets
        /// hasDriver in Compare and decides IsDriverInstalled.
        /// </summary>
        private const string CLASS_GUID_NO_DRIVER = "0000-00-00-0000-000000000000";
        /// <summary>
        /// Friendly name written into a result row when the source row has none.
        /// </summary>
        private const string UNKNOWN_DEVICE = "Unknown device";
        private const string COL_DEVICE = "Device";
        public const string COL_CLASS_GUID = "ClassGuid";
        public const string COL_DEVICEID = "DeviceId";
        public const string COL_FRIENDLY_NAME = "FriendlyName";
        public const string COL_CLASS_NAME = "ClassName";
        public const string COL_CLASS_DESC = "ClassDesc";
        public const string COL_HARDWAREID = "HardwareId";
        public const string COL_COMPHARDWAREID = "CompHardwareId";
        public const string COL_OFFLINE = "Offline";
        public const string COL_MANUFACTURER = "Manufacturer";
        public const string COL_DRIVER_PROVIDER = "DriverProvider";
        public const string COL_DRIVER_DATE = "DriverDate";
        public const string COL_DRIVER_VERSION = "DriverVersion";
        public const string COL_OFFLINE_TARGET = "OfflineTarget";
        public const string COL_MANUFACTURER_TARGET = "ManufacturerTarget";
        public const string COL_DRIVER_PROVIDER_TARGET = "DriverProviderTarget";
        public const string COL_DRIVER_DATE_TARGET = "DriverDateTarget";
        public const string COL_DRIVER_VERSION_TARGET = "DriverVersionTarget";
        public const string COL_OFFLINE_BASE = "OfflineBase";
        public const string COL_MANUFACTURER_BASE = "ManufacturerBase";
        public const string COL_DRIVER_PROVIDER_BASE = "DriverProviderBase";
        public const string COL_DRIVER_DATE_BASE = "DriverDateBase";
        public const string COL_DRIVER_VERSION_BASE = "DriverVersionBase";
        public const string COL_SAME_MANUFACTURER = "SameManufacturer";
        public const string COL_SAME_DRIVER_PROVIDER = "SameDriverProvider";
        public const string COL_SAME_DRIVER_DATE = "SameDriverDate";
        public const string COL_SAME_DRIVER_VERSION = "SameDriverVersion";
        public const string COL_IFEXISTDEVICEIDS = "IfExistDeviceIds";
        public const string COL_FLAGS = "Flags";
        /// <summary>
        /// Compared for equality with the whole parsed Flags value of a reference row, so a Flags
        /// value with any other bit also set does not count as this flag.
        /// </summary>
        public const int FlagsUsesSystemDrivers = 0b1;

        /// <summary>
        /// Values stored in the SameManufacturer and SameDriverProvider columns; the date and
        /// version "Same" columns hold raw comparison results instead.
        /// </summary>
        private const int SAME = 1;
        private const int DIFF = 0;

        /// <summary>
        /// Device ID prefixes, in upper case, whose rows are kept out of the result table; callers
        /// upper-case the device ID before testing.
        /// </summary>
        private static readonly string[] DeviceIdsToIgnore = {
            @"ROOT\LEGACY_"
        };

        /// <summary>
        /// Each inner array lists bus enumerators treated as the same bus: when the target ID
        /// starts with one and the reference ID with any in the same group, CompareDeviceId drops
        /// the enumerator from both before comparing.
        /// </summary>
        private static readonly string[][] SameBusEnumerators =
        {
            new[] {@"HDAUDIO\", @"INTELAUDIO\"}
        };

        #endregion

        /// <summary>
        /// Lazily built caches of knowledge-base driver entries in Ignore/IgnoreExcept mode and in
        /// InfRequired mode; once set they are kept for the life of the instance.
        /// </summary>
        private KnowledgeBase.KBDriver[] _devicesToIgnoreFromKb;
        private KnowledgeBase.KBDriver[] _devicesInfRequiredFromKb;
        #region Properties
        /// <summary>
        /// Enables the last, enumerator-free matching step in Compare; Compare resets it to false
        /// when it starts, so that step only runs if it is true by the time a target row reaches
        /// it.
        /// </summary>
        public bool CmpIgnoreBusEnumerator { get; set; }
        #endregion

        public TRDevices() : base(null)
        {
        }

        #region public methods
        /// <summary>
        /// Values for the summary panel: labels, counts as text, WPF brushes for the count colour
        /// and visibility of the warning icons.
        /// </summary>
        public struct SummaryDisplay
        {
            public string MissingLabel { get; set; }
            public string MissingCount { get; set; }
            public Brush MissingFontColor { get; set; }
            public Visibility MissingIconVisibility { get; set; }
            public string OutOfDateLabel { get; set; }
            public string OutOfDateCount { get; set; }
            public Brush OutOfDateFontColor { get; set; }
            public Visibility OutOfDateIconVisibility { get; set; }
            public Visibility OutOfDateCriticalIconVisibility { get; set; }
        }
        /// <summary>
        /// Firmware identity taken from a device ID; for USB devices VendorId, ProductId and
        /// RevisionId are the four characters after VID_, PID_ and REV_, while for UEFI devices
        /// VendorId is empty and ProductId holds the 36-character GUID.
        /// </summary>
        public struct FirmwareDevice
        {
            public string ClassGuid;
            public string FriendlyName;
            public string HardwareId;
            public string VendorId;
            public string ProductId;
            public string RevisionId;
        }
        /// <summary>
        /// Counts produced by GetStatistics; in the OS migration workflow they hold numbers of
        /// distinct solution IDs rather than numbers of rows.
        /// </summary>
        public struct Statistic
        {
            public int OutOfDate;
            public int OutOfDateCritical;
            public int YellowBang;
        }
        /// <summary>
        /// Replaced at the end of every Compare with the firmware devices found among target rows
        /// that have a driver.
        /// </summary>
        public FirmwareDevice[] UsbDevices { get; private set; }
        public FirmwareDevice[] UefiDevices { get; private set; }

        /// <summary>
        /// Looks for a row of dvSearchIn matching deviceId and returns its index in the view (not
        /// in the table), skipping any index in exclusionList; the ignore flags loosen the ID match
        /// and hardwareId, when given, must equal the row's hardware ID exactly, ignoring case.
        /// </summary>
        private bool FindDevice(DataView dvSearchIn, DataView dvSearchSrc, string classGuid, string deviceId,
            List<int> exclusionList, out int foundAt, bool ignoreRevInstance = false, bool ignoreSubsysAndRevision = false,
            bool ignoreSubsysOnly = false, bool ignoreEnumerator = false, string hardwareId = null, 
            bool matchExtensionDrivers = false)
        {
            // Stays -1 unless a row passes every check, so the return value is simply whether
            // foundAt was set.
            foundAt = -1;
            // The LIKE prefilter uses the base ID with the enumerator removed, so
            // "PCI\VEN_1&DEV_2\3&4" searches for '%VEN_1&DEV_2%' and also catches reference rows
            // stored with another or no enumerator; the exact check follows below.
            string id = TRSrv.EscSqlLikeValue(GetBaseDeviceId(deviceId, ignoreRevInstance, ignoreSubsysAndRevision,
                ignoreSubsysOnly,true));
            var filter = new StringBuilder($"DeviceId LIKE '%{id}%'");
            // Unless extension drivers are wanted, rows of class Extension are excluded by
            // wrapping the LIKE test in parentheses and adding the class condition.
            if (!matchExtensionDrivers)
            {
                filter.Insert(0, '(');
                filter.Append(") AND (ClassName <> 'Extension')");
            }
            
            // Table.Select ignores the view's sort, so each hit is mapped back to its view index
            // further down.
            DataRow[] rows = dvSearchIn.Table.Select(filter.ToString());            
            if (rows.Length < 1) return false;

            // IfExistDeviceIds is optional in the input; without the column the existence
            // condition below is skipped.
            bool hasIfExistDeviceIds = dvSearchIn.Table.Columns.Contains(COL_IFEXISTDEVICEIDS);

            foreach (DataRow row in rows)
            {
                // A null classGuid means any class matches; otherwise the GUIDs must be equal
                // ignoring case.
                if (classGuid != null && CompareClassGuid(row[COL_CLASS_GUID].ToString(), classGuid) != 0) continue;

                if (hardwareId != null)
                {
                    string rowHardwareId = row[COL_HARDWAREID].ToString();
                    var compHardwareIdMatch = 
                        string.Compare(hardwareId, rowHardwareId, StringComparison.OrdinalIgnoreCase) == 0;
                    if (!compHardwareIdMatch) continue;
                }
                string deviceIdReference = row[COL_DEVICEID].ToString();
                // The row ID is tried as stored and again with a "PCI\" prefix, so a reference ID
                // saved without its enumerator can still match a PCI target ID; the reference side
                // is only trimmed by default rules (useDeviceIdBaseAsIs).
                if (CompareDeviceId(deviceId, deviceIdReference, useDeviceIdBaseAsIs: true, ignoreRevInstance: ignoreRevInstance,
                    ignoreSubsysAndRevision: ignoreSubsysAndRevision, ignoreSubsysOnly: ignoreSubsysOnly,
                    ignoreEnumerator: ignoreEnumerator) == 0 ||
                    CompareDeviceId(deviceId, @"PCI\" + deviceIdReference, useDeviceIdBaseAsIs: true, ignoreRevInstance: ignoreRevInstance,
                    ignoreSubsysAndRevision: ignoreSubsysAndRevision, ignoreSubsysOnly: ignoreSubsysOnly,
                    ignoreEnumerator: ignoreEnumerator) == 0)
                {
                    // A row with IfExistDeviceIds only counts when at least one of its
                    // comma-separated prefixes starts some DeviceId in dvSearchSrc; an empty or
                    // null value puts no condition on the row, and a null dvSearchSrc skips the
                    // check.
                    if (hasIfExistDeviceIds && dvSearchSrc != null)
                    {
                        string ifExistDeviceIdsStr = row[COL_IFEXISTDEVICEIDS] is DBNull ? null : row[COL_IFEXISTDEVICEIDS].ToString();
                        var ifExistDeviceIdsFound = true;
                        if (!string.IsNullOrEmpty(ifExistDeviceIdsStr))
                        {
                            ifExistDeviceIdsFound = false;
                            string[] ifExistDeviceIds = ifExistDeviceIdsStr.Split(',');
                            foreach (string t in ifExistDeviceIds)
                            {
                                DataRow[] filteredRows =
                                    dvSearchSrc.Table.Select("DeviceId LIKE '" + TRSrv.EscSqlLikeValue(t) + "%'");
                                if (filteredRows == null || filteredRows.Length == 0) continue;

                                ifExistDeviceIdsFound = true;
                                break;
                            }
                        }
                        if (!ifExistDeviceIdsFound) continue;
                    }

                    // Finds the view position of the matched table row by a linear scan, because
                    // the exclusion list and callers use view indices.
                    int indexInDataTable = row.Table.Rows.IndexOf(row);
                    int indexInDataView = -1;
                    for (var k = 0; k < dvSearchIn.Count; k++)
                    {
                        if (row.Table.Rows.IndexOf(dvSearchIn[k].Row) != indexInDataTable) continue;

                        indexInDataView = k;
                        break;
                    }

                    // Already matched reference rows are passed in exclusionList, so one reference
                    // row is not paired with two target devices in the same matching step.
                    if (exclusionList != null && exclusionList.Contains(indexInDataView)) continue;

                    foundAt = indexInDataView;
                    break;
                }
            }
            return foundAt != -1;
        }

        /// <summary>
        /// Collects a device's compatible hardware IDs, either from a CompHardwareId column of the
        /// device table or from a child table of that name linked through Device_Id; blank entries
        /// are dropped and null is returned when none remain.
        /// </summary>
        private static string[] GetCompatibleHardwareIds(DataView dv, DataRowView row)
        {
            var compHardwareIds = new List<string>();            
            if (dv.Table.Columns.Contains(COL_COMPHARDWAREID))
            {
                string hwId = row[COL_COMPHARDWAREID].ToString();
                if (!string.IsNullOrWhiteSpace(hwId))
                {
                    compHardwareIds.Add(hwId);
                }
            }
            else if (dv.Table.DataSet.Tables.Contains(COL_COMPHARDWAREID))
            {
                // Nested XML elements loaded into a DataSet get a Device_Id column linking them to
                // their parent row; the filter picks the children of this device and column 0
                // holds the ID text.
                var dvChwId = new DataView(dv.Table.DataSet.Tables[COL_COMPHARDWAREID], $"{COL_DEVICE}_Id = {row["Device_Id"]}",
                    string.Empty, DataViewRowState.CurrentRows);
                for (var i = 0; i < dvChwId.Count; i++)
                {
                    string hwId = dvChwId[i][0].ToString();
                    if (!string.IsNullOrWhiteSpace(hwId))
                    {
                        compHardwareIds.Add(hwId);
                    }
                }
            }
            if (compHardwareIds.Count > 0) return compHardwareIds.ToArray();
            
            return null;
        }

        /// <summary>
        /// Parses an ID of the form "USB\VID_1234&amp;PID_5678&amp;REV_0100" into "1234", "5678"
        /// and "0100"; it succeeds only when "\vid_", "&amp;pid_" and "&amp;rev_" all occur after
        /// position 0, case-insensitively, and takes exactly four characters after each.
        /// </summary>
        private static bool UsbDeviceWithRevision(string deviceId, out string vendorId, out string productId, out string revisionId)
        {
            vendorId = null;
            productId = null;
            revisionId = null;

            int vidIndex = deviceId.IndexOf(@"\vid_", 0, StringComparison.OrdinalIgnoreCase);
            if (vidIndex > 0)
            {
                int pidIndex = deviceId.IndexOf(@"&pid_", 0, StringComparison.OrdinalIgnoreCase);
                if (pidIndex > 0)
                {
                    int revIndex = deviceId.IndexOf(@"&rev_", 0, StringComparison.OrdinalIgnoreCase);
                    if (revIndex > 0)
                    {                
                        vendorId = deviceId.Substring(vidIndex + @"\vid_".Length, 4);
                        productId = deviceId.Substring(pidIndex + @"&pid_".Length, 4);
                        revisionId = deviceId.Substring(revIndex + @"&rev_".Length, 4);
                        return true;
                    }                    
                }
            }            
            return false;
        }

        /// <summary>
        /// Adds a FirmwareDevice for a target device whose ID starts with USB\ or HID\, taking
        /// vendor, product and revision from the first of device ID, hardware ID and compatible IDs
        /// that carries all three.
        /// </summary>
        private void ProcessTargetUsbDevice(List<FirmwareDevice> usbDevices, string classGuidTarget, string deviceId,
            string hardwareId, DataView dv, DataRowView row)
        {
            if ((deviceId.IndexOf(@"usb\", 0, StringComparison.OrdinalIgnoreCase) != 0) &&
                (deviceId.IndexOf(@"hid\", 0, StringComparison.OrdinalIgnoreCase) != 0)) return;

            string usbDeviceId = null;
            // Each call of UsbDeviceWithRevision rewrites the three out values, nulling them on
            // failure, so after the chain they belong to the ID that matched.
            if (UsbDeviceWithRevision(deviceId, out string vendorId, out string productId, out string revisionId))
            {
                usbDeviceId = deviceId;
            }

            if ((usbDeviceId == null) &&
                (!string.IsNullOrEmpty(hardwareId)) &&
                (UsbDeviceWithRevision(hardwareId, out vendorId, out productId, out revisionId)))
            {
                usbDeviceId = hardwareId;
            }

            if (usbDeviceId == null)
            {
                string[] compHardwareIds = GetCompatibleHardwareIds(dv, row);
                if (compHardwareIds != null)
                {
                    foreach (var cId in compHardwareIds)
                    {
                        if (UsbDeviceWithRevision(cId, out vendorId, out productId, out revisionId))
                        {
                            usbDeviceId = cId;
                            break;
                        }
                    }
                }
            }

            if (usbDeviceId != null)
            {
                var usbDevice = new FirmwareDevice
                {
                    ClassGuid = classGuidTarget,
                    FriendlyName = row[COL_FRIENDLY_NAME].ToString(),
                    HardwareId = usbDeviceId,
                    VendorId = vendorId,
                    ProductId = productId,
                    RevisionId = revisionId
                };
                usbDevices.Add(usbDevice);
            }
        }

        /// <summary>
        /// Parses an ID containing "\res_{" followed by a GUID and "&amp;rev_": the GUID is the 36
        /// characters after the brace and the revision is all text after "&amp;rev_"; both markers
        /// must lie after position 0.
        /// </summary>
        private static bool UefiDeviceWithRevision(string deviceId, out string guid, out string revisionId)
        {
            guid = null;
            revisionId = null;

            int guidIndex = deviceId.IndexOf(@"\res_{", 0, StringComparison.OrdinalIgnoreCase);
            if (guidIndex > 0)
            {
                int revIndex = deviceId.IndexOf(@"&rev_", 0, StringComparison.OrdinalIgnoreCase);
                if (revIndex > 0)
                {
                    guid = deviceId.Substring(guidIndex + @"\res_{".Length, 36);
                    revisionId = deviceId.Substring(revIndex + @"&rev_".Length);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counterpart of ProcessTargetUsbDevice for IDs starting with UEFI\RES_{, trying device
        /// ID, hardware ID and then compatible IDs, and storing the GUID as ProductId with an empty
        /// VendorId.
        /// </summary>
        private void ProcessTargetUefiDevice(List<FirmwareDevice> uefiDevices, string classGuidTarget, string deviceId,
            string hardwareId, DataView dv, DataRowView row)
        {
            if (deviceId.IndexOf(@"uefi\res_{", 0, StringComparison.OrdinalIgnoreCase) != 0) return;

            string uefiDeviceId = null;
            if (UefiDeviceWithRevision(deviceId, out string guid, out string revisionId))
            {
                uefiDeviceId = deviceId;
            }

            if ((uefiDeviceId == null) &&
                (!string.IsNullOrEmpty(hardwareId)) &&
                (UefiDeviceWithRevision(hardwareId, out guid, out revisionId)))
            {
                uefiDeviceId = hardwareId;
            }

            if (uefiDeviceId == null)
            {
                string[] compHardwareIds = GetCompatibleHardwareIds(dv, row);
                if (compHardwareIds != null)
                {
                    foreach (var cId in compHardwareIds)
                    {
                        if (UefiDeviceWithRevision(cId, out guid, out revisionId))
                        {
                            uefiDeviceId = cId;
                            break;
                        }
                    }
                }
            }

            if (uefiDeviceId != null)
            {
                var uefiDevice = new FirmwareDevice
                {
                    ClassGuid = classGuidTarget,
                    FriendlyName = row[COL_FRIENDLY_NAME].ToString(),
                    HardwareId = uefiDeviceId,
                    VendorId = string.Empty,
                    ProductId = guid,
                    RevisionId = revisionId
                };
                uefiDevices.Add(uefiDevice);
            }
        }

        /// <summary>
        /// Loads the target and reference inventories, pairs target devices with reference devices
        /// and writes the outcome to DT; returns false with error set only when loading fails, and
        /// errorInTarget tells which input failed.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, 
            out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing Device/Drivers information");
            error = string.Empty;
            CmpIgnoreBusEnumerator = false;
            // Stays true until the target loads, so a failure while loading the target reports
            // errorInTarget = true and a failure in the reference reports false.
            errorInTarget = true;

            DataSet dsTarget, dsBase;
            try
            {
                dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
                errorInTarget = false;
                dsBase = XmlHelper.LoadConfig(xmlReference, XPATH);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // A view is null when its input lacks a Device table or any required column; a null
            // target skips the pairing loop and a null reference means every lookup below sees no
            // reference rows.
            DataView dvTarget = GetDataView(dsTarget);
            DataView dvBase = GetDataView(dsBase);
            NotifyGetDataView(callbacks, dvTarget, dvBase);

            // With MergeDT set and a table already present, rows from this comparison are appended
            // to the earlier results and OverallResult is not reset.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }

            // View indices of reference rows already paired; unpaired ones are reported as
            // removals at the end.
            var dvBaseRows = new List<int>();

            // Device ID prefixes for which the hardware ID is also required to match in the later
            // lookups.
            var driversIgnoreHardwareId = new[] {@"ROOT\SMARTCARDREADER\"};
            // Target hardware IDs that keep the hardware ID as an extra match condition; for every
            // other device hardwareIdTarget becomes null and imposes no condition.
            string[] driversUseCompHardwareIds = {@"USB\COMPOSITE"};
            // Target devices whose ID starts with this prefix are skipped entirely: they get no
            // result row and no firmware entry.
            string[] classGuidOverride = {@"{A87C2E0F-9A46-46B8-8EC4-E33355FBE1F7}\KEYBOARDFILTER\"};

            var usbDevicesList = new List<FirmwareDevice>();
            var uefiDevicesList = new List<FirmwareDevice>();

            if (dvTarget != null)
            {
                for (var irTarget = 0; irTarget < dvTarget.Count; irTarget++)
                {
                    string classGuidTarget = dvTarget[irTarget][COL_CLASS_GUID].ToString();
                    string deviceIdTarget = dvTarget[irTarget][COL_DEVICEID].ToString();
                    string hardwareIdTarget = dvTarget[irTarget][COL_HARDWAREID].ToString();
                    // The original hardware ID is kept because the first lookup and the firmware
                    // collection use it even when hardwareIdTarget has been nulled.
                    string oldHardwareIdTarget = hardwareIdTarget;
                    if (!driversUseCompHardwareIds.Contains(hardwareIdTarget.ToUpper()))
                    {
                        hardwareIdTarget = null;
                    }

                    if (hardwareIdTarget == null)
                    {
                        foreach (string driverIgnoreHardwareId in driversIgnoreHardwareId)
                        {
                            if (deviceIdTarget.ToUpper().StartsWith(driverIgnoreHardwareId))
                            {
                                hardwareIdTarget = dvTarget[irTarget][COL_HARDWAREID].ToString();
                            }
                        }
                    }

                    bool ignoreClassGuid = false;
                    foreach (string co in classGuidOverride)
                    {
                        if (deviceIdTarget.StartsWith(co, StringComparison.OrdinalIgnoreCase))
                        {
                            ignoreClassGuid = true;
                            break;
                        }
                    }
                    if (ignoreClassGuid) continue;

                    // A device without a driver has no real class to match on, so the
                    // class-restricted lookups below are only tried when hasDriver is true.
                    bool hasDriver = (classGuidTarget != CLASS_GUID_NO_DRIVER);
                    if (hasDriver)
                    {
                        ProcessTargetUsbDevice(usbDevicesList, classGuidTarget, deviceIdTarget, oldHardwareIdTarget, 
                            dvTarget, dvTarget[irTarget]);
                        ProcessTargetUefiDevice(uefiDevicesList, classGuidTarget, deviceIdTarget, oldHardwareIdTarget, 
                            dvTarget, dvTarget[irTarget]);
                    }

                    // First tries the target's hardware ID as the device ID to look for,
                    // restricted to the target's class when it has a driver and then in any class;
                    // the first lookup that succeeds pairs the rows and ends work on this target
                    // row.
                    if ((hasDriver && FindDevice(dvBase, dvTarget, classGuidTarget, oldHardwareIdTarget, dvBaseRows, out int irBase)) ||
                        FindDevice(dvBase, dvTarget, null, oldHardwareIdTarget, dvBaseRows, out irBase))
                    {                        
                        CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                        dvBaseRows.Add(irBase);
                        continue;
                    }

                    // Next, the exact device ID within the target's class GUID; for a device
                    // without a driver that GUID is the no-driver value itself.
                    if (FindDevice(dvBase, dvTarget, classGuidTarget, deviceIdTarget, dvBaseRows, out irBase,
                        hardwareId: hardwareIdTarget))
                    {                        
                        CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                        dvBaseRows.Add(irBase);
                        continue;
                    }

                    // For devices without a driver, any class is accepted and no exclusion list is
                    // passed, so a reference row already paired can be paired again here.
                    if (!hasDriver && FindDevice(dvBase, dvTarget, null, deviceIdTarget, null, out irBase,
                        hardwareId: hardwareIdTarget))
                    {
                        CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                        dvBaseRows.Add(irBase);
                        continue;
                    }

                    // Loosening steps in order: drop revision and instance, then cut from SUBSYS
                    // onward, then remove only the SUBSYS part, and finally drop the enumerator
                    // when CmpIgnoreBusEnumerator is set; each tries the class-restricted lookup
                    // first.
                    if ((hasDriver &&
                        FindDevice(dvBase, dvTarget, classGuidTarget, deviceIdTarget, dvBaseRows, out irBase,
                            ignoreRevInstance: true, hardwareId: hardwareIdTarget)) ||
                        FindDevice(dvBase, dvTarget, null, deviceIdTarget, null, out irBase, ignoreRevInstance: true,
                            hardwareId: hardwareIdTarget))
                    {                        
                        CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                        dvBaseRows.Add(irBase);
                        continue;
                    }

                    if ((hasDriver &&
                        FindDevice(dvBase, dvTarget, classGuidTarget, deviceIdTarget, dvBaseRows, out irBase,
                            ignoreRevInstance: true, ignoreSubsysAndRevision: true, hardwareId: hardwareIdTarget)) ||
                        FindDevice(dvBase, dvTarget, null, deviceIdTarget, null, out irBase, ignoreRevInstance: true,
                            ignoreSubsysAndRevision: true, hardwareId: hardwareIdTarget))
                    {                        
                        CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                        dvBaseRows.Add(irBase);
                        continue;
                    }

                    if ((hasDriver &&
                        FindDevice(dvBase, dvTarget, classGuidTarget, deviceIdTarget, dvBaseRows, out irBase,
                            ignoreSubsysOnly: true, hardwareId: hardwareIdTarget)) ||
                        FindDevice(dvBase, dvTarget, null, deviceIdTarget, null, out irBase, ignoreSubsysOnly: true,
                            hardwareId: hardwareIdTarget))
                    {
                        CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                        dvBaseRows.Add(irBase);
                        continue;
                    }

                    if (CmpIgnoreBusEnumerator &&
                        ((hasDriver &&
                          FindDevice(dvBase, dvTarget, classGuidTarget, deviceIdTarget, dvBaseRows, out irBase,
                              ignoreRevInstance: true, ignoreEnumerator: true, hardwareId: hardwareIdTarget)) ||
                         FindDevice(dvBase, dvTarget, null, deviceIdTarget, null, out irBase, ignoreRevInstance: true,
                             ignoreEnumerator: true, hardwareId: hardwareIdTarget)))
                    {
                        CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                        dvBaseRows.Add(irBase);
                        continue;
                    }
                    // Last attempt: each compatible hardware ID of the target, in order, as the ID
                    // to look for.
                    string[] compHardwareIds = GetCompatibleHardwareIds(dvTarget, dvTarget[irTarget]);

                    bool found = false;
                    if (compHardwareIds != null)
                    {
                        foreach (var cId in compHardwareIds)
                        {
                            if ((hasDriver && FindDevice(dvBase, dvTarget, classGuidTarget, cId, dvBaseRows, out irBase, hardwareId: hardwareIdTarget)) ||
                                FindDevice(dvBase, dvTarget, null, cId, dvBaseRows, out irBase, hardwareId: hardwareIdTarget))
                            {
                                CompareAndAddDeviceToResultTable(dvTarget, irTarget, dvBase, irBase);
                                dvBaseRows.Add(irBase);
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found) continue;

                    // The Offline column is optional; isOffline stays true when the column is
                    // missing, empty or 0 and becomes false only for a nonzero number, and only in
                    // that true case is the unmatched device added for installation.
                    bool isOffline = true;
                    if (dvTarget.Table.Columns.Contains(COL_OFFLINE))
                    {
                        int.TryParse(dvTarget[irTarget][COL_OFFLINE].ToString(), out int offline);
                        if (offline != 0) isOffline = false;
                    }
                    
                    if (isOffline) AddDeviceToResultTable(DT, dvTarget, irTarget, (int)CompareResultType.Install);
                }
            }
            // Snapshots the firmware lists after the loop, so these properties reflect only the
            // latest Compare call.
            UsbDevices = usbDevicesList.ToArray();
            UefiDevices = uefiDevicesList.ToArray();

            if (dvBase != null)
            {
                for (var irBase = 0; irBase < dvBase.Count; irBase++)
                {
                    // Reference rows that were never paired and have a class description become
                    // removals; rows with an empty ClassDesc are dropped silently.
                    if (dvBaseRows.Contains(irBase)) continue;
                    if (string.IsNullOrEmpty(dvBase[irBase][COL_CLASS_DESC].ToString())) continue;

                    AddDeviceToResultTable(DT, dvBase, irBase, (int)CompareResultType.Remove);
                }
            }

            return true;
        }

        /// <summary>
        /// Marks rows as out of date for a knowledge-base Update entry: the row must not be a
        /// removal, its device ID must match the entry (entry ID used as given) and its class GUID
        /// must match when the entry names one.
        /// </summary>
        private void SetUpdateRecommendation(KnowledgeBase.KBDriver kb, KnowledgeBase.KBInfo kbInfo)
        {
            foreach (DataRow row in DT.Rows)
            {
                string rowDeviceId = row[COL_DEVICEID].ToString();
                string rowClassGuid = row[COL_CLASS_GUID].ToString();
                if ((int)row["CompareResultType"] == (int)CompareResultType.Remove) continue;
                if (CompareDeviceId(rowDeviceId, kb.DeviceId, useDeviceIdBaseAsIs: true) != 0) continue;
                if (!string.IsNullOrEmpty(kb.ClassGuid))
                {
                    if (CompareClassGuid(rowClassGuid, kb.ClassGuid) != 0) continue;
                }
                // With a version in the entry, a row is skipped when its target version is already
                // at or above it, or when it has a reference version that differs from it; a
                // version of "1.0" target and "2.0" in both entry and reference is flagged.
                if (!string.IsNullOrEmpty(kb.DriverVersion))
                {
                    string driverVersionTarget = row[COL_DRIVER_VERSION_TARGET].ToString();
                    if (!string.IsNullOrEmpty(driverVersionTarget))
                    {
                        if (TRSrv.CompareVersion(driverVersionTarget, kb.DriverVersion) >= 0) continue;
                    }
                    string driverVersionBase = row[COL_DRIVER_VERSION_BASE].ToString();
                    if (!string.IsNullOrEmpty(driverVersionBase))
                    {             
                        if (TRSrv.CompareVersion(driverVersionBase, kb.DriverVersion) != 0) continue;
                    }
                }

                // An Undefined type leaves the row as it is; Critical also raises the overall
                // result further through CompareOverallResultTypeMethods.Update.
                if (kbInfo.Type != KnowledgeBase.KnowledgeType.Undefined)
                {
                    var critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                    RecommendationRowMethods.RecommendationOutOfDate(row, critical);
                    OverallResult = CompareOverallResultTypeMethods.Update(OverallResult, critical);
                }
                if (!string.IsNullOrEmpty(kbInfo.Comments)) row["RecommendationComments"] = kbInfo.Comments;
            }
        }

        /// <summary>
        /// Handles Install and HotFix entries of type Recommended or Critical by turning matching
        /// rows into knowledge-base additions with the entry's driver details.
        /// </summary>
        private void SetAddRecommendation(KnowledgeBase.KBDriver kb, KnowledgeBase.KBInfo kbInfo)
        {
            if ((kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended) &&
                (kbInfo.Type != KnowledgeBase.KnowledgeType.Critical))
            {
                return;
            }

            foreach (DataRow row in DT.Rows)
            {
                string rowDeviceId = row[COL_DEVICEID].ToString();
                string rowHardwareId = row[COL_HARDWAREID].ToString();
                string rowClassGuid = row[COL_CLASS_GUID].ToString();
                // Removal rows are matched on their hardware ID, and are skipped when they have
                // none; all other rows must be without a driver and match on device ID.
                if ((int)row["CompareResultType"] == (int)CompareResultType.Remove)
                {
                    if (string.IsNullOrEmpty(rowHardwareId)) continue;

                    if (CompareDeviceId(rowHardwareId, kb.DeviceId, useDeviceIdBaseAsIs: true) != 0) continue;
                }
                else
                {
                    if ((rowClassGuid != CLASS_GUID_NO_DRIVER) || 
                        (CompareDeviceId(rowDeviceId, kb.DeviceId, useDeviceIdBaseAsIs: true) != 0)) continue;
                }

                // When both the entry and the row's reference side have a date, a reference date
                // at or after the entry date means the reference already has that driver, so the
                // row is left alone.
                if (!string.IsNullOrEmpty(kb.DriverDate))
                {
                    string driverDateBase = row[COL_DRIVER_DATE_BASE].ToString();
                    if (!string.IsNullOrEmpty(driverDateBase))
                    {
                        if (TRSrv.CompareDate(driverDateBase, kb.DriverDate) >= 0) continue;
                    }
                }
                
                // KB Driver is not in the system, add it manually to data table

                if (!string.IsNullOrEmpty(kb.ClassName)) row[COL_CLASS_NAME] = kb.ClassName;
                if (!string.IsNullOrEmpty(kb.ClassDesc)) row[COL_CLASS_DESC] = kb.ClassDesc;
                if (!string.IsNullOrEmpty(kb.FriendlyName)) row[COL_FRIENDLY_NAME] = kb.FriendlyName;
                if (!string.IsNullOrEmpty(kb.Manufacturer)) row[COL_MANUFACTURER_BASE] = kb.Manufacturer;
                if (!string.IsNullOrEmpty(kb.DriverProvider)) row[COL_DRIVER_PROVIDER_BASE] = kb.DriverProvider;
                if (!string.IsNullOrEmpty(kb.DriverDate)) row[COL_DRIVER_DATE_BASE] = kb.DriverDate;
                if (!string.IsNullOrEmpty(kb.DriverVersion)) row[COL_DRIVER_VERSION_BASE] = kb.DriverVersion;
                // The display columns are built with an empty target part, since the target side
                // has no such driver.
                if (!string.IsNullOrEmpty(kb.Manufacturer))
                    row[COL_MANUFACTURER] = CompareResult.JoinTargetAndReference(string.Empty, kb.Manufacturer);
                if (!string.IsNullOrEmpty(kb.DriverProvider))
                    row[COL_DRIVER_PROVIDER] = CompareResult.JoinTargetAndReference(string.Empty, kb.DriverProvider);
                if (!string.IsNullOrEmpty(kb.DriverDate))
                    row[COL_DRIVER_DATE] = CompareResult.JoinTargetAndReference(string.Empty, kb.DriverDate);
                if (!string.IsNullOrEmpty(kb.DriverVersion))
                    row[COL_DRIVER_VERSION] = CompareResult.JoinTargetAndReference(string.Empty, kb.DriverVersion);

                // The row is turned into a Diff and the overall result raised to at least a
                // warning; a Critical entry raises it to an error and overwrites the
                // recommendation and its comment.
                row["CompareResultType"] = (int)CompareResultType.Diff;
                OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);

                row["Recommendation"] = (int)Recommendation.Add;
                row["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
                if (kbInfo.Type == KnowledgeBase.KnowledgeType.Critical)
                {
                    OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
                    row["Recommendation"] = (int)Recommendation.Critical;
                    row["RecommendationComments"] = Strings.HP_INSTALL_CRITICAL;
                }

                // Each update listed by the entry becomes a softpaq solution attached to the row,
                // replacing any solutions already set on it.
                if ((kb.Solutions != null) &&
                    (kb.Solutions.UpdatesInfo != null) &&
                    (kb.Solutions.UpdatesInfo.Length > 0))
                {
                    List<SolutionSoftpaq> p = new List<SolutionSoftpaq>();
                    foreach (Solution.UpdateInfo us in kb.Solutions.UpdatesInfo)
                    {
                        var sp = new SolutionSoftpaq(Solution.SolutionType.Softpaq, null)
                        {
                            Info = us
                        };
                        p.Add(sp);
                    }
                    row["Solutions"] = p;
                }

                // Entry comments take precedence over the critical or recommended text; without
                // them, a provider that TRSrv.IsProviderMicrosoft accepts gets the
                // update-recommended comment.
                if (!string.IsNullOrEmpty(kbInfo.Comments)) row["RecommendationComments"] = kbInfo.Comments;
                else if (!string.IsNullOrEmpty(kb.DriverProvider) && TRSrv.IsProviderMicrosoft(kb.DriverProvider))
                    row["RecommendationComments"] = Strings.MICROSOFT_UPDATE_RECOMMENDED;
            }
        }

        /// <summary>
        /// Dispatches a knowledge-base entry by its action; actions other than Install, HotFix and
        /// Update do nothing here.
        /// </summary>
        private void SetRecommendation(KnowledgeBase.KBDriver kb, KnowledgeBase.KBInfo kbInfo)
        {
            switch (kbInfo.Action)
            {
                case KnowledgeBase.Action.Install:
                case KnowledgeBase.Action.HotFix:
                    SetAddRecommendation(kb, kbInfo);
                    break;
                case KnowledgeBase.Action.Update:
                    SetUpdateRecommendation(kb, kbInfo);
                    break;
            }
        }

        /// <summary>
        /// Applies knowledge-base driver entries to DT and then prunes and annotates rows; DT must
        /// already have been built by Compare.
        /// </summary>
        public override void GetRecommendations()
        {
            KnowledgeBase.KBDriver[] drivers = KnowledgeBase.Items.Drivers;
            Logger.Default.WriteLine("Setting up recommendations for Devices");
            base.GetRecommendations();

            // With no knowledge-base drivers the method stops here, before the ignore and INF
            // passes below.
            if (drivers.Length == 0) return;

            foreach (KnowledgeBase.KBDriver driver in drivers)
            {
                if (!string.IsNullOrEmpty(driver.DeviceId))
                {
                    // Only Normal-mode entries with a device ID and a resolved info block drive
                    // recommendations; Ignore, IgnoreExcept and InfRequired entries are used in
                    // the pass below.
                    KnowledgeBase.KBInfo kbInfo =
                        KnowledgeBase.Instance.ProcessKBInfos(driver.Info, KnowledgeBase.Action.Undefined);
                    if (kbInfo != null && driver.Mode == KnowledgeBase.KBDriverModes.Normal)
                    {
                        SetRecommendation(driver, kbInfo);
                    }
                }
            }            
        
            // Rows to drop are collected and removed after the loop, because removing rows while
            // enumerating DT.Rows would break the enumeration.
            var rowsToRemove = new List<DataRow>();
            foreach (DataRow row in DT.Rows)
            {
                // A DBNull offline value counts as online; the offline state must equal each
                // ignore entry's Offline setting for that entry to apply.
                bool offline = !(row[COL_OFFLINE_TARGET] is DBNull) && ((int)row[COL_OFFLINE_TARGET] != 0);
                List<SolutionSoftpaq> solutions = null;
                if (!(row["Solutions"] is DBNull))
                    solutions = (List<SolutionSoftpaq>) row["Solutions"];
                string classGuid = row[COL_CLASS_GUID].ToString();
                string deviceId = row[COL_DEVICEID].ToString();
                if (IgnoreDeviceFromKb(classGuid, deviceId, offline, solutions))
                {
                    rowsToRemove.Add(row);
                }
                else if (DeviceRequireInfInstallFromKb(deviceId, solutions))
                {
                    string recommendationComments = row["RecommendationComments"].ToString();
                    if (string.IsNullOrEmpty(recommendationComments))
                    {
                        recommendationComments = Strings.INF_INSTALL_REQUIRED;
                    }
                    else
                    {
                        recommendationComments = recommendationComments + " - " + Strings.INF_INSTALL_REQUIRED;
                    }

                    row["RecommendationComments"] = recommendationComments;
                }
            }

            foreach (DataRow row in rowsToRemove)
            {
                DT.Rows.Remove(row);
            }
        }
        
        /// <summary>
        /// Computes statistics for the workflow and turns them into display values, replacing
        /// ResultsHtml with two property rows for the missing and out-of-date counts.
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlow workFlow)
        {
            Statistic statistic = GetStatistics(workFlow);

            ResultsHtml = new StringBuilder();
            // In the OS migration workflow the counts are shown with the recommended and optional
            // labels in the OK colour and with every icon collapsed; otherwise any missing driver
            // shows the error colour and icon.
            var dataSumm = new SummaryDisplay()
            {
                MissingLabel = workFlow == WorkFlow.OSMigration ? Strings.RECOMMENDED : Strings.MISSING_DRIVERS,
                MissingCount = statistic.YellowBang > 0 ? statistic.YellowBang.ToString() : "0",
                MissingFontColor = statistic.YellowBang > 0 && workFlow != WorkFlow.OSMigration ? ErrorColor : OkColor,
                MissingIconVisibility =
                    statistic.YellowBang > 0 && workFlow != WorkFlow.OSMigration
                        ? Visibility.Visible
                        : Visibility.Collapsed,
                OutOfDateLabel = workFlow == WorkFlow.OSMigration ? Strings.OPTIONAL : Strings.OUT_OF_DATE,
                OutOfDateCount = statistic.OutOfDate > 0 ? statistic.OutOfDate.ToString() : "0",
                OutOfDateFontColor =
                    statistic.OutOfDate > 0 && workFlow != WorkFlow.OSMigration
                        ? statistic.OutOfDateCritical > 0 ? ErrorColor : FairStatusColor
                        : OkColor,
                OutOfDateIconVisibility =
                    statistic.OutOfDate > 0 && statistic.OutOfDateCritical < 1 && workFlow != WorkFlow.OSMigration
                        ? Visibility.Visible
                        : Visibility.Collapsed,
                OutOfDateCriticalIconVisibility = statistic.OutOfDateCritical > 0 && workFlow != WorkFlow.OSMigration
                    ? Visibility.Visible
                    : Visibility.Collapsed
            };
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, dataSumm.MissingLabel, ReportHTML.ItemColor(dataSumm.MissingFontColor),
                dataSumm.MissingCount);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, dataSumm.OutOfDateLabel, ReportHTML.ItemColor(dataSumm.OutOfDateFontColor),
                dataSumm.OutOfDateCount);
            return dataSumm;            
        }
        #endregion
        #region Private methods        
        /// <summary>
        /// Returns true when the device ID starts with an InfRequired knowledge-base entry's device
        /// ID and the row's solutions include that entry's softpaq ID; as a side effect that
        /// solution is marked InfInstallRequired.
        /// </summary>
        private bool DeviceRequireInfInstallFromKb(string deviceId, List<SolutionSoftpaq> solutions)
        {
            bool deviceFound = false;
            // Lazy loading of kb devices
            if (_devicesInfRequiredFromKb == null)
            {
                KnowledgeBase.KBDriver[] kbDrivers = KnowledgeBase.Items.Drivers;
                var ignoreKbDrivers = new List<KnowledgeBase.KBDriver>();

                // An empty knowledge base returns before the cache is assigned, so the cache stays
                // null and is rebuilt on the next call.
                if (kbDrivers.Length == 0) return false;

                foreach (KnowledgeBase.KBDriver kbDriver in kbDrivers)
                {
                    // Only InfRequired entries with both a device ID and a softpaq ID are cached.
                    if ((string.IsNullOrEmpty(kbDriver.DeviceId)) || (kbDriver.Softpaq == null) ||
                        (string.IsNullOrEmpty(kbDriver.Softpaq.Id)) ||
                        kbDriver.Mode != KnowledgeBase.KBDriverModes.InfRequired)
                        continue;
                    ignoreKbDrivers.Add(kbDriver);
                }

                _devicesInfRequiredFromKb = ignoreKbDrivers.ToArray();
            }
            // Without solutions there is nothing to flag, so the result is false.
            if (solutions != null)
            {
                foreach (KnowledgeBase.KBDriver kb in _devicesInfRequiredFromKb)
                {
                    if (deviceId.StartsWith(kb.DeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        SolutionSoftpaq solToIgnore = solutions.Find(sol => string.Compare(sol.Info.Id, kb.Softpaq.Id, StringComparison.OrdinalIgnoreCase) == 0 );
                        if (solToIgnore != null)
                        {
                            deviceFound = true;
                            solToIgnore.InfInstallRequired = true;
                            break;
                        }
                    }
                }
            }
            return deviceFound;
        }

        /// <summary>
        /// Decides whether a result row is dropped by knowledge-base ignore rules: it returns true
        /// only when some Ignore entry matches and no IgnoreExcept entry matches before the loop
        /// ends.
        /// </summary>
        private bool IgnoreDeviceFromKb(string classGuid, string deviceId, bool offlineDevice, List<SolutionSoftpaq> solutions)
        {
            bool deviceFound = false;
            bool deviceIgnoredFromKb = false;
            bool deviceNotIgnoredFromKb = false;
            // Lazy loading of kb devices
            if (_devicesToIgnoreFromKb == null)
            {
                KnowledgeBase.KBDriver[] kbDrivers = KnowledgeBase.Items.Drivers;
                var ignoreKbDrivers = new List<KnowledgeBase.KBDriver>();

                if (kbDrivers.Length == 0) return false;

                foreach (KnowledgeBase.KBDriver kbDriver in kbDrivers)
                {
                    // Caches Ignore and IgnoreExcept entries that have at least a device ID, a
                    // class GUID or a softpaq.
                    if ((string.IsNullOrEmpty(kbDriver.DeviceId) && 
                         string.IsNullOrEmpty(kbDriver.ClassGuid) && kbDriver.Softpaq == null) || 
                        (kbDriver.Mode != KnowledgeBase.KBDriverModes.Ignore && kbDriver.Mode != KnowledgeBase.KBDriverModes.IgnoreExcept)) 
                        continue;
                    ignoreKbDrivers.Add(kbDriver);
                }

                _devicesToIgnoreFromKb = ignoreKbDrivers.ToArray();
            }
            foreach (KnowledgeBase.KBDriver kb in _devicesToIgnoreFromKb)
            {
                // Flags are reset per entry; every criterion the entry defines must match, because
                // a criterion that fails leaves both flags false and moves on to the next entry.
                deviceIgnoredFromKb = false;
                deviceNotIgnoredFromKb = false;
                if (kb.Offline != offlineDevice) continue;

                if (kb.Mode != KnowledgeBase.KBDriverModes.Ignore && kb.Mode != KnowledgeBase.KBDriverModes.IgnoreExcept)
                {
                    continue;
                }

                // Example: an Ignore entry with class X and device ID "USB\VID_1" against a class
                // X device "USB\VID_2" sets the ignore flag on the class, clears it on the device
                // ID and skips the entry.
                if (!string.IsNullOrEmpty(kb.ClassGuid))
                {
                    var equalValue = CompareClassGuid(classGuid, kb.ClassGuid) == 0;                    
                    if (kb.Mode == KnowledgeBase.KBDriverModes.Ignore)
                    {
                        deviceIgnoredFromKb = equalValue;
                    }
                    else if (kb.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                    {
                        deviceNotIgnoredFromKb = equalValue;
                    }

                    if (!deviceIgnoredFromKb && !deviceNotIgnoredFromKb)
                    {
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(kb.DeviceId))
                {
                    var equalValue = deviceId.StartsWith(kb.DeviceId, StringComparison.OrdinalIgnoreCase);
                    if (kb.Mode == KnowledgeBase.KBDriverModes.Ignore)
                    {
                        deviceIgnoredFromKb = equalValue;
                    }
                    else if (kb.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                    {
                        deviceNotIgnoredFromKb = equalValue;
                    }

                    if (!deviceIgnoredFromKb && !deviceNotIgnoredFromKb)
                    {
                        continue;
                    }
                }
                // Softpaq criterion: matches when the row's solutions contain the entry's softpaq
                // ID, ignoring case; a null solution list never matches.
                if (kb.Softpaq != null && !string.IsNullOrEmpty(kb.Softpaq.Id))
                {
                    var equalValue = (solutions?.Find(sol => string.Compare(sol.Info.Id, kb.Softpaq.Id, StringComparison.OrdinalIgnoreCase) == 0)) != null;
                    if (kb.Mode == KnowledgeBase.KBDriverModes.Ignore)
                    {
                        deviceIgnoredFromKb = equalValue;
                    }
                    else if (kb.Mode == KnowledgeBase.KBDriverModes.IgnoreExcept)
                    {
                        deviceNotIgnoredFromKb = equalValue;
                    }

                    if (!deviceIgnoredFromKb && !deviceNotIgnoredFromKb)
                    {
                        continue;
                    }
                }

                // An Ignore match is remembered but later entries are still checked; an
                // IgnoreExcept match stops the loop and makes the result false.
                if (deviceIgnoredFromKb) deviceFound = true;
                if (deviceNotIgnoredFromKb) break;
            }
            return deviceFound && !deviceNotIgnoredFromKb;
        }
        /// <summary>
        /// Columns of the device result table: display columns, target-side and reference-side
        /// values, integer offline flags and integer comparison results; the base overload turns
        /// them into the table.
        /// </summary>
        private DataTable CreateResultsTable()
        {
            var dcols = new[]
            {
                new DataColumn(COL_CLASS_GUID), new DataColumn(COL_CLASS_NAME), new DataColumn(COL_CLASS_DESC), 
                new DataColumn(COL_FRIENDLY_NAME), new DataColumn(COL_DEVICEID), new DataColumn(COL_HARDWAREID),
                new DataColumn(COL_MANUFACTURER), new DataColumn(COL_DRIVER_PROVIDER), new DataColumn(COL_DRIVER_DATE), 
                new DataColumn(COL_DRIVER_VERSION), 
                new DataColumn(COL_OFFLINE_TARGET, typeof (int)), new DataColumn(COL_MANUFACTURER_TARGET), new DataColumn(COL_DRIVER_PROVIDER_TARGET),
                new DataColumn(COL_DRIVER_DATE_TARGET), new DataColumn(COL_DRIVER_VERSION_TARGET), 
                new DataColumn(COL_OFFLINE_BASE, typeof(int)), new DataColumn(COL_MANUFACTURER_BASE), new DataColumn(COL_DRIVER_PROVIDER_BASE),
                new DataColumn(COL_DRIVER_DATE_BASE), new DataColumn(COL_DRIVER_VERSION_BASE), 
                new DataColumn(COL_SAME_MANUFACTURER, typeof(int)), new DataColumn(COL_SAME_DRIVER_PROVIDER, typeof(int)), 
                new DataColumn(COL_SAME_DRIVER_DATE, typeof(int)), new DataColumn(COL_SAME_DRIVER_VERSION, typeof(int))
            };

            return CreateResultsTable(dcols);
        }

        /// <summary>
        /// Counts result rows for the summary and, outside OS migration, raises OverallResult as a
        /// side effect.
        /// </summary>
        public Statistic GetStatistics(WorkFlow workFlow)
        {
            Statistic statistic;
            statistic = new Statistic();
            DataRow[] rows;
            // For OS migration, YellowBang counts distinct solution IDs on Good rows and OutOfDate
            // counts those on removal rows, so a softpaq shared by several devices counts once.
            if (workFlow == WorkFlow.OSMigration)
            {
                var tmp = new List<string>();
                foreach (DataRow row in DT.Select("CompareResultType = " + (int)CompareResultType.Good))
                {
                    object solObj = row["Solutions"];
                    if (!(solObj is DBNull))
                    {
                        foreach (var sol in ((List<SolutionSoftpaq>) solObj))
                        {
                            tmp.Add(sol.Info.Id);
                        }
                    }
                }

                statistic.YellowBang = tmp.Distinct().Count();
                tmp.Clear();
                foreach (DataRow row in DT.Select("CompareResultType = " + (int)CompareResultType.Remove))
                {
                    object solObj = row["Solutions"];
                    if (!(solObj is DBNull))
                    {
                        foreach (var sol in ((List<SolutionSoftpaq>) solObj))
                        {
                            tmp.Add(sol.Info.Id);
                        }
                    }
                }
                statistic.OutOfDate = tmp.Distinct().Count();
                statistic.OutOfDateCritical = 0;
            }
            else
            {
                // Other workflows count rows: OutOfDate by result type, critical by recommendation
                // and missing drivers by Diff; missing or critical raise the overall result to an
                // error, plain out-of-date to a warning.
                rows = DT.Select("CompareResultType = " + (int)CompareResultType.OutOfDate);
                statistic.OutOfDate = rows.Length;

                rows = DT.Select("Recommendation = " + (int)Recommendation.OutOfDateCritical);
                statistic.OutOfDateCritical = rows.Length;

                rows = DT.Select("CompareResultType = " + (int)CompareResultType.Diff);
                statistic.YellowBang = rows.Length;

                if (statistic.YellowBang > 0 || statistic.OutOfDateCritical > 0)
                {
                    OverallResult = CompareOverallResultTypeMethods.Error(OverallResult);
                }
                else if (statistic.OutOfDate > 0)
                {
                    OverallResult = CompareOverallResultTypeMethods.Warning(OverallResult);
                }
            }
            return statistic;
        }

        /// <summary>
        /// True when the device has a real class GUID or lies on one of the two buses named in the
        /// comment below.
        /// </summary>
        private static bool IsDriverInstalled(string classGuid, string deviceId)
        {
            return classGuid != CLASS_GUID_NO_DRIVER || 
                   // To handle peripherals on the HTREE and BTHENUM buses
                   deviceId.Contains(@"HTREE\") || deviceId.Contains(@"BTHENUM\");
        }

        /// <summary>
        /// Returns a view of the Device table sorted by class GUID then device ID, or null when the
        /// data set is null or the table lacks any of the ten columns the comparison reads.
        /// </summary>
        private static DataView GetDataView(DataSet ds, string sort = DEFAULT_DATA_SORT)
        {
            DataView dv = null;
            if (ds != null)
            {
                if ((ds.Tables.Count > 0) && (ds.Tables.Contains(COL_DEVICE)))
                {
                    DataTable dt = ds.Tables[COL_DEVICE];
                    if (dt.Columns.Contains(COL_CLASS_GUID) && dt.Columns.Contains(COL_CLASS_NAME) &&
                        dt.Columns.Contains(COL_CLASS_DESC) && dt.Columns.Contains(COL_FRIENDLY_NAME) &&
                        dt.Columns.Contains(COL_DEVICEID) && dt.Columns.Contains(COL_HARDWAREID) &&
                        dt.Columns.Contains(COL_MANUFACTURER) && dt.Columns.Contains(COL_DRIVER_PROVIDER) &&
                        dt.Columns.Contains(COL_DRIVER_DATE) && dt.Columns.Contains(COL_DRIVER_VERSION))
                    {
                        dv = new DataView(dt, string.Empty, sort, DataViewRowState.CurrentRows);
                    }
                }
            }
            return dv;
        }

        #region Find methods

        /// <summary>
        /// Answers a knowledge-base rule about the result table: Undefined without both device ID
        /// and class GUID, NotExist when no row matches, otherwise the first matching row decides.
        /// </summary>
        public KnowledgeBase.ComparisonOp Find(string deviceId, string classGuid, string manufacturer,
            string driverVersion, bool targetOnly)
        {
            var op = KnowledgeBase.ComparisonOp.Undefined;
            if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(classGuid))
            {
                op = KnowledgeBase.ComparisonOp.NotExist;
                DataRow[] rows = DT.Select($"{COL_CLASS_GUID}= '{TRSrv.EscSqlValue(classGuid)}'");
                foreach (DataRow row in rows)
                {
                    // With targetOnly, rows whose result type is not present on the target side
                    // are ignored.
                    if (targetOnly && !((CompareResultType)row["CompareResultType"]).InTarget()) continue;

                    // The device ID only has to occur somewhere in the row's ID, ignoring case,
                    // while the manufacturer must equal the target manufacturer exactly.
                    if (row[COL_DEVICEID].ToString().IndexOf(deviceId, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        if (string.Compare(row[COL_MANUFACTURER_TARGET].ToString(), manufacturer,
                            StringComparison.OrdinalIgnoreCase) != 0) continue;
                    }

                    op = KnowledgeBase.ComparisonOp.Exist;
                    if (string.IsNullOrEmpty(driverVersion)) break;

                    // With a version given, the first matching row's target version is compared
                    // with it and the result mapped to EqualTo, LessThan or GreaterThan; the
                    // search stops at that row either way.
                    int result = TRSrv.CompareVersion(row[COL_DRIVER_VERSION_TARGET].ToString(), driverVersion);
                    if (result == 0)
                    {
                        op = KnowledgeBase.ComparisonOp.EqualTo;
                    }
                    else if (result < 0)
                    {
                        op = KnowledgeBase.ComparisonOp.LessThan;
                    }
                    else
                    {
                        op = KnowledgeBase.ComparisonOp.GreaterThan;
                    }
                    break;
                }
            }
            return op;
        }

        /// <summary>
        /// Like Find, but only the class GUID is required and device ID, manufacturer and version
        /// are substring tests; a version not found in the first matching row yields NotExist
        /// without trying further rows.
        /// </summary>
        public KnowledgeBase.ComparisonOp FindContain(string deviceId, string classGuid, string manufacturer,
            string driverVersion, bool targetOnly)
        {
            var op = KnowledgeBase.ComparisonOp.Undefined;
            if (!string.IsNullOrEmpty(classGuid))
            {
                op = KnowledgeBase.ComparisonOp.NotExist;
                DataRow[] rows = DT.Select($"{COL_CLASS_GUID}= '{TRSrv.EscSqlValue(classGuid)}'");
                foreach (DataRow row in rows)
                {
                    if (targetOnly && !((CompareResultType)row["CompareResultType"]).InTarget()) continue;

                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        if (row[COL_DEVICEID].ToString().IndexOf(deviceId, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }
                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        if (row[COL_MANUFACTURER_TARGET].ToString()
                            .IndexOf(manufacturer, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }

                    op = KnowledgeBase.ComparisonOp.Exist;
                    if (string.IsNullOrEmpty(driverVersion)) break;

                    if (row[COL_DRIVER_VERSION_TARGET].ToString()
                        .IndexOf(driverVersion, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        op = KnowledgeBase.ComparisonOp.NotExist;
                    }
                    break;
                }
            }
            return op;
        }

        /// <summary>
        /// Same as FindContain with prefix tests instead of substring tests.
        /// </summary>
        public KnowledgeBase.ComparisonOp FindStartWith(string deviceId, string classGuid, string manufacturer,
            string driverVersion, bool targetOnly)
        {
            var op = KnowledgeBase.ComparisonOp.Undefined;
            if (!string.IsNullOrEmpty(classGuid))
            {
                op = KnowledgeBase.ComparisonOp.NotExist;
                DataRow[] rows = DT.Select($"{COL_CLASS_GUID}= '{TRSrv.EscSqlValue(classGuid)}'");
                foreach (DataRow row in rows)
                {
                    if (targetOnly && !((CompareResultType)row["CompareResultType"]).InTarget()) continue;

                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        if (!row[COL_DEVICEID].ToString().StartsWith(deviceId, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        if (!row[COL_MANUFACTURER_TARGET].ToString()
                            .StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase)) continue;
                    }

                    op = KnowledgeBase.ComparisonOp.Exist;
                    if (string.IsNullOrEmpty(driverVersion)) break;

                    if (!row[COL_DRIVER_VERSION_TARGET].ToString()
                        .StartsWith(driverVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        op = KnowledgeBase.ComparisonOp.NotExist;
                    }
                    break;
                }
            }
            return op;
        }

        #endregion Find methods
        #endregion private methods

        #region Compare methods
        /// <summary>
        /// Case-insensitive ordinal comparison; callers only test the result against zero.
        /// </summary>
        private static int CompareClassGuid(string classGuidTarget, string classGuidBase)
        {
            return string.Compare(classGuidTarget, classGuidBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reduces a device instance path to the part used for matching; the flags choose how much
        /// of the ID is cut away.
        /// </summary>
        public static string GetBaseDeviceId(string deviceId, bool ignoreRevision = false,
            bool ignoreSubsysAndRevision= false, bool ignoreSubsysOnly= false, bool ignoreEnumerator = false)
        {
            string devId = deviceId;
            bool needsEnumeratorIgnoring = false;

            int i;

            // Removes only the SUBSYS segment: "PCI\VEN_1&DEV_2&SUBSYS_3&REV_4\5&6" becomes
            // "PCI\VEN_1&DEV_2&REV_4\5&6"; the segment is cut to the end when no '&' follows it.
            if (ignoreSubsysOnly)
            {
                i = devId.LastIndexOf("&SUBSYS_", StringComparison.OrdinalIgnoreCase);
                if (i > 0)
                {
                    int j = devId.IndexOf('&', i + 1);
                    devId = j > 0 ? devId.Substring(0, i) + devId.Substring(j) : devId.Substring(0, i);
                }
            }

            // Cutting at SUBSYS or at REV also removes the instance part after it, so the default
            // trimming below is skipped via needsEnumeratorIgnoring.
            if (ignoreSubsysAndRevision)
            {
                i = devId.LastIndexOf("&SUBSYS_", StringComparison.OrdinalIgnoreCase);
                if (i > 0)
                {
                    devId = devId.Substring(0, i);
                    needsEnumeratorIgnoring = true;
                }
            }
            else if (ignoreRevision)
            {
                i = devId.LastIndexOf("&REV_", StringComparison.OrdinalIgnoreCase);
                if (i > 0)
                {
                    devId = devId.Substring(0, i);
                    needsEnumeratorIgnoring = true;
                }
            }
            if (!needsEnumeratorIgnoring)
            {
                // USB IDs with vendor and product keep only the first two parts:
                // "USB\VID_1&PID_2\ABC" becomes "USB\VID_1&PID_2" even when the instance part does
                // not start with a digit.
                string[] split = devId.Split('\\');
                if (split.Length > 2 && split[0].Equals("usb", StringComparison.OrdinalIgnoreCase) &&
                    split[1].ToLower().Contains(@"vid_") && split[1].ToLower().Contains(@"pid_"))
                {
                    devId = split[0] + "\\" + split[1];
                    needsEnumeratorIgnoring = true;
                }
            }

            if (!needsEnumeratorIgnoring)
            {
                // Otherwise a final segment starting with a digit is treated as an instance part
                // and cut: "PCI\VEN_1&DEV_2\3&4" becomes "PCI\VEN_1&DEV_2".
                i = devId.LastIndexOf(@"\", StringComparison.Ordinal);
                string[] split = devId.Split('\\');
                if (i >= 0 && devId.Length > i + 1 && char.IsDigit(devId[i + 1]))
                {
                    string enumerator = split[0].ToLower();
                    // software devices - ref doc: "Device instance paths for software devices"
                    if (enumerator == "swc")
                    {
                        // Software devices keep the full input ID, undoing any SUBSYS removal done
                        // above.
                        devId = deviceId;
                        needsEnumeratorIgnoring = true;
                    }
                    else
                    {
                        string subPart = devId.Substring(0, i);
                        // "ROOT\SYSTEM\0001" keeps its numeric segment, since cutting it would
                        // leave only "ROOT\SYSTEM" and make every such device look the same.
                        if (string.Compare(subPart, @"ROOT\SYSTEM", StringComparison.OrdinalIgnoreCase) != 0) 
                            devId = subPart;
                    }
                }
            }

            // Drops everything up to the first backslash: "PCI\VEN_1&DEV_2" becomes "VEN_1&DEV_2";
            // an ID without a backslash is left unchanged.
            if (ignoreEnumerator)
            {
                i = devId.IndexOf('\\');
                if (i > 0) devId = devId.Substring(i + 1);
            }
            return devId;
        }

        /// <summary>
        /// Compares two device IDs after trimming both with GetBaseDeviceId and returns 0 on a
        /// case-insensitive match; with useDeviceIdBaseAsIs the reference ID gets only the default
        /// trimming and the enumerator flag, not the revision or SUBSYS options.
        /// </summary>
        public int CompareDeviceId(string deviceIdTarget, string deviceIdBase, bool useDeviceIdBaseAsIs = false,
            bool ignoreRevInstance = false, bool ignoreSubsysAndRevision = false, bool ignoreSubsysOnly = false,
            bool ignoreEnumerator = false)
        {
            if (!ignoreEnumerator)
            {
                // Turns on enumerator removal when target and reference start with prefixes from
                // the same SameBusEnumerators group, so "HDAUDIO\FUNC_01&VEN_1" and
                // "INTELAUDIO\FUNC_01&VEN_1" compare equal.
                ignoreEnumerator = SameBusEnumerators.Select(sameEnumerator => new
                {
                    sameEnumerator,
                    enumTarget = sameEnumerator.Any(enumerator =>
                        deviceIdTarget.StartsWith(enumerator, StringComparison.CurrentCultureIgnoreCase))
                })
                    .Where(a => a.enumTarget)
                    .Select(a => new
                    {
                        a.sameEnumerator,
                        enumBase = a.sameEnumerator.Any(enumerator =>
                            deviceIdBase.StartsWith(enumerator, StringComparison.CurrentCultureIgnoreCase))
                    })
                    .Any(a => a.enumBase);
            }

            string devIdTarget = GetBaseDeviceId(deviceIdTarget, ignoreRevInstance, ignoreSubsysAndRevision,
                ignoreSubsysOnly, ignoreEnumerator);
            string devIdBase = useDeviceIdBaseAsIs
                ? GetBaseDeviceId(deviceIdBase, ignoreEnumerator: ignoreEnumerator)
                : GetBaseDeviceId(deviceIdBase, ignoreRevInstance, ignoreSubsysAndRevision, ignoreSubsysOnly,
                    ignoreEnumerator);
            return string.Compare(devIdTarget, devIdBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a one-sided row for a target device to install or a reference device to remove,
        /// filling the side the row came from and leaving the other side empty.
        /// </summary>
        private void AddDeviceToResultTable(DataTable tableResult, DataView dv, int dvIndex, int resultType)
        {
            string devId = dv[dvIndex][COL_DEVICEID].ToString().Trim().ToUpper();
            // Rows whose device ID starts with a DeviceIdsToIgnore prefix get no result row; the
            // ID is trimmed and upper-cased first so the prefix test works.
            if (DeviceIdsToIgnore.Any(ignore => devId.StartsWith(ignore)))
            {
                return;
            }
            // A reference row with an IfExistDeviceIds condition is never reported as a removal,
            // since its presence depends on other devices.
            if (resultType == (int) CompareResultType.Remove)
            {
                string ifExistDeviceIdsStr = dv.Table.Columns.Contains(COL_IFEXISTDEVICEIDS) && !(dv[dvIndex][COL_IFEXISTDEVICEIDS] is DBNull) ? dv[dvIndex][COL_IFEXISTDEVICEIDS].ToString() : null;
                if (!string.IsNullOrEmpty(ifExistDeviceIdsStr))
                {
                    return;
                }
            }
            DataRow row = NewRow(tableResult);

            row[COL_CLASS_GUID] = dv[dvIndex][COL_CLASS_GUID];
            row[COL_CLASS_NAME] = dv[dvIndex][COL_CLASS_NAME];
            row[COL_CLASS_DESC] = dv[dvIndex][COL_CLASS_DESC];
            row[COL_FRIENDLY_NAME] = dv[dvIndex][COL_FRIENDLY_NAME];
            row[COL_DEVICEID] = dv[dvIndex][COL_DEVICEID];
            row[COL_HARDWAREID] = dv[dvIndex][COL_HARDWAREID];
            row[COL_MANUFACTURER] = dv[dvIndex][COL_MANUFACTURER];
            row[COL_DRIVER_PROVIDER] = dv[dvIndex][COL_DRIVER_PROVIDER];
            row[COL_DRIVER_DATE] = dv[dvIndex][COL_DRIVER_DATE];
            row[COL_DRIVER_VERSION] = dv[dvIndex][COL_DRIVER_VERSION];
            // Install rows carry target values; every other type, in practice removal, carries
            // reference values, the available comment and the solutions read from the reference
            // row.
            if (resultType.Equals((int) CompareResultType.Install))
            {
                row[COL_OFFLINE_TARGET] = 0;
                if (dv.Table.Columns.Contains(COL_OFFLINE)) row[COL_OFFLINE_TARGET] = dv[dvIndex][COL_OFFLINE];
                row[COL_MANUFACTURER_TARGET] = dv[dvIndex][COL_MANUFACTURER];
                row[COL_DRIVER_PROVIDER_TARGET] = dv[dvIndex][COL_DRIVER_PROVIDER];
                row[COL_DRIVER_DATE_TARGET] = dv[dvIndex][COL_DRIVER_DATE];
                row[COL_DRIVER_VERSION_TARGET] = dv[dvIndex][COL_DRIVER_VERSION];
                row[COL_OFFLINE_BASE] = 0;
                row[COL_MANUFACTURER_BASE] = row[COL_DRIVER_PROVIDER_BASE] = row[COL_DRIVER_DATE_BASE] =
                    row[COL_DRIVER_VERSION_BASE] = string.Empty;
            }
            else
            {
                row[COL_OFFLINE_BASE] = 0;
                if (dv.Table.Columns.Contains(COL_OFFLINE)) row[COL_OFFLINE_BASE] = dv[dvIndex][COL_OFFLINE];
                row[COL_MANUFACTURER_BASE] = dv[dvIndex][COL_MANUFACTURER];
                row[COL_DRIVER_PROVIDER_BASE] = dv[dvIndex][COL_DRIVER_PROVIDER];
                row[COL_DRIVER_DATE_BASE] = dv[dvIndex][COL_DRIVER_DATE];
                row[COL_DRIVER_VERSION_BASE] = dv[dvIndex][COL_DRIVER_VERSION];
                row[COL_OFFLINE_TARGET] = 0;
                row[COL_MANUFACTURER_TARGET] = row[COL_DRIVER_PROVIDER_TARGET] = row[COL_DRIVER_DATE_TARGET] =
                    row[COL_DRIVER_VERSION_TARGET] = string.Empty;

                row["RecommendationComments"] = Strings.AVAILABLE;
                bool status;
                Solutions.SetSolutions(row, dv[dvIndex], out status);
            }
            row["CompareResultType"] = resultType;
            // Only the provider, date and version comparison columns are zeroed for one-sided
            // rows.
            row[COL_SAME_DRIVER_PROVIDER] = row[COL_SAME_DRIVER_DATE] = row[COL_SAME_DRIVER_VERSION] = 0;

            if (string.IsNullOrEmpty(row[COL_FRIENDLY_NAME].ToString()))
            {
                row[COL_FRIENDLY_NAME] = UNKNOWN_DEVICE;
            }

            tableResult.Rows.Add(row);
        }

        /// <summary>
        /// Builds the result row for a paired target and reference device, choosing its result type
        /// and recommendation, and may decide not to add it at all.
        /// </summary>
        private void CompareAndAddDeviceToResultTable(DataView dvTarget, int dvTargetIndex, DataView dvBase,
            int dvBaseIndex)
        {
            string manufacturerTarget = dvTarget[dvTargetIndex][COL_MANUFACTURER].ToString();
            string driverProviderTarget = dvTarget[dvTargetIndex][COL_DRIVER_PROVIDER].ToString();
            string driverDateTarget = dvTarget[dvTargetIndex][COL_DRIVER_DATE].ToString();
            string driverVersionTarget = dvTarget[dvTargetIndex][COL_DRIVER_VERSION].ToString();

            string manufacturerBase = dvBase[dvBaseIndex][COL_MANUFACTURER].ToString();
            string driverProviderBase = dvBase[dvBaseIndex][COL_DRIVER_PROVIDER].ToString();
            string driverDateBase = dvBase[dvBaseIndex][COL_DRIVER_DATE].ToString();
            string driverVersionBase = dvBase[dvBaseIndex][COL_DRIVER_VERSION].ToString();

            // Manufacturer and provider are compared case-insensitively and stored as SAME or
            // DIFF; date and version use the TRSrv comparers, where a negative value means the
            // target is older.
            int cmpManufacturer = (string.Compare(manufacturerTarget, manufacturerBase,
                StringComparison.OrdinalIgnoreCase) != 0)
                ? DIFF
                : SAME;
            int cmpDriverProvider =
                (string.Compare(driverProviderTarget, driverProviderBase, StringComparison.OrdinalIgnoreCase) != 0)
                    ? DIFF
                    : SAME;
            int cmpDriverDate = TRSrv.CompareDate(driverDateTarget, driverDateBase);
            int cmpDriverVersion = TRSrv.CompareVersion(driverVersionTarget, driverVersionBase);

            // The date only decides between the drivers when both sides have one; otherwise the
            // version comparison is used.
            bool allowOutOfDate = !string.IsNullOrEmpty(driverDateTarget) && !string.IsNullOrEmpty(driverDateBase);
            bool driverProviderTargetIsMicrosoft = TRSrv.IsProviderMicrosoft(driverProviderTarget);
            bool driverProviderBaseIsMicrosoft = TRSrv.IsProviderMicrosoft(driverProviderBase);

            int flags = 0;
            // A missing or unparsable Flags value leaves flags at 0.
            if (dvBase.Table.Columns.Contains(COL_FLAGS) && !(dvBase[dvBaseIndex][COL_FLAGS] is DBNull))
            {
                int.TryParse(dvBase[dvBaseIndex][COL_FLAGS].ToString(), out flags);
            }

            // When both providers are set and differ exactly, a reference provider that passes
            // TRSrv.IsProviderMicrosoft while the target's does not forces the target to count as
            // newer by version, and the opposite case forces it to count as older.
            if (!string.IsNullOrEmpty(driverProviderTarget) && !string.IsNullOrEmpty(driverProviderBase) &&
                (driverProviderTarget != driverProviderBase))
            {
                if (driverProviderBaseIsMicrosoft && !driverProviderTargetIsMicrosoft)
                {
                    cmpDriverVersion = 1;
                }
                else if (!driverProviderBaseIsMicrosoft & driverProviderTargetIsMicrosoft)
                {
                    cmpDriverVersion = -1;
                }
            }

            // Starts as Newer unless all four aspects are equal; the date-or-version result below
            // can still change it.
            var resultType = (int) CompareResultType.Newer;
            if (cmpManufacturer.Equals(SAME) && cmpDriverProvider.Equals(SAME) && cmpDriverDate == 0 &&
                (cmpDriverVersion == 0))
            {
                resultType = (int) CompareResultType.Good;
            }

            DataRow row = NewRow(DT);

            bool status;
            // Solutions come from the reference row; status is passed on to the out-of-date
            // recommendation.
            Solutions.SetSolutions(row, dvBase[dvBaseIndex], out status);

            row[COL_CLASS_GUID] = dvTarget[dvTargetIndex][COL_CLASS_GUID];
            // Devices without a driver on the target take class and name from the reference row,
            // since the target has nothing useful there.
            bool hasDriver = row[COL_CLASS_GUID].ToString() != CLASS_GUID_NO_DRIVER;

            row[COL_CLASS_NAME] = hasDriver
                ? dvTarget[dvTargetIndex][COL_CLASS_NAME]
                : dvBase[dvBaseIndex][COL_CLASS_NAME];
            row[COL_CLASS_DESC] = hasDriver
                ? dvTarget[dvTargetIndex][COL_CLASS_DESC]
                : dvBase[dvBaseIndex][COL_CLASS_DESC];
            row[COL_FRIENDLY_NAME] = hasDriver
                ? dvTarget[dvTargetIndex][COL_FRIENDLY_NAME]
                : dvBase[dvBaseIndex][COL_FRIENDLY_NAME];
            row[COL_DEVICEID] = dvTarget[dvTargetIndex][COL_DEVICEID];
            row[COL_HARDWAREID] = dvTarget[dvTargetIndex][COL_HARDWAREID];
            row[COL_OFFLINE_TARGET] = 0;
            if (dvTarget.Table.Columns.Contains(COL_OFFLINE)) row[COL_OFFLINE_TARGET] = dvTarget[dvTargetIndex][COL_OFFLINE];
            row[COL_MANUFACTURER_TARGET] = manufacturerTarget;
            row[COL_DRIVER_PROVIDER_TARGET] = driverProviderTarget;
            row[COL_DRIVER_DATE_TARGET] = driverDateTarget;
            row[COL_DRIVER_VERSION_TARGET] = driverVersionTarget;
            
            row[COL_OFFLINE_BASE] = 0;
            if (dvBase.Table.Columns.Contains(COL_OFFLINE)) row[COL_OFFLINE_BASE] = dvBase[dvBaseIndex][COL_OFFLINE];
            row[COL_MANUFACTURER_BASE] = manufacturerBase;
            row[COL_DRIVER_PROVIDER_BASE] = driverProviderBase;
            row[COL_DRIVER_DATE_BASE] = driverDateBase;
            row[COL_DRIVER_VERSION_BASE] = driverVersionBase;

            // Display columns show the target value when both sides agree and a joined
            // target/reference value otherwise.
            row[COL_MANUFACTURER] = cmpManufacturer.Equals(SAME)
                ? manufacturerTarget
                : CompareResult.JoinTargetAndReference(manufacturerTarget, manufacturerBase);
            row[COL_DRIVER_PROVIDER] = cmpDriverProvider.Equals(SAME)
                ? driverProviderTarget
                : CompareResult.JoinTargetAndReference(driverProviderTarget, driverProviderBase);
            row[COL_DRIVER_DATE] = (cmpDriverDate == 0)
                ? driverDateTarget
                : CompareResult.JoinTargetAndReference(driverDateTarget, driverDateBase);
            row[COL_DRIVER_VERSION] = (cmpDriverVersion == 0)
                ? driverVersionTarget
                : CompareResult.JoinTargetAndReference(driverVersionTarget, driverVersionBase);
            
            row["CompareResultType"] = resultType;

            // Example: equal dates and versions "1.0" versus "2.0" give cmpDriverDate 0, so
            // cmpDriver takes the version result, negative, and the row becomes out of date.
            int cmpDriver = (allowOutOfDate && (cmpDriverDate != 0)) ? cmpDriverDate : cmpDriverVersion;
            // A target provider passing the provider check against a reference provider that does
            // not also counts as out of date, whatever the dates and versions say.
            if (cmpDriver < 0 || (driverProviderTargetIsMicrosoft && !driverProviderBaseIsMicrosoft))
            {
                RecommendationRowMethods.RecommendationOutOfDate(row, status);
                // An empty target version is shown as not available and asks for a manual check.
                if (string.IsNullOrEmpty(driverVersionTarget))
                {
                    row[COL_DRIVER_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                    row["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                }

                // Reference provider passing the provider check: ReplaceBaseVersionWithTarget
                // rewrites the reference version columns; target provider passing it: the
                // out-of-date recommendation is set again with the vendor-recommended comment.
                if (driverProviderBaseIsMicrosoft)
                {
                    ReplaceBaseVersionWithTarget(row, COL_DRIVER_VERSION_BASE,
                        COL_DRIVER_VERSION_TARGET, COL_DRIVER_VERSION);
                }
                else if (driverProviderTargetIsMicrosoft)
                {
                    RecommendationRowMethods.RecommendationOutOfDate(row, status,
                        Strings.INBOX_DRIVER_FOUND_VENDOR_RECOMMENDED);
                }
            }
            else if (cmpDriver == 0)
            {
                row["CompareResultType"] = (int) CompareResultType.Good;
                row["RecommendationComments"] = Strings.INSTALLED;
            }
            else if (cmpDriver > 0)
            {
                row["CompareResultType"] = (int) CompareResultType.Newer;
            }

            row[COL_SAME_MANUFACTURER] = cmpManufacturer;
            row[COL_SAME_DRIVER_PROVIDER] = cmpDriverProvider;
            row[COL_SAME_DRIVER_DATE] = cmpDriverDate;
            row[COL_SAME_DRIVER_VERSION] = cmpDriverVersion;

            string classGuid = row[COL_CLASS_GUID].ToString();
            string deviceId = row[COL_DEVICEID].ToString();

            if (string.IsNullOrEmpty(row[COL_FRIENDLY_NAME].ToString()))
            {
                row[COL_FRIENDLY_NAME] = UNKNOWN_DEVICE;
            }

            // A device without an installed driver and without a target driver date becomes a
            // critical Diff; only devices that do not take this branch are checked against
            // DeviceIdsToIgnore.
            if (!IsDriverInstalled(classGuid, deviceId) && string.IsNullOrEmpty(driverDateTarget))
            {
                row["CompareResultType"] = (int) CompareResultType.Diff;
                row["Recommendation"] = (int) Recommendation.Critical;
                row["RecommendationComments"] = Strings.HP_INSTALL_CRITICAL;
            }
            else
            {
                if (DeviceIdsToIgnore.Any(ignore => deviceId.ToUpper().StartsWith(ignore)))
                {
                    return;
                }
            }

            int dvIndex; 
            // An offline target device is dropped when DT already holds a row with the same device
            // ID once revision and instance are ignored.
            if (!(row[COL_OFFLINE_TARGET] is DBNull) && ((int)row[COL_OFFLINE_TARGET] != 0) && FindDevice(DT.DefaultView, null, null, row[COL_DEVICEID].ToString(), null, out dvIndex, ignoreRevInstance: true))
            {
                return;
            }

            // Reference rows flagged as using system drivers produce no row when the target device
            // has a driver installed.
            if (flags == FlagsUsesSystemDrivers && IsDriverInstalled(classGuid, deviceId))
            {
                return;
            }
            DT.Rows.Add(row);
        }
        #endregion
    }
}
