/*
 * Scores the processor by counting how many times worker threads finish one fixed, repeatable
 * calculation, and runs the same load as a timed stress test. Every worker repeats Work(0),
 * compares the result with a reference computed beforehand, and updates shared block and error
 * counters through Interlocked. Bench calls Rate with one thread and then with one thread per
 * logical processor. Stress keeps the same workers running and samples the shared Sensors reading
 * once a second. From each sample it updates peaks and clock-drop state on the result and reports
 * through the tick callback, until a cancel, the heat limit or the time limit stops it.
 * A Cancel during either Rate of Bench ends it as a user stop with no multi-core score.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace QuateRix
{
    /// <summary>
    /// CPU stress test.
    ///
    /// Scoring: workers run a fixed, integer-heavy block for a fixed time.
    /// Score = blocks per second, scaled x10.
    /// No learning or feedback -- it simply counts how much work is done.
    /// One core gives the single-core score, all cores give the multi-core score.
    ///
    /// Stress: same work all threads, for several minutes. Watches clock and temperature
    /// and stops at the heat limit.
    /// </summary>
    public sealed class CpuTest
    {
        public const double HeatLimit = 90;
        /// <summary>
        /// Loop iterations per Work call. One counted block is one call, so changing this value
        /// rescales every score.
        /// </summary>
        const int Block = 20000;

        readonly Sensors sensors;
        /// <summary>
        /// Stop flag set by Cancel from another thread and by Rate and Stress when their window
        /// ends; volatile so the worker loops see the change.
        /// </summary>
        volatile bool cancel;
        /// <summary>
        /// Set by Cancel alone, so Bench can tell a user stop from the window ends that also set
        /// cancel.
        /// </summary>
        volatile bool stopped;
        public bool Running { get; private set; }

        long blocks, errors;
        /// <summary>
        /// Result of Work(0) that every worker compares against, so it must be set before any
        /// worker thread starts.
        /// </summary>
        double reference;

        public CpuTest(Sensors s) { sensors = s; }

        public void Cancel() { cancel = true; stopped = true; }

        // Fixed floating point + integer mix. Same input must give the same result,
        // so a fault shows as an error rather than a faster score.
        static double Work(int seed)
        {
            // Only the low three bits of the seed matter; workers always pass 0, so x always
            // starts at exactly 1.0.
            double x = 1.0 + (seed & 7) * 1e-9;
            double acc = 0;
            ulong h = 1469598103934665603UL;
            for (int i = 0; i < Block; i++)
            {
                x = x * 1.0000001 + 0.0000001;
                acc += Math.Sqrt(x) * Math.Sin(i * 0.001) + Math.Log(x + i);
                h = (h ^ (ulong)i) * 0x100000001b3UL;
            }
            return acc + (h & 0xFFFF);
        }

        void Worker()
        {
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            while (!cancel)
            {
                double r = Work(0);
                // The exact comparison is deliberate: the same input on a correct core gives a
                // bit-identical result, so any difference counts as a calculation error.
                if (r != reference) Interlocked.Increment(ref errors);
                Interlocked.Increment(ref blocks);
            }
        }

        double Rate(int threads, int ms)
        {
            blocks = 0; errors = 0; cancel = false;
            var ts = Enumerable.Range(0, threads)
                .Select(_ => new Thread(Worker) { IsBackground = true }).ToList();
            ts.ForEach(t => t.Start());
            // Blocks finished in the first 600 ms are left out as warm-up by taking the b0
            // snapshot only after it.
            Thread.Sleep(600);
            long b0 = Interlocked.Read(ref blocks);
            int t0 = Environment.TickCount;
            Thread.Sleep(ms);
            long b1 = Interlocked.Read(ref blocks);
            int t1 = Environment.TickCount;
            cancel = true;
            ts.ForEach(t => t.Join(3000));
            // Blocks per second over the measured window, e.g. 1200 blocks in 4000 ms gives 300,
            // which Bench scales to a score of 3000; Max avoids dividing by a zero tick
            // difference.
            return (b1 - b0) * 1000.0 / Math.Max(1, t1 - t0);
        }

        public CpuResult Bench(Action<string, int> progress)
        {
            stopped = false; Running = true; cancel = false; blocks = 0; errors = 0;
            try
            {
                reference = Work(0);
                var r = new CpuResult { Threads = Environment.ProcessorCount };

                progress("한 코어 점수를 재는 중", 10);
                r.ScoreSingle = (int)Math.Round(Rate(1, 4000) * 10);
                if (stopped) { r.Stop = "user"; return r; }

                progress("여러 코어 점수를 재는 중", 55);
                r.ScoreMulti = (int)Math.Round(Rate(Environment.ProcessorCount, 4000) * 10);
                if (stopped) { r.ScoreMulti = null; r.Stop = "user"; return r; }
                // Only the multi-core errors remain here, because Rate clears the counter when it
                // starts.
                r.Errors = errors;
                r.Stop = "done";
                return r;
            }
            finally { Running = false; }
        }

        public CpuResult Stress(int seconds, CpuResult keep, Action<Dictionary<string, object>> tick)
        {
            Running = true; cancel = false; blocks = 0; errors = 0;
            // A passed-in result is reused, so its benchmark scores survive while the stress
            // fields are reset below.
            var r = keep ?? new CpuResult();
            r.Threads = Environment.ProcessorCount;
            r.Errors = 0;
            r.MaxTemp = null; r.MinClock = null; r.BaseClock = null; r.ClockDrop = false; r.MaxLoad = null;

            int total = seconds <= 0 ? 3600 : seconds; // 0 means no set length: run until the heat limit, at most an hour
            try
            {
                reference = Work(0);
                r.StartTemp = sensors.Last?.CpuTemp;

                var ts = Enumerable.Range(0, r.Threads)
                    .Select(_ => new Thread(Worker) { IsBackground = true }).ToList();
                ts.ForEach(t => t.Start());

                var t0 = DateTime.UtcNow;
                var clocks = new List<double>();
                long last = 0;
                double firstSpeed = 0;
                string stop = "done";

                while (true)
                {
                    Thread.Sleep(1000);
                    int elapsed = (int)(DateTime.UtcNow - t0).TotalSeconds;
                    var now = sensors.Last;

                    if (now?.CpuTemp != null) r.MaxTemp = Math.Max(r.MaxTemp ?? 0, now.CpuTemp.Value);
                    if (now?.Cpu != null) r.MaxLoad = Math.Max(r.MaxLoad ?? 0, now.Cpu.Value);

                    if (now?.Clock != null)
                    {
                        clocks.Add(now.Clock.Value);
                        // The base clock is the mean of samples two to six, leaving out the first
                        // sample.
                        if (clocks.Count == 6 && r.BaseClock == null) r.BaseClock = clocks.Skip(1).Average();
                        if (clocks.Count >= 10)
                        {
                            // From the tenth sample on, the mean of the last five samples smooths
                            // short dips; MinClock keeps the lowest such mean, and a mean under 75
                            // percent of the base, e.g. under 3000 with a base of 4000, sets
                            // ClockDrop.
                            double seen = clocks.Skip(clocks.Count - 5).Average();
                            r.MinClock = Math.Min(r.MinClock ?? seen, seen);
                            if (r.BaseClock > 0 && seen < r.BaseClock * 0.75) r.ClockDrop = true;
                        }
                    }

                    long nowBlocks = Interlocked.Read(ref blocks);
                    double persec = nowBlocks - last; last = nowBlocks;
                    // The rate at second three becomes the 100 percent reference for speed; before
                    // it is set, speed reports 100.
                    if (elapsed == 3) firstSpeed = persec;
                    r.Errors = Interlocked.Read(ref errors);
                    r.Seconds = elapsed;

                    // speed is the current rate as a percent of that reference, e.g. 950 blocks
                    // now against 1000 at second three gives 95; total is sent as 0 when no length
                    // was set.
                    tick(new Dictionary<string, object>
                    {
                        ["state"] = "run",
                        ["elapsed"] = elapsed,
                        ["total"] = seconds <= 0 ? 0 : total,
                        ["speed"] = firstSpeed > 0 ? Math.Round(persec * 100 / firstSpeed) : 100,
                        ["errors"] = r.Errors,
                        ["maxTemp"] = r.MaxTemp,
                        ["clockDrop"] = r.ClockDrop,
                    });

                    if (cancel) { stop = "user"; break; }
                    if (now?.CpuTemp != null && now.CpuTemp.Value >= HeatLimit) { stop = "heat"; break; }
                    if (elapsed >= total) break;
                }
                // Stops and joins the workers before returning, so no worker keeps incrementing
                // the counters of a finished run.
                cancel = true;
                ts.ForEach(t => t.Join(3000));
                r.Stop = stop;
                return r;
            }
            catch { r.Stop = "error"; return r; }
            finally { cancel = true; Running = false; }
        }
    }
}
