/*
 * Live readings for the page's chips and chart and for the CPU stress test. A background thread
 * takes one sample a second from Windows' own sources: CPU load and processor performance from
 * the WMI performance classes, the ACPI thermal zone through Collector, graphics engine load from
 * the GPU performance counters, the graphics temperature from nvidia-smi where an NVIDIA driver
 * installed it, and memory use from GlobalMemoryStatusEx. A source that fails leaves its value
 * null. Last holds the newest sample; Sample is raised for each one on the sampling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuateRix
{
    public class SensorSample
    {
        public double? Cpu, Clock, MaxClock, CpuTemp, Gpu, GpuTemp;
        public int? RamPct;
        public double? RamUsedGB, RamTotalGB;

        /// <summary>The keys the page's mon reads; a missing value stays null.</summary>
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "cpu", Cpu }, { "clock", Clock }, { "maxClock", MaxClock }, { "temp", CpuTemp },
                { "gpu", Gpu }, { "gpuTemp", GpuTemp }, { "ram", RamPct },
                { "ramUsed", RamUsedGB.HasValue ? (object)Math.Round(RamUsedGB.Value, 1) : null },
                { "ramTotal", RamTotalGB.HasValue ? (object)Math.Round(RamTotalGB.Value, 1) : null }
            };
        }
    }

    public sealed class Sensors : IDisposable
    {
        const string Cimv2 = @"root\cimv2";

        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

        volatile bool stop;
        Thread thread;
        double? maxClock;
        /// <summary>Set once nvidia-smi could not be started, so it is not tried every second.</summary>
        bool noSmi;

        public SensorSample Last { get; private set; }
        public event Action<SensorSample> Sample;

        /// <summary>Free physical memory in bytes; total gets the installed amount. Both 0 on failure.</summary>
        public static ulong AvailablePhys(out ulong total)
        {
            var m = new MEMORYSTATUSEX();
            try
            {
                if (GlobalMemoryStatusEx(m)) { total = m.ullTotalPhys; return m.ullAvailPhys; }
            }
            catch { }
            total = 0;
            return 0;
        }

        public void Start()
        {
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "Sensors" };
            thread.Start();
        }

        public void Dispose() { stop = true; }

        void Loop()
        {
            while (!stop)
            {
                var t0 = Environment.TickCount;
                SensorSample s = Read();
                Last = s;
                var h = Sample;
                if (h != null && !stop) try { h(s); } catch { }
                int wait = 1000 - (Environment.TickCount - t0);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        SensorSample Read()
        {
            var s = new SensorSample();
            Try(delegate
            {
                var p = Collector.Wmi(Cimv2, "SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name = '_Total'", 5).FirstOrDefault();
                if (p != null) s.Cpu = Collector.L(p, "PercentProcessorTime");
            });
            Try(delegate
            {
                var cpu = Collector.Wmi(Cimv2, "SELECT CurrentClockSpeed, MaxClockSpeed FROM Win32_Processor", 5).FirstOrDefault();
                if (cpu != null) maxClock = maxClock ?? Collector.L(cpu, "MaxClockSpeed");
                s.MaxClock = maxClock;
                // Win32_Processor keeps the rated clock; the performance percent follows turbo and
                // throttling, so it is preferred where Windows has it.
                var perf = Collector.Wmi(Cimv2, "SELECT PercentProcessorPerformance FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name = '_Total'", 5).FirstOrDefault();
                long? pct = perf == null ? null : Collector.L(perf, "PercentProcessorPerformance");
                if (pct > 0 && maxClock > 0) s.Clock = Math.Round(maxClock.Value * pct.Value / 100.0);
                else if (cpu != null) s.Clock = Collector.L(cpu, "CurrentClockSpeed");
            });
            Try(delegate { s.CpuTemp = Collector.ThermalC(); });
            Try(delegate
            {
                // The busiest 3D engine of all adapters is the graphics load.
                var eng = Collector.Wmi(Cimv2, "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine", 5)
                    .Where(delegate(ManagementBaseObject o) { return (Collector.S(o, "Name") ?? "").EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase); })
                    .Select(delegate(ManagementBaseObject o) { return Collector.L(o, "UtilizationPercentage"); })
                    .Where(delegate(long? v) { return v.HasValue; }).ToList();
                if (eng.Count > 0) s.Gpu = Math.Min(100, eng.Max().Value);
            });
            Try(delegate { s.GpuTemp = NvidiaTemp(); });
            Try(delegate
            {
                var m = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(m) && m.ullTotalPhys > 0)
                {
                    s.RamPct = (int)m.dwMemoryLoad;
                    s.RamTotalGB = m.ullTotalPhys / 1073741824.0;
                    s.RamUsedGB = (m.ullTotalPhys - m.ullAvailPhys) / 1073741824.0;
                }
            });
            return s;
        }

        double? NvidiaTemp()
        {
            if (noSmi) return null;
            try
            {
                var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=temperature.gpu --format=csv,noheader,nounits")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    string line = p.StandardOutput.ReadLine();
                    p.WaitForExit(2000);
                    double t;
                    if (line != null && double.TryParse(line.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out t)) return t;
                }
            }
            catch { noSmi = true; }
            return null;
        }

        static void Try(Action a) { try { a(); } catch { } }
    }
}
