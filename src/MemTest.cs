/*
 * Memory test in free memory. Run borrows the requested megabytes as 64 MB blocks, then for each
 * pass writes three patterns over all of it (alternating bits, their complement, and a value
 * derived from each word's position) and reads every word back, counting the words that differ.
 * Memory other programs use is never touched. Progress goes to the tick callback at most about
 * every 300 ms; Cancel stops between blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuateRix
{
    public sealed class MemTest
    {
        /// <summary>Left free for Windows and the other programs, in MB.</summary>
        const int ReserveMB = 1024;
        const int BlockMB = 64;
        const int Words = BlockMB * 1024 * 1024 / 8;

        volatile bool cancel;
        public bool Running { get; private set; }
        public void Cancel() { cancel = true; }

        /// <summary>The largest size a run may take: free memory less the reserve, never below 0.</summary>
        public static int MaxMB()
        {
            ulong total;
            long free = (long)(Sensors.AvailablePhys(out total) / 1048576UL);
            return (int)Math.Max(0, Math.Min(int.MaxValue, free - ReserveMB));
        }

        static ulong Pattern(int kind, int block, int i)
        {
            switch (kind)
            {
                case 0: return 0x5555555555555555UL;
                case 1: return 0xAAAAAAAAAAAAAAAAUL;
                default:
                    // Each word gets its own value, so a word written to the wrong address shows.
                    ulong a = ((ulong)block << 32) | (uint)i;
                    return (a * 0x9E3779B97F4A7C15UL) ^ (a >> 7);
            }
        }

        public MemResult Run(int mb, int passes, Action<Dictionary<string, object>> tick)
        {
            Running = true; cancel = false;
            var r = new MemResult { MB = mb };
            var blocks = new List<ulong[]>();
            try
            {
                try
                {
                    for (int b = 0; b < (mb + BlockMB - 1) / BlockMB && !cancel; b++)
                        blocks.Add(new ulong[Math.Min(Words, (mb - b * BlockMB) * 1024 * 1024 / 8)]);
                }
                catch (OutOfMemoryException) { blocks.Clear(); r.Stop = "error"; return r; }

                long done = 0, all = (long)mb * passes * 3 * 2;
                double writeMB = 0, writeMs = 0, readMB = 0, readMs = 0;
                var flush = Stopwatch.StartNew();
                for (int p = 0; p < passes && !cancel; p++)
                {
                    for (int kind = 0; kind < 3 && !cancel; kind++)
                    {
                        for (int b = 0; b < blocks.Count && !cancel; b++)
                        {
                            var w = blocks[b];
                            var sw = Stopwatch.StartNew();
                            for (int i = 0; i < w.Length; i++) w[i] = Pattern(kind, b, i);
                            writeMs += sw.Elapsed.TotalMilliseconds; writeMB += w.Length / 131072.0; done += w.Length / 131072;
                        }
                        for (int b = 0; b < blocks.Count && !cancel; b++)
                        {
                            var w = blocks[b];
                            var sw = Stopwatch.StartNew();
                            long bad = 0;
                            for (int i = 0; i < w.Length; i++) if (w[i] != Pattern(kind, b, i)) bad++;
                            readMs += sw.Elapsed.TotalMilliseconds; readMB += w.Length / 131072.0; done += w.Length / 131072;
                            r.Errors += bad;
                            if (flush.ElapsedMilliseconds > 300)
                            {
                                Tick(tick, r, p, passes, done, all, writeMB, writeMs, readMB, readMs);
                                flush.Restart();
                            }
                        }
                    }
                    if (!cancel) r.PassesDone = p + 1;
                }
                r.WriteMBs = writeMs > 0 ? Math.Round(writeMB / (writeMs / 1000)) : (double?)null;
                r.ReadMBs = readMs > 0 ? Math.Round(readMB / (readMs / 1000)) : (double?)null;
                Tick(tick, r, r.PassesDone, passes, done, all, writeMB, writeMs, readMB, readMs);
                r.Stop = cancel ? "user" : "done";
                return r;
            }
            finally
            {
                blocks.Clear();
                GC.Collect();
                Running = false;
            }
        }

        static void Tick(Action<Dictionary<string, object>> tick, MemResult r, int pass, int passes, long done, long all,
            double writeMB, double writeMs, double readMB, double readMs)
        {
            tick(new Dictionary<string, object>
            {
                ["state"] = "run",
                ["pct"] = (int)(done * 100 / Math.Max(1, all)),
                ["pass"] = Math.Min(pass + 1, passes), ["passes"] = passes,
                ["done"] = done / 2, ["errors"] = r.Errors,
                ["write"] = writeMs > 0 ? (object)Math.Round(writeMB / (writeMs / 1000)) : null,
                ["read"] = readMs > 0 ? (object)Math.Round(readMB / (readMs / 1000)) : null,
            });
        }
    }
}
