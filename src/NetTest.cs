/*
 * Internet speed test against the speed-test server, about 25 seconds in all: ten small requests
 * for the response time (ping) and its jitter, then ten seconds of downloads and ten of uploads,
 * four connections at a time, reported in Mbps. The server answers GET ping with a few bytes,
 * GET down?bytes=N with N bytes and POST up by reading the body. Its address is the setting
 * QUATERIX_SPEEDTEST (an environment variable), defaulting to the product's own server.
 * Progress goes to the tick callback for the page's onNet; Cancel stops at the next read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace QuateRix
{
    public sealed class NetTest
    {
        const int Streams = 4, PhaseMs = 10000, Chunk = 64 * 1024;

        static string Address
        {
            get { return Environment.GetEnvironmentVariable("QUATERIX_SPEEDTEST") ?? "https://dorratro.example/speed/"; }
        }

        volatile bool cancel;
        public bool Running { get; private set; }
        public void Cancel() { cancel = true; }

        public NetResult Run(Action<Dictionary<string, object>> tick)
        {
            Running = true; cancel = false;
            string baseUrl = Address.EndsWith("/") ? Address : Address + "/";
            var r = new NetResult();
            try
            {
                r.Server = new Uri(baseUrl).Host;
                ServicePointManager.FindServicePoint(new Uri(baseUrl)).ConnectionLimit = Streams * 2;

                var pings = new List<double>();
                for (int i = 0; i < 10 && !cancel; i++)
                {
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        var req = Request(baseUrl + "ping?n=" + i, "GET");
                        using (var res = req.GetResponse()) using (var s = res.GetResponseStream()) s.CopyTo(Stream.Null);
                        pings.Add(sw.Elapsed.TotalMilliseconds);
                    }
                    catch (WebException) { }
                    tick(new Dictionary<string, object> { ["state"] = "ping", ["pct"] = i + 1 });
                }
                if (pings.Count > 0)
                {
                    // The first request also opens the connection, so the fastest answers count.
                    var best = pings.OrderBy(delegate(double x) { return x; }).Take(Math.Max(1, pings.Count / 2)).ToList();
                    r.Ping = Math.Round(best.Average(), 1);
                    r.Jitter = pings.Count > 1 ? Math.Round(Enumerable.Range(1, pings.Count - 1).Average(delegate(int i) { return Math.Abs(pings[i] - pings[i - 1]); }), 1) : 0;
                }
                tick(new Dictionary<string, object> { ["state"] = "ping", ["pct"] = 10, ["ping"] = r.Ping, ["jitter"] = r.Jitter });
                if (cancel) { r.Stop = "user"; return r; }
                // No answer at all: the server cannot be reached, so there is nothing to measure.
                if (pings.Count == 0) { r.Stop = "error"; return r; }

                r.Down = Phase("down", 10, r, tick, delegate(Func<bool> going, Action<int> count)
                {
                    var req = Request(baseUrl + "down?bytes=" + (25 * 1024 * 1024), "GET");
                    using (var res = req.GetResponse())
                    using (var s = res.GetResponseStream())
                    {
                        var buf = new byte[Chunk];
                        int n;
                        while (going() && (n = s.Read(buf, 0, buf.Length)) > 0) count(n);
                        if (going()) return;
                        req.Abort();
                    }
                });
                if (cancel) { r.Stop = "user"; return r; }

                r.Up = Phase("up", 55, r, tick, delegate(Func<bool> going, Action<int> count)
                {
                    var req = Request(baseUrl + "up", "POST");
                    const int size = 4 * 1024 * 1024;
                    req.ContentType = "application/octet-stream";
                    req.ContentLength = size;
                    req.AllowWriteStreamBuffering = false;
                    var buf = new byte[Chunk];
                    new Random(7).NextBytes(buf);
                    using (var s = req.GetRequestStream())
                        for (int sent = 0; sent < size; sent += Chunk)
                        {
                            if (!going()) { req.Abort(); return; }
                            s.Write(buf, 0, Chunk);
                            count(Chunk);
                        }
                    using (var res = req.GetResponse()) { }
                });
                tick(new Dictionary<string, object> { ["state"] = "up", ["mbps"] = r.Up ?? 0, ["pct"] = 100, ["up"] = r.Up, ["down"] = r.Down, ["server"] = r.Server });
                r.Stop = cancel ? "user" : r.Down == null ? "error" : "done";
                return r;
            }
            catch (Exception) { r.Stop = cancel ? "user" : "error"; return r; }
            finally { Running = false; }
        }

        static HttpWebRequest Request(string url, string method)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.UserAgent = "QuateRix/2.0.0";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            return req;
        }

        /// <summary>
        /// Runs one transfer direction on four connections for ten seconds, each connection
        /// repeating its transfer; gives the Mbps, or null when no byte moved.
        /// </summary>
        double? Phase(string state, int pct0, NetResult r, Action<Dictionary<string, object>> tick, Action<Func<bool>, Action<int>> transfer)
        {
            long bytes = 0;
            var sw = Stopwatch.StartNew();
            Func<bool> going = delegate { return !cancel && sw.ElapsedMilliseconds < PhaseMs; };
            Action<int> count = delegate(int n) { Interlocked.Add(ref bytes, n); };
            var threads = Enumerable.Range(0, Streams).Select(delegate(int i)
            {
                return new Thread(delegate()
                {
                    while (going())
                        try { transfer(going, count); }
                        catch (Exception) { if (going()) Thread.Sleep(200); }
                }) { IsBackground = true };
            }).ToList();
            threads.ForEach(delegate(Thread t) { t.Start(); });
            long last = 0; double lastMs = 0;
            while (threads.Any(delegate(Thread t) { return t.IsAlive; }))
            {
                Thread.Sleep(500);
                long now = Interlocked.Read(ref bytes); double ms = sw.Elapsed.TotalMilliseconds;
                double mbps = (now - last) * 8 / 1e6 / Math.Max(0.001, (ms - lastMs) / 1000);
                last = now; lastMs = ms;
                tick(new Dictionary<string, object>
                {
                    ["state"] = state, ["mbps"] = Math.Round(mbps, 1),
                    ["pct"] = pct0 + (int)Math.Min(45, ms * 45 / PhaseMs),
                    ["ping"] = r.Ping, ["jitter"] = r.Jitter, ["down"] = r.Down, ["server"] = r.Server,
                });
            }
            long total = Interlocked.Read(ref bytes);
            double secs = Math.Min(sw.Elapsed.TotalMilliseconds, PhaseMs) / 1000;
            return total > 0 ? Math.Round(total * 8 / 1e6 / secs, 1) : (double?)null;
        }
    }
}
