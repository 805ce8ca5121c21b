/*
 * Plain data carried between the scan, the tests, the evaluator and the page. PcReport holds what
 * Collector read; a value it could not read stays null and its name goes to Unread. TestResults
 * keeps the latest outcome of each test of this session.
 */
using System;
using System.Collections.Generic;

namespace QuateRix
{
    /// <summary>One graded row: -1 unknown, 0 normal, 1 note, 2 warning, 3 danger.</summary>
    public class Finding
    {
        /// <summary>
        /// Section groups the row on the page, Label names it, Value is the shown reading and
        /// Detail the longer explanation; Level follows the scale in the summary above.
        /// </summary>
        public string Section, Label, Value, Detail;
        public int Level;
        public Finding(string section, string label, string value, string detail, int level)
        {
            Section = section; Label = label; Value = value; Detail = detail; Level = level;
        }
    }

    public class PcReport
    {
        public bool Admin;
        /// <summary>
        /// Set when the report object is created, so it is the time the scan began rather than when
        /// it ended.
        /// </summary>
        public DateTime CheckedAt = DateTime.Now;
        public string OsName, OsVersion, OsArch;
        public int? OsBuild;
        public DateTime? OsInstallDate, LastUpdate, LastBoot;
        public bool? Activated;
        public string PcMaker, PcModel, Board, BiosDate;
        public bool? IsLaptop;
        public string CpuName;
        public int? CpuCores, CpuThreads, CpuMHz, CpuLoad;
        public double? TempC;
        public double? RamTotalGB, RamVisibleGB;
        public int? RamUsedPct, RamSlots;
        public List<RamModule> Ram = new List<RamModule>();
        public List<DiskInfo> Disks = new List<DiskInfo>();
        /// <summary>
        /// A plain count that starts at 0, so unlike the nullable fields it cannot show that the
        /// count went unread.
        /// </summary>
        public int SmartPredictFail;
        public List<VolumeInfo> Volumes = new List<VolumeInfo>();
        public List<GpuInfo> Gpus = new List<GpuInfo>();
        /// <summary>Null when the PC has no battery.</summary>
        public BatteryInfo Battery;
        /// <summary>
        /// Counts over the last 30 days.
        /// </summary>
        public int? Bsod30, PowerLoss30;
        public List<string> DeviceErrors = new List<string>();
        public int? StartupCount;
        /// <summary>
        /// Collects the names of values that could not be read, so the page can tell a missing
        /// reading from a normal one.
        /// </summary>
        public List<string> Unread = new List<string>();
    }

    public class RamModule
    {
        public string Slot, Type, Maker, Part;
        public double GB;
        public int? MHz;
    }

    public class DiskInfo
    {
        public string Model, Media, Bus;
        public double SizeGB;
        /// <summary>Windows' health status: 0 healthy, 1 warning, 2 unhealthy.</summary>
        public int? HealthCode;
        public int? TempC, TempMaxC, WearPct;
        public long? PowerOnHours, ReadErrors, WriteErrors;
        /// <summary>True when the reliability counters (wear, temperature, hours) were read.</summary>
        public bool ReliabilityRead;
        public bool IsSystem;
    }

    public class VolumeInfo
    {
        public string Drive;
        public double SizeGB, FreeGB;
        public bool IsSystem;
    }

    public class GpuInfo
    {
        public string Name, Driver;
        public double? VramGB;
        public DateTime? DriverDate;
    }

    public class BatteryInfo
    {
        public int? HealthPct, Cycles, ChargePct;
        public long? DesignMWh, FullMWh;
    }

    /// <summary>
    /// Each test slot is null until that test has run in this session; Disks holds one entry per
    /// disk and mode.
    /// </summary>
    public class TestResults
    {
        public CpuResult Cpu;
        public GpuResult Gpu;
        public MemResult Mem;
        public List<DiskResult> Disks = new List<DiskResult>();
        public NetResult Net;
        public List<string> Symptoms = new List<string>();

        /// <summary>
        /// Symptoms is not checked, so a session with only symptoms entered still counts as having
        /// no results.
        /// </summary>
        public bool Any { get { return Cpu != null || Gpu != null || Mem != null || Disks.Count > 0 || Net != null; } }

        /// <summary>Keeps one result per disk and mode; a newer run replaces the earlier one.</summary>
        public void SetDisk(DiskResult r)
        {
            // Only an entry with both the same disk index and the same mode is replaced, so one
            // disk can hold a "sample", a "full" and a "speed" result side by side; running
            // "sample" twice still leaves three entries.
            Disks.RemoveAll(delegate(DiskResult x) { return x.Index == r.Index && x.Mode == r.Mode; });
            Disks.Add(r);
        }

        /// <summary>
        /// Turns a result's Stop code into the sentence the page shows: finished, stopped by the
        /// user, stopped automatically because the temperature was high, or stopped by an error.
        /// </summary>
        public static string StopText(string stop)
        {
            // A null or unknown code, such as a test still running, falls to default and gives an
            // empty string.
            switch (stop)
            {
                case "done": return "끝까지 완료";
                case "user": return "중간에 멈춤";
                case "heat": return "온도가 높아 자동으로 멈춤";
                case "error": return "문제가 생겨 멈춤";
                default: return "";
            }
        }
    }

    public class CpuResult
    {
        public int? ScoreSingle, ScoreMulti;
        public int Threads;
        public long Errors;
        public string Stop;
        public int Seconds;
        public double? MaxTemp, MinClock, BaseClock, MaxLoad, StartTemp;
        public bool ClockDrop;
    }

    public class GpuResult
    {
        public double AvgFps, MinFps;
        public int Seconds, Level;
        public double? MaxTemp, MaxLoad;
        public string Renderer, Stop;
    }

    public class MemResult
    {
        public int MB, PassesDone;
        public long Errors;
        public double? WriteMBs, ReadMBs;
        public string Stop;
    }

    public class DiskResult
    {
        public int Index;
        public string Model, Media, Mode;
        public double? SeqMBs, Iops, LatMs;
        /// <summary>
        /// In an error-free run, Good, Fair, Slow and VerySlow add up to Cells; in a run where
        /// every read fails, Errors equals Cells.
        /// </summary>
        public int Cells, Good, Fair, Slow, VerySlow, Errors;
        public double CheckedGB;
        /// <summary>
        /// One of "done", "user", "heat" or "error", the codes StopText knows.
        /// </summary>
        public string Stop;
        public int Seconds;
    }

    public class NetResult
    {
        public double? Down, Up, Ping, Jitter;
        public string Server, Stop;
    }
}
