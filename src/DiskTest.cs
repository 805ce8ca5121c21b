/*
 * Lists physical drives through WMI and measures them with raw, unbuffered reads that never write.
 * List merges three queries: media type from the storage namespace, the disks that hold the system
 * drive letter, and the index, model, size and interface from Win32_DiskDrive. Run opens a drive
 * by index and derives a usable length in whole megabytes. It passes the open handle and its
 * single 4 MB buffer to Speed or to Surface. Both measure through Raw.Read, which times one seek
 * plus one read. They report progress as dictionaries through the tick callback and check cancel
 * between reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Linq;

namespace QuateRix
{
    /// <summary>
    /// One physical disk as List builds it; Index is the number Run uses to open the disk for raw
    /// reading.
    /// </summary>
    public class DiskDrive
    {
        public int Index;
        public string Model;
        public string Media;   // SSD or HDD
        public string Bus;     // NVMe, SATA, USB ...
        /// <summary>
        /// Decimal gigabytes, the byte size divided by 1e9; Run multiplies it back as the fallback
        /// length when the device gives no length.
        /// </summary>
        public double SizeGB;
        public bool IsSystem;  // holds Windows
    }

    /// <summary>
    /// Direct disk reads, bypassing Windows cache, against the whole drive from byte 0.
    /// Nothing is written, so a test pass destroys nothing.
    ///
    /// Modes:
    ///   speed     sequential read speed at three points, then random 4 KB reads
    ///   full      reads every section of the drive, one grid cell per section
    ///   otherwise reads the first 4 MB of each section (fast overview)
    ///
    /// A section is graded by its slowest read.
    /// </summary>
    public sealed class DiskTest
    {
        /// <summary>
        /// Number of sections a surface pass divides the drive into, each graded once.
        /// </summary>
        public const int Cells = 400;      // grid cells in the UI
        const long MB = 1024 * 1024;

        /// <summary>
        /// Checked between reads, so a stop takes effect once the current read returns.
        /// </summary>
        volatile bool cancel;
        public bool Running { get; private set; }
        public void Cancel() { cancel = true; }

        /// <summary>Grade one read by its time in ms.</summary>
        public static int Grade(double ms)
        {
            // Grades run from 0 to 3 and match the Good, Fair, Slow and VerySlow counters Surface
            // fills, e.g. a 1 MB read taking 60 ms grades 1. Surface adds grade 4 for a failed
            // read.
            if (ms <= 25) return 0;
            if (ms <= 80) return 1;
            if (ms <= 200) return 2;
            return 3;   // VerySlow
        }

        // ---- enumeration ----

        public static List<DiskDrive> List(PcReport report)
        {
            var list = new List<DiskDrive>();

            // media type per physical disk (SSD / HDD), if the query is allowed
            var media = new Dictionary<string, string>();
            foreach (var o in Collector.Wmi(@"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk", 10))
            {
                var id = Collector.S(o, "DeviceId"); var m = Collector.L(o, "MediaType");
                // MediaType 4 maps to SSD and 3 to HDD, and any other value stores null; keys are
                // DeviceId strings, later matched against the Win32 disk index written as text.
                if (id != null) media[id] = m == 4 ? "SSD" : (m == 3 ? "HDD" : null);
            }

            // which disks hold the system drive
            var sysDisks = new HashSet<int>();
            try
            {
                // Normalised to a letter and colon with no trailing backslash so it compares
                // directly with a partition letter plus colon.
                string sysdrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
                foreach (var o in Collector.Wmi(@"root\Microsoft\Windows\Storage",
                    "SELECT DiskNumber, DriveLetter FROM MSFT_Partition", 10))
                {
                    var letter = Collector.P(o, "DriveLetter");
                    // Partitions with no letter, either missing or a zero character, are skipped.
                    if (letter == null || Convert.ToChar(letter) == '\0') continue;
                    // A missing DiskNumber is recorded as -1, which matches no disk index.
                    if ((Convert.ToChar(letter) + ":").Equals(sysdrive, StringComparison.OrdinalIgnoreCase))
                        sysDisks.Add((int)(Collector.L(o, "DiskNumber") ?? -1));
                }
            }
            catch { }

            foreach (var o in Collector.Wmi(@"root\cimv2",
                "SELECT Index, Model, Size, InterfaceType FROM Win32_DiskDrive", 10))
            {
                var idx = Collector.L(o, "Index");
                var size = Collector.L(o, "Size");
                // Disks with no index or with a size of zero or less are left out of the list.
                if (idx == null || size == null || size <= 0) continue;
                // A disk with no match from the storage query keeps Media null.
                string med; media.TryGetValue(idx.Value.ToString(), out med);
                list.Add(new DiskDrive
                {
                    Index = (int)idx.Value,
                    Model = Collector.S(o, "Model") ?? ("디스크 " + idx),
                    Media = med,
                    Bus = Collector.S(o, "InterfaceType"),
                    SizeGB = size.Value / 1e9,
                    IsSystem = sysDisks.Contains((int)idx.Value),
                });
            }
            return list.OrderBy(d => d.Index).ToList();
        }

        // ---- raw open ----

        const uint GENERIC_READ = 0x80000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2,
                   OPEN_EXISTING = 3, FILE_FLAG_NO_BUFFERING = 0x20000000;
        const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec,
            uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(SafeFileHandle h, IntPtr buf, int len, out int read, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long newPos, uint method);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inLen,
            out long outBuf, int outLen, out int ret, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualAlloc(IntPtr addr, UIntPtr size, uint type, uint protect);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool VirtualFree(IntPtr addr, UIntPtr size, uint type);

        /// <summary>
        /// Owns the open drive handle and the 4 MB read buffer from Open. Dispose releases both, so
        /// every use sits in a using block.
        /// </summary>
        sealed class Raw : IDisposable
        {
            public SafeFileHandle H;
            public IntPtr Buf;
            /// <summary>
            /// Drive length in bytes; it stays 0 when the length request fails, and Run then falls
            /// back to SizeGB.
            /// </summary>
            public long Length;

            public void Dispose()
            {
                try { H?.Dispose(); } catch { }
                if (Buf != IntPtr.Zero) VirtualFree(Buf, UIntPtr.Zero, 0x8000);
            }

            /// <summary>One read from a fixed offset. Returns elapsed ms, or -1 on error.</summary>
            public double Read(long offset, int len)
            {
                // Timing starts before the seek, so each result covers positioning as well as the
                // read, and a short read fails just like an error return.
                var sw = Stopwatch.StartNew();
                if (!SetFilePointerEx(H, offset, out _, 0)) return -1;
                int got;
                if (!ReadFile(H, Buf, len, out got, IntPtr.Zero) || got != len) return -1;
                return sw.Elapsed.TotalMilliseconds;
            }
        }

        static Raw Open(int index)
        {
            // Opened for reading only, with read and write sharing allowed so others can keep
            // using the disk. Unbuffered access skips the cache and needs sector-aligned offsets
            // and lengths, so callers read whole megabytes or 4 KB pages.
            var h = CreateFile(@"\\.\PhysicalDrive" + index, GENERIC_READ,
                FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_NO_BUFFERING, IntPtr.Zero);
            if (h.IsInvalid)
            {
                int e = Marshal.GetLastWin32Error();
                // Code 5 gets the message asking the user to restart with administrator rights;
                // every other code goes into a generic message. Run shows either message as it
                // stands.
                throw new System.ComponentModel.Win32Exception(e, e == 5
                    ? "관리자 권한이 있어야 디스크를 직접 읽을 수 있어요. '관리자 권한으로 다시 시작'을 눌러 주세요."
                    : "디스크를 열 수 없어요 (오류 " + e + ").");
            }
            var raw = new Raw { H = h };
            long len;
            int ret;
            // Asks the device for its length in bytes; on failure Length stays 0.
            if (DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, out len, 8, out ret, IntPtr.Zero))
                raw.Length = len;

            // VirtualAlloc returns page-aligned memory, as unbuffered reads need. One 4 MB buffer
            // serves every read, the largest being the 4 MB sequential reads.
            raw.Buf = VirtualAlloc(IntPtr.Zero, (UIntPtr)(4 * 1024 * 1024), 0x1000 | 0x2000, 0x04);
            // The handle that is already open is closed before the throw.
            if (raw.Buf == IntPtr.Zero) { raw.Dispose(); throw new OutOfMemoryException(); }
            return raw;
        }

        // ---- test runs ----

        /// <param name="mode">speed | full | any other value for the quick pass</param>
        public DiskResult Run(DiskDrive d, string mode, Action<Dictionary<string, object>> tick)
        {
            Running = true; cancel = false;
            var r = new DiskResult { Index = d.Index, Model = d.Model, Media = d.Media, Mode = mode };
            var sw = Stopwatch.StartNew();
            try
            {
                using (var raw = Open(d.Index))
                {
                    if (raw.Length <= 0) raw.Length = (long)(d.SizeGB * 1e9);
                    // Rounds down to whole megabytes and drops one more, keeping every offset
                    // aligned and reads short of the end, e.g. 500,107,862,016 bytes floors to
                    // 476,940 MB, leaving 476,939 MB usable.
                    long usable = (raw.Length / MB) * MB - MB;

                    if (mode == "speed") Speed(raw, usable, r, tick);
                    else Surface(raw, usable, mode == "full", r, tick);
                }
                // A cancel at any point, even during the last read, reports user instead of done.
                r.Stop = cancel ? "user" : "done";
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                r.Stop = "error";
                tick(new Dictionary<string, object> { ["state"] = "fail", ["message"] = e.Message });
            }
            catch (Exception)
            {
                r.Stop = "error";
                tick(new Dictionary<string, object>
                {
                    ["state"] = "fail",
                    ["message"] = "디스크를 읽는 중 문제가 생겼어요."
                });
            }
            finally
            {
                // Seconds covers the whole call, including opening the drive and any failure.
                r.Seconds = (int)sw.Elapsed.TotalSeconds;
                Running = false;
            }
            return r;
        }

        void Speed(Raw raw, long usable, DiskResult r, Action<Dictionary<string, object>> tick)
        {
            // sequential: three points on the disk, 2-second sample each
            long total = 0;
            double ms = 0;
            // Sample points are the start, the middle, and 2 GB before the usable end, clamped to
            // 0 on drives smaller than that.
            long[] starts = { 0, usable / 2, Math.Max(0, usable - 2 * 1024 * MB) };
            for (int i = 0; i < starts.Length && !cancel; i++)
            {
                long off = (starts[i] / MB) * MB;
                var samp = Stopwatch.StartNew();
                // Reads consecutive 4 MB blocks for up to two seconds per point, stopping early at
                // the usable end.
                while (samp.ElapsedMilliseconds < 2000 && !cancel && off + 4 * MB <= usable)
                {
                    double t = raw.Read(off, 4 * (int)MB);
                    // A failed read counts an error and moves past that block without adding time
                    // or bytes.
                    if (t < 0) { r.Errors++; off += 4 * MB; continue; }
                    ms += t; total += 4 * MB; off += 4 * MB;
                }
                // Cumulative over the points so far: megabytes divided by summed read seconds
                // only, e.g. 2000 MB in 4000 ms of reads gives 500.0.
                r.SeqMBs = ms > 0 ? Math.Round(total / 1048576.0 / (ms / 1000), 1) : (double?)null;
                // The sequential phase fills 0 to 50 percent, reporting 16, 33 and 50 after each
                // point.
                tick(new Dictionary<string, object>
                {
                    ["state"] = "speed", ["pct"] = (i + 1) * 50 / 3, ["seq"] = r.SeqMBs,
                });
            }

            // random 4 KB
            var rnd = new Random(1234);
            long pages = usable / 4096;
            int n = 0; double rms = 0;
            var rsw = Stopwatch.StartNew();
            while (rsw.ElapsedMilliseconds < 5000 && !cancel)
            {
                // A random page-aligned offset below the last page; the fixed seed gives the same
                // offsets on every run.
                long off = (long)(rnd.NextDouble() * (pages - 1)) * 4096;
                double t = raw.Read(off, 4096);
                if (t < 0) { r.Errors++; continue; }
                rms += t; n++;
                // Progress every 200 successful reads; pct adds one point per 100 ms, reaching 100
                // after the five-second window.
                if (n % 200 == 0)
                    tick(new Dictionary<string, object>
                    {
                        ["state"] = "speed", ["pct"] = 50 + (int)(rsw.ElapsedMilliseconds / 100),
                        ["seq"] = r.SeqMBs, ["iops"] = Math.Round(n * 1000.0 / Math.Max(1, rms)),
                    });
            }
            // LatMs is the mean read time and Iops divides reads by summed read time, e.g. 5000
            // reads in 2500 ms gives 2000; neither is set when no read succeeded.
            if (n > 0) { r.LatMs = Math.Round(rms / n, 2); r.Iops = Math.Round(n * 1000.0 / rms); }
            // Counts sequential bytes plus 4096 for each successful random read, in decimal GB.
            r.CheckedGB = Math.Round((total + n * 4096.0) / 1e9, 1);
            tick(new Dictionary<string, object>
            {
                ["state"] = "speed", ["pct"] = 100, ["seq"] = r.SeqMBs, ["iops"] = r.Iops, ["lat"] = r.LatMs,
            });
        }

        void Surface(Raw raw, long usable, bool full, DiskResult r, Action<Dictionary<string, object>> tick)
        {
            r.Cells = Cells;
            // quick mode reads only the first 4 MB of each section, so the grid still
            // spans the whole drive.
            long sec = usable / Cells / MB * MB;   // section size
            // Keeps at least one megabyte per section, e.g. 476,939 usable MB gives 1192 MB
            // sections.
            if (sec < MB) sec = MB;
            var pending = new List<int[]>();
            var flush = Stopwatch.StartNew();
            long total = 0;
            // Expected bytes for the pass, used for pct and eta: whole sections when full, 4 MB
            // per section otherwise.
            long est = full ? sec * Cells : Cells * 4 * MB;
            var run = Stopwatch.StartNew();

            for (int i = 0; i < Cells && !cancel; i++)
            {
                long start = (long)i * sec;
                // Quick mode reads at most the first 4 MB of each section.
                long span = full ? sec : Math.Min(sec, 4 * MB);
                int worst = 0; bool error = false;

                // a section is graded by its slowest read
                for (long off = start; off < start + span && !cancel; off += MB)
                {
                    double ms = raw.Read(off, (int)MB);
                    // Bytes count even for failed reads, so progress keeps advancing past bad
                    // areas.
                    total += MB;
                    if (ms < 0) error = true;
                    else worst = Math.Max(worst, Grade(ms));
                }
                // A cancel in the middle of a section drops that section instead of grading its
                // partial reads.
                if (cancel) break;

                // Any failed read makes the section grade 4, counted as an error whatever its
                // timings were.
                int grade = error ? 4 : worst;
                switch (grade)
                {
                    case 0: r.Good++; break;
                    case 1: r.Fair++; break;
                    case 2: r.Slow++; break;
                    case 3: r.VerySlow++; break;
                    default: r.Errors++; break;
                }
                // Each pending entry is a cell index and its grade, sent in the next batch.
                pending.Add(new[] { i, grade });

                // Sends at most about every 300 ms, and always after the last cell so the final
                // batch is not lost.
                if (flush.ElapsedMilliseconds > 300 || i == Cells - 1)
                {
                    // Average rate over the whole pass; eta is remaining expected megabytes over
                    // it, e.g. 100,000 MB left at 200 MB/s gives 500 seconds.
                    double mbs = run.Elapsed.TotalSeconds > 0 ? total / 1048576.0 / run.Elapsed.TotalSeconds : 0;
                    tick(new Dictionary<string, object>
                    {
                        ["state"] = "surface",
                        ["cells"] = pending.ToArray(),
                        ["pct"] = (int)(total * 100 / Math.Max(1, est)),
                        ["speed"] = Math.Round(mbs),
                        ["eta"] = mbs > 0 ? (int)((est - total) / 1048576.0 / mbs) : 0,
                        ["good"] = r.Good, ["fair"] = r.Fair, ["slow"] = r.Slow, ["veryslow"] = r.VerySlow,
                        ["errors"] = r.Errors,
                    });
                    // Cleared so each batch carries only cells not yet sent.
                    pending.Clear();
                    flush.Restart();
                }
            }

            // The final rate counts all time since the pass began, including time between reads.
            r.CheckedGB = Math.Round(total / 1e9, 1);
            if (run.Elapsed.TotalSeconds > 0)
                r.SeqMBs = Math.Round(total / 1048576.0 / run.Elapsed.TotalSeconds, 1);
        }
    }
}
