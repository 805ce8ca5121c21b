/*
 * Runs the network speed test against the local stub server and checks that the diagnosis page
 * shows its internet-speed row. It also checks that an unreachable speed-test address ends the run
 * in "error" with nothing measured, and that canceling during the download phase ends it in
 * "user".
 */
using System;
using System.Collections.Generic;
using System.Net;
using QuateRix;
using Xunit;

public class NetTests
{
    [Fact]
    public void NetStartMeasuresAndTheDiagnosisShowsTheInternetRow()
    {
        Host.Server();
        Host.UseData(delegate(string j) { return j; });
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            var report = Host.Scan(b, f);
            b.NetStart();
            var tests = Host.Field<TestResults>(f, "tests");
            var r = Host.Wait(delegate { return tests.Net; }, 60);
            Assert.Equal("done", r.Stop);
            Assert.True(r.Down > 0 && r.Up > 0 && r.Ping > 0);
            Assert.Equal("127.0.0.1", r.Server);
            // Html.DiagResult builds the page from the scan report, the findings and the test
            // results.
            Assert.Contains("인터넷 속도", WebUtility.HtmlDecode(Html.DiagResult(report, Host.Field<List<Finding>>(f, "findings"), tests, null)));
        }
        finally { f.Close(); }
    }

    [Fact]
    public void ClosedPortEndsInErrorAndCancelEndsWithUser()
    {
        Host.Server();
        string speed = Environment.GetEnvironmentVariable("QUATERIX_SPEEDTEST");
        try
        {
            // Nothing listens on port 9 here, so the first request fails.
            Environment.SetEnvironmentVariable("QUATERIX_SPEEDTEST", "http://127.0.0.1:9/speed/");
            var closed = new NetTest().Run(delegate { });
            Assert.Equal("error", closed.Stop);
            Assert.Null(closed.Down);
            Assert.Null(closed.Ping);
        }
        finally { Environment.SetEnvironmentVariable("QUATERIX_SPEEDTEST", speed); }

        var t = new NetTest();
        // Cancel comes when the download phase starts, after ping has been measured, so the upload
        // is never measured.
        var r = t.Run(delegate(Dictionary<string, object> d) { if ((string)d["state"] == "down") t.Cancel(); });
        Assert.Equal("user", r.Stop);
        Assert.NotNull(r.Ping);
        Assert.Null(r.Up);
    }
}
