/*
 * Reads the PC through Windows' own sources: WMI classes for hardware, Windows and the event log,
 * and the registry for the Windows version name. Run goes through Steps in order and calls the
 * step callback as each starts. One failed source never stops the scan: what could not be read is
 * named in Unread and the value stays null. Sources that need administrator rights (disk
 * reliability counters, SMART prediction, the ACPI thermal zone) are read only as administrator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace QuateRix
{
    public static class Collector
    {
        public static readonly string[] Steps =
            { "윈도우 정보", "CPU", "메모리", "저장장치", "그래픽", "온도", "배터리", "안정성 기록" };

        const string Cimv2 = @"root\cimv2", Storage = @"root\Microsoft\Windows\Storage", RootWmi = @"root\wmi";

        public static PcReport Run(bool admin, Action<int> step)
        {
            // Steps holds eight names and Run calls step with 0 to 7 in order, so each index names
            // the Steps entry that is starting. The report is filled in place, so anything a block
            // set before it failed stays in the result.
            var r = new PcReport { Admin = admin, CheckedAt = DateTime.Now };
            // TrimEnd turns a value like "C:\" into "C:", the form that both the partition letter
            // test and the Win32_LogicalDisk DeviceID comparison below expect. When the variable
            // is missing, "C:" is used.
            string sysDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');

            step(0);
            Read(r, "윈도우 정보", delegate
            {
                var os = Need(r, "윈도우 정보", Cimv2, "SELECT Caption, BuildNumber, OSArchitecture, InstallDate, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").FirstOrDefault();
                if (os == null) return;
                r.OsName = S(os, "Caption")?.Trim();
                r.OsBuild = (int?)L(os, "BuildNumber");
                r.OsArch = S(os, "OSArchitecture");
                r.OsInstallDate = Date(os, "InstallDate");
                r.LastBoot = Date(os, "LastBootUpTime");
                long? total = L(os, "TotalVisibleMemorySize"), free = L(os, "FreePhysicalMemory");
                // A lifted comparison with null is false, so a missing or zero total skips both
                // values and the division below never divides by zero.
                if (total > 0)
                {
                    // The two counts are in kilobytes. For example, 16,777,216 KB / 1,048,576
                    // gives 16.0 GB, and with 4,194,304 KB free the used share is (16,777,216 −
                    // 4,194,304) × 100 / 16,777,216 = 75 %.
                    r.RamVisibleGB = total.Value / 1048576.0;
                    if (free.HasValue) r.RamUsedPct = (int)Math.Round((total.Value - free.Value) * 100.0 / total.Value);
                }
            });
            Read(r, "윈도우 버전", delegate
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null) r.OsVersion = k.GetValue("DisplayVersion") as string;
            });
            Read(r, "정품 인증", delegate
            {
                var lic = Need(r, "정품 인증", Cimv2, "SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL", 30);
                // With no rows, Activated stays null and Need has already named the source in
                // Unread. Otherwise it is true when any row reports status 1.
                if (lic.Count > 0) r.Activated = lic.Any(delegate(ManagementBaseObject o) { return L(o, "LicenseStatus") == 1; });
            });
            Read(r, "업데이트 기록", delegate
            {
                // InstalledOn values that UsDate cannot parse are dropped. If none parse,
                // LastUpdate stays unset and nothing is added to Unread, because the query itself
                // returned rows.
                var dates = Need(r, "업데이트 기록", Cimv2, "SELECT InstalledOn FROM Win32_QuickFixEngineering", 30)
                    .Select(delegate(ManagementBaseObject o) { return UsDate(S(o, "InstalledOn")); })
                    .Where(delegate(DateTime? d) { return d.HasValue; }).ToList();
                if (dates.Count > 0) r.LastUpdate = dates.Max();
            });
            Read(r, "PC 모델", delegate
            {
                var cs = Need(r, "PC 모델", Cimv2, "SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem").FirstOrDefault();
                if (cs != null)
                {
                    r.PcMaker = S(cs, "Manufacturer"); r.PcModel = S(cs, "Model");
                    long? type = L(cs, "PCSystemType");
                    // IsLaptop is set only when PCSystemType is present, so an unreported type
                    // leaves it null instead of false.
                    if (type.HasValue) r.IsLaptop = type == 2;
                }
                // Board and BIOS go through Wmi rather than Need, so a failed or empty answer just
                // leaves the value null without naming anything in Unread.
                var bb = Wmi(Cimv2, "SELECT Manufacturer, Product FROM Win32_BaseBoard", 10).FirstOrDefault();
                // Null parts are skipped, so a missing product gives only the maker. If both are
                // null, Board becomes an empty string rather than null.
                if (bb != null) r.Board = string.Join(" ", new[] { S(bb, "Manufacturer"), S(bb, "Product") }.Where(delegate(string x) { return x != null; }));
                var bios = Wmi(Cimv2, "SELECT ReleaseDate FROM Win32_BIOS", 10).FirstOrDefault();
                if (bios != null) r.BiosDate = Date(bios, "ReleaseDate")?.ToString("yyyy-MM-dd");
            });

            step(1);
            Read(r, "CPU 정보", delegate
            {
                var cpu = Need(r, "CPU 정보", Cimv2, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, LoadPercentage FROM Win32_Processor");
                // On a machine with several processor rows, name, clock and load come from the
                // first row, while cores and threads are summed over all rows. For example, two
                // rows of 8 cores give 16.
                if (cpu.Count == 0) return;
                r.CpuName = S(cpu[0], "Name")?.Trim();
                r.CpuCores = (int?)Sum(cpu, "NumberOfCores");
                r.CpuThreads = (int?)Sum(cpu, "NumberOfLogicalProcessors");
                r.CpuMHz = (int?)L(cpu[0], "MaxClockSpeed");
                r.CpuLoad = (int?)L(cpu[0], "LoadPercentage");
            });

            step(2);
            Read(r, "메모리 정보", delegate
            {
                foreach (var m in Need(r, "메모리 정보", Cimv2, "SELECT DeviceLocator, Capacity, ConfiguredClockSpeed, Speed, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
                {
                    // Capacity is in bytes: 8,589,934,592 / 2^30 gives 8.0 GB, and a missing
                    // capacity still adds a module of 0 GB. ConfiguredClockSpeed wins unless it is
                    // null; a reported 0 is kept and Speed is not used.
                    r.Ram.Add(new RamModule
                    {
                        Slot = S(m, "DeviceLocator"),
                        GB = (L(m, "Capacity") ?? 0) / 1073741824.0,
                        MHz = (int?)(L(m, "ConfiguredClockSpeed") ?? L(m, "Speed")),
                        Type = MemType(L(m, "SMBIOSMemoryType")),
                        Maker = S(m, "Manufacturer")?.Trim(),
                        Part = S(m, "PartNumber")?.Trim()
                    });
                }
                // RamTotalGB is the sum of installed modules and is separate from RamVisibleGB,
                // which the Windows information block derived earlier from Windows' own total.
                if (r.Ram.Count > 0) r.RamTotalGB = r.Ram.Sum(delegate(RamModule m) { return m.GB; });
                var arrays = Wmi(Cimv2, "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray", 10);
                // Slot counts are summed over all memory arrays.
                if (arrays.Count > 0) r.RamSlots = (int?)Sum(arrays, "MemoryDevices");
            });

            step(3);
            Read(r, "디스크 정보", delegate
            {
                // sysDisks collects the disk numbers of partitions whose letter matches the system
                // drive. A partition with no number is stored as −1.
                var sysDisks = new HashSet<long>();
                foreach (var p in Wmi(Storage, "SELECT DiskNumber, DriveLetter FROM MSFT_Partition", 10))
                {
                    var letter = P(p, "DriveLetter");
                    // A '\0' letter marks a partition without a drive letter, so it is skipped.
                    if (letter != null && Convert.ToChar(letter) != '\0' && (Convert.ToChar(letter) + ":").Equals(sysDrive, StringComparison.OrdinalIgnoreCase))
                        sysDisks.Add(L(p, "DiskNumber") ?? -1);
                }
                var counters = new Dictionary<string, ManagementBaseObject>();
                // The reliability counters are queried only as administrator. Without them no disk
                // below gets temperature, wear, hours or error counts.
                if (admin)
                    foreach (var c in Wmi(Storage, "SELECT DeviceId, Temperature, TemperatureMax, Wear, PowerOnHours, ReadErrorsUncorrected, WriteErrorsUncorrected FROM MSFT_StorageReliabilityCounter", 20))
                        if (S(c, "DeviceId") != null) counters[S(c, "DeviceId")] = c;
                foreach (var d in Need(r, "디스크 정보", Storage, "SELECT DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk"))
                {
                    // The numeric codes become text only for the values listed in the two
                    // conditional chains; any other code leaves Media or Bus null.
                    long? media = L(d, "MediaType"), bus = L(d, "BusType");
                    // SizeGB divides by 1e9, so 1,000,204,886,016 bytes shows as about 1000.2.
                    // Volume sizes further down divide by 2^30 instead, so the two figures for the
                    // same drive differ.
                    var disk = new DiskInfo
                    {
                        Model = S(d, "FriendlyName") ?? "디스크",
                        Media = media == 4 ? "SSD" : media == 3 ? "HDD" : null,
                        Bus = bus == 17 ? "NVMe" : bus == 11 ? "SATA" : bus == 7 ? "USB" : bus == 3 ? "ATA" : bus == 10 ? "SAS" : bus == 8 ? "RAID" : null,
                        SizeGB = (L(d, "Size") ?? 0) / 1e9,
                        HealthCode = (int?)L(d, "HealthStatus")
                    };
                    long num;
                    // The physical disk's DeviceId is text and is parsed to match a partition's
                    // DiskNumber. A DeviceId that is not a number leaves IsSystem false.
                    disk.IsSystem = long.TryParse(S(d, "DeviceId"), out num) && sysDisks.Contains(num);
                    ManagementBaseObject c;
                    // Counters are matched by the same DeviceId text. A disk with no matching
                    // counter keeps its reliability fields unset.
                    if (S(d, "DeviceId") != null && counters.TryGetValue(S(d, "DeviceId"), out c))
                    {
                        disk.ReliabilityRead = true;
                        // A zero temperature means the disk does not report one.
                        disk.TempC = L(c, "Temperature") > 0 ? (int?)L(c, "Temperature") : null;
                        // The maximum temperature follows the same rule: zero or below becomes
                        // null.
                        disk.TempMaxC = L(c, "TemperatureMax") > 0 ? (int?)L(c, "TemperatureMax") : null;
                        disk.WearPct = (int?)L(c, "Wear");
                        disk.PowerOnHours = L(c, "PowerOnHours");
                        disk.ReadErrors = L(c, "ReadErrorsUncorrected");
                        disk.WriteErrors = L(c, "WriteErrorsUncorrected");
                    }
                    r.Disks.Add(disk);
                }
                // SmartPredictFail counts the instances whose PredictFailure is the boolean true.
                // Without admin rights it is never assigned.
                if (admin)
                    r.SmartPredictFail = Wmi(RootWmi, "SELECT PredictFailure FROM MSStorageDriver_FailurePredictStatus", 10)
                        .Count(delegate(ManagementBaseObject o) { return P(o, "PredictFailure") is bool && (bool)P(o, "PredictFailure"); });
            });
            Read(r, "드라이브 공간", delegate
            {
                foreach (var v in Need(r, "드라이브 공간", Cimv2, "SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3"))
                {
                    string drive = S(v, "DeviceID");
                    // Size and free space are bytes divided by 2^30. IsSystem compares DeviceID,
                    // such as "C:", with the trimmed system drive.
                    r.Volumes.Add(new VolumeInfo
                    {
                        Drive = drive,
                        SizeGB = (L(v, "Size") ?? 0) / 1073741824.0,
                        FreeGB = (L(v, "FreeSpace") ?? 0) / 1073741824.0,
                        IsSystem = string.Equals(drive, sysDrive, StringComparison.OrdinalIgnoreCase)
                    });
                }
            });

            step(4);
            Read(r, "그래픽 정보", delegate
            {
                foreach (var g in Need(r, "그래픽 정보", Cimv2, "SELECT Name, AdapterRAM, DriverVersion, DriverDate FROM Win32_VideoController"))
                {
                    // An AdapterRAM of zero, below zero or missing leaves VramGB null.
                    long? ram = L(g, "AdapterRAM");
                    r.Gpus.Add(new GpuInfo
                    {
                        Name = S(g, "Name") ?? "그래픽",
                        VramGB = ram > 0 ? ram / 1073741824.0 : null,
                        Driver = S(g, "DriverVersion"),
                        DriverDate = Date(g, "DriverDate")
                    });
                }
            });

            step(5);
            // The thermal zone needs administrator rights; a PC without one leaves TempC empty.
            if (admin) Read(r, "온도 센서", delegate { r.TempC = ThermalC(); });

            step(6);
            Read(r, "배터리", delegate
            {
                // With no battery rows the block returns before setting Battery. Because this is
                // Wmi and not Need, a PC without a battery is not listed in Unread.
                var bat = Wmi(Cimv2, "SELECT EstimatedChargeRemaining FROM Win32_Battery", 10);
                if (bat.Count == 0) return;
                var b = new BatteryInfo { ChargePct = (int?)L(bat[0], "EstimatedChargeRemaining") };
                // Each static value takes the first instance's reading. A failed query or missing
                // property gives null.
                b.DesignMWh = Wmi(RootWmi, "SELECT DesignedCapacity FROM BatteryStaticData", 10).Select(delegate(ManagementBaseObject o) { return L(o, "DesignedCapacity"); }).FirstOrDefault();
                b.FullMWh = Wmi(RootWmi, "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", 10).Select(delegate(ManagementBaseObject o) { return L(o, "FullChargedCapacity"); }).FirstOrDefault();
                b.Cycles = (int?)Wmi(RootWmi, "SELECT CycleCount FROM BatteryCycleCount", 10).Select(delegate(ManagementBaseObject o) { return L(o, "CycleCount"); }).FirstOrDefault();
                // Health is full capacity over design capacity. For example, 45,000 mWh over
                // 50,000 mWh gives 90 %, and it is computed only when the design value is above
                // zero.
                if (b.DesignMWh > 0 && b.FullMWh.HasValue) b.HealthPct = (int)Math.Round(b.FullMWh.Value * 100.0 / b.DesignMWh.Value);
                r.Battery = b;
            });

            step(7);
            Read(r, "이벤트 기록", delegate
            {
                // The 30-day window is applied locally to TimeGenerated. The query fetches every
                // matching System log event and the delegate counts only those from the last 30
                // days.
                DateTime since = DateTime.Now.AddDays(-30);
                Func<string, int?> count = delegate(string where)
                {
                    // Query is used directly so a failed query gives null, while zero events gives
                    // a valid 0.
                    var ev = Query(Cimv2, "SELECT TimeGenerated FROM Win32_NTLogEvent WHERE Logfile = 'System' AND " + where, 60);
                    if (ev == null) return null;
                    return ev.Count(delegate(ManagementBaseObject o) { return Date(o, "TimeGenerated") >= since; });
                };
                r.Bsod30 = count("EventCode = 1001 AND SourceName = 'Microsoft-Windows-WER-SystemErrorReporting'");
                r.PowerLoss30 = count("EventCode = 41 AND SourceName = 'Microsoft-Windows-Kernel-Power'");
                // Either count being null names the event log once in Unread, even though the
                // block itself did not throw.
                if (r.Bsod30 == null || r.PowerLoss30 == null) r.Unread.Add("이벤트 기록");
            });
            Read(r, "장치 상태", delegate
            {
                // emptyIsFine is set because a result with no device errors is the normal case and
                // must not be reported as unread.
                foreach (var d in Need(r, "장치 상태", Cimv2, "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", 30, true))
                    r.DeviceErrors.Add(S(d, "Name") ?? "이름 없는 장치");
            });
            Read(r, "시작프로그램", delegate
            {
                var st = Query(Cimv2, "SELECT Command FROM Win32_StartupCommand", 20);
                // A failed query names the source in Unread. An empty list is a real count of 0.
                if (st == null) r.Unread.Add("시작프로그램"); else r.StartupCount = st.Count;
            });
            return r;
        }

        /// <summary>ACPI thermal zone in tenths of kelvin, as °C; the hottest zone, or null.</summary>
        internal static double? ThermalC()
        {
            // Readings of zero or below and missing readings are dropped before the maximum is
            // taken.
            var t = Wmi(RootWmi, "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", 5)
                .Select(delegate(ManagementBaseObject o) { return L(o, "CurrentTemperature"); })
                .Where(delegate(long? k) { return k > 0; }).ToList();
            if (t.Count == 0) return null;
            // The largest reading in tenths of kelvin is converted. For example, 3182 becomes
            // 318.2 K, about 45 °C.
            return Math.Round(t.Max().Value / 10.0 - 273.15, 1);
        }

        static void Read(PcReport r, string name, Action a)
        {
            // Any exception from a block is swallowed and the name is added to Unread only once.
            // Values the block set before the failure remain.
            try { a(); }
            catch { if (!r.Unread.Contains(name)) r.Unread.Add(name); }
        }

        /// <summary>Objects of a source the report needs; a failed or empty query names it in Unread.</summary>
        static List<ManagementBaseObject> Need(PcReport r, string name, string ns, string query, int seconds = 10, bool emptyIsFine = false)
        {
            var list = Query(ns, query, seconds);
            // Returning a new empty list lets callers loop or index without checking for null.
            if (list == null || (list.Count == 0 && !emptyIsFine)) { if (!r.Unread.Contains(name)) r.Unread.Add(name); return new List<ManagementBaseObject>(); }
            return list;
        }

        /// <summary>Null when the query itself fails.</summary>
        static List<ManagementBaseObject> Query(string ns, string query, int seconds)
        {
            try
            {
                var list = new List<ManagementBaseObject>();
                using (var s = new ManagementObjectSearcher(ns, query))
                {
                    // The timeout applies to this query alone, so a slow source costs at most its
                    // own seconds.
                    s.Options.Timeout = TimeSpan.FromSeconds(seconds);
                    // Results are gathered into a List before the searcher is disposed, so callers
                    // can count, index and enumerate them more than once.
                    using (var res = s.Get())
                        foreach (ManagementBaseObject o in res) list.Add(o);
                }
                return list;
            }
            catch { return null; }
        }

        public static List<ManagementBaseObject> Wmi(string ns, string query, int seconds)
        {
            // A failed query and an empty one look the same here, which suits optional sources
            // that are not reported in Unread.
            return Query(ns, query, seconds) ?? new List<ManagementBaseObject>();
        }

        public static object P(ManagementBaseObject o, string name)
        {
            // Any exception from the indexer, such as a property the class does not have, becomes
            // null.
            try { return o[name]; } catch { return null; }
        }

        public static string S(ManagementBaseObject o, string name)
        {
            var v = P(o, name);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long? L(ManagementBaseObject o, string name)
        {
            var v = P(o, name);
            if (v == null) return null;
            // A value that cannot be converted to a 64-bit integer yields null rather than an
            // exception.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return null; }
        }

        static long? Sum(List<ManagementBaseObject> list, string name)
        {
            var vals = list.Select(delegate(ManagementBaseObject o) { return L(o, name); }).Where(delegate(long? v) { return v.HasValue; }).ToList();
            // The sum is null when no row has the property, so callers can tell an unknown value
            // from a real 0.
            return vals.Count == 0 ? null : vals.Sum();
        }

        /// <summary>WMI datetime text such as 20240115093000.000000+540, read as local time.</summary>
        static DateTime? Date(ManagementBaseObject o, string name)
        {
            string s = S(o, name);
            DateTime d;
            // Only the first 14 characters are parsed, so the fraction and the UTC offset are
            // ignored. Text shorter than 14 characters, or not in that form, gives null.
            if (s != null && s.Length >= 14 && DateTime.TryParseExact(s.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        /// <summary>Win32_QuickFixEngineering writes InstalledOn as month/day/year.</summary>
        static DateTime? UsDate(string s)
        {
            DateTime d;
            // For example, "3/14/2024" parses as March 14. Text in any other order or form gives
            // null and is dropped by the caller.
            if (s != null && DateTime.TryParseExact(s.Trim(), new[] { "M/d/yyyy", "MM/dd/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        static string MemType(long? t)
        {
            // A code not listed here, or a null code, gives null, which leaves the module type
            // unknown.
            switch (t)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 30: return "LPDDR4";
                case 34: return "DDR5";
                case 35: return "LPDDR5";
                default: return null;
            }
        }
    }
}
