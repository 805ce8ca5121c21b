/*
 * Drives the real page end to end in headless Chromium and checks what the page did. The test
 * scans through a Bridge, records memory-test progress ticks, and precomputes the Bridge answers
 * the page needs. It injects these values and page.js into the HTML shell and serves the page on a
 * local HttpListener. It then parses the JSON that the page posts to /done, which holds the calls
 * it made and the values it read. The page's GpuDone payload is then fed back to the Bridge to
 * check the stored GPU result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using QuateRix;
using Xunit;

public class PageTests
{
    [Fact]
    public void PageSwitchesTabsShowsProgressAndTheThreeDTestEndsInGpuDone()
    {
        // The limit is raised to int.MaxValue so that large serialized answers and the posted page
        // state are not refused for size.
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // An identity transform keeps the sample data unchanged.
        Host.UseData(delegate(string j) { return j; });
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            // Besides returning the report, the scan fills the form's tests and findings fields,
            // which are read by reflection below.
            var report = Host.Scan(b, f);
            var tests = Host.Field<TestResults>(f, "tests");
            var ticks = new List<string>();
            // Every progress dictionary from the memory run is serialized in order. The page gets
            // them as memTicks.
            new MemTest().Run(256, 1, delegate(Dictionary<string, object> d) { ticks.Add(json.Serialize(d)); });
            // These results are computed here and embedded in the page as the answers object,
            // keyed by Bridge method name.
            var answers = new Dictionary<string, string>
            {
                { "MemInfo", b.MemInfo() }, { "Disks", b.Disks() },
                { "Diag", Html.DiagResult(report, Host.Field<List<Finding>>(f, "findings"), tests, null) },
            };
            // The script is placed just before </head>, so answers and memTicks are defined ahead
            // of page.js in the same block.
            string page = Html.Shell(true, false).Replace("</head>", "<script>var answers = " + json.Serialize(answers) + ", memTicks = " +
                json.Serialize(ticks) + ";\n" + File.ReadAllText(Path.Combine(Host.Root, "tests", "QuateRix.Tests", "page.js")) + "</script></head>");

            // Chromium returns the raw body posted to /done, which is parsed as a JSON object with
            // calls and observed values.
            var seen = (Dictionary<string, object>)json.DeserializeObject(Chromium(page));
            var calls = ((object[])seen["calls"]).Cast<string>().ToList();
            // Any recorded call that starts with "error" fails the test.
            Assert.DoesNotContain(calls, delegate(string c) { return c.StartsWith("error"); });
            Assert.Equal(new object[] { "pane on", "pane" }, (object[])seen["tabs"]);
            Assert.Equal(new object[] { "25%", "done", "now" }, new[] { seen["scanPct"], seen["step0"], seen["step1"] });
            Assert.Equal("원인 후보", seen["advice"]);
            // The page's Advise call must carry the first symptom key of the first
            // Advisor.Symptoms entry.
            Assert.Contains("Advise " + Advisor.Symptoms[0][0], calls);
            Assert.Equal(new object[] { "37%", "chip hot" }, new[] { seen["chipCpu"], seen["chipTemp"] });
            Assert.Equal(new object[] { "100%", "오류 없이 끝났어요." }, new[] { seen["memBar"], seen["memMsg"] });
            Assert.EndsWith("MB (1/1회)", (string)seen["memDone"]);
            Assert.True((int)seen["memOptions"] > 0 && (int)seen["disks"] == 2);
            Assert.Equal(new object[] { "한 코어 점수를 재는 중이에요…", "812" }, new[] { seen["cpuMsg"], seen["cpuSingle"] });
            Assert.Equal(new object[] { "512 MB/s", "msg bad", "표면 검사가 끝났어요." }, new[] { seen["diskSeq"], seen["diskSurface"], seen["diskEnd"] });
            Assert.Equal(new object[] { "12ms", "내려받는 속도를 재는 중이에요… 30%", "93.4 Mbps" }, new[] { seen["netPing"], seen["netMsg"], seen["netDown"] });
            Assert.Equal("저장하지 못했어요.", seen["saveMsg"]);
            Assert.Equal("msg bad", seen["gpuMsg"]);

            // The page's report goes to the Bridge as the page hands it on.
            b.GpuDone(calls.Single(delegate(string c) { return c.StartsWith("GpuDone "); }).Substring(8));
            Assert.Equal("heat", tests.Gpu.Stop);
            Assert.Equal(89, tests.Gpu.MaxTemp);
            Assert.Equal(1, tests.Gpu.Level);
            Assert.True(tests.Gpu.AvgFps > 0 && tests.Gpu.Seconds >= 2);
        }
        finally { f.Close(); }
    }

    /// <summary>Serves the page on 127.0.0.1 to headless Chromium and gives what it posts to /done.</summary>
    static string Chromium(string page)
    {
        // The port is also used in the profile folder name below.
        int port = Host.FreePort();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        // This stays null until a request to /done arrives. Both the server loop and Host.Wait
        // poll it.
        string done = null;
        new Thread(delegate()
        {
            while (done == null)
            {
                HttpListenerContext c;
                // GetContext throws once http.Close runs in the finally block, which ends the
                // thread.
                try { c = http.GetContext(); } catch (Exception) { return; }
                // The body is read for every request but kept only for /done.
                string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // A POST gets an empty reply, and any other request gets the page, whatever its
                // path.
                byte[] answer = Encoding.UTF8.GetBytes(c.Request.HttpMethod == "POST" ? "" : page);
                c.Response.ContentType = "text/html; charset=utf-8";
                c.Response.OutputStream.Write(answer, 0, answer.Length);
                c.Response.Close();
                if (c.Request.Url.AbsolutePath == "/done") done = body;
            }
        }) { IsBackground = true }.Start();
        string profile = Path.Combine(Path.GetTempPath(), "quaterix-chromium-" + port);
        var p = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --user-data-dir=" + profile +
            " http://127.0.0.1:" + port + "/") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Host.Wait polls until done is non-null and returns it. It throws TimeoutException if the
        // limit passes.
        try { return Host.Wait(delegate { return done; }, 60); }
        finally
        {
            // Closing the listener first unblocks GetContext. The browser is then killed and
            // waited on for up to 5000 ms, and its profile is deleted. Each step swallows its own
            // failure so the later steps still run.
            http.Close();
            try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
            try { Directory.Delete(profile, true); } catch (Exception) { }
        }
    }
}
