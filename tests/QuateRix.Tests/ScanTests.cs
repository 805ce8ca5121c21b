/*
 * Runs the collector against the sample data, both through a Bridge scan on a form and through
 * Collector.Run directly. The first test checks that the scanned values reach the rendered
 * diagnosis and the clipboard text. The second makes the event-log source fail and checks that
 * values needing administrator rights stay null until Run is called as admin.
 */
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using QuateRix;
using Xunit;

public class ScanTests
{
    [Fact]
    public void RescanShowsThePcsValuesAndCopyCarriesThem()
    {
        Host.UseData(delegate(string j) { return j; });
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            var r = Host.Scan(b, f);
            Assert.Equal("15U50N", r.PcModel);
            // An empty Unread list means every source was read from the sample data.
            Assert.Equal(new List<string>(), r.Unread);
            var findings = Evaluator.Evaluate(r);
            // Decoding turns entity-escaped text back into plain text for the Contains checks.
            string html = WebUtility.HtmlDecode(Html.DiagResult(r, findings, new TestResults(), null));
            Assert.Contains("15U50N", html);
            Assert.Contains("72% (새것 대비)", html);
            b.Copy();
            string text = Clipboard.GetText();
            Assert.Contains("블루스크린 (최근 30일): 1번", text);
            Assert.Contains("WDC WD10SPZX-22Z10T0", text);
        }
        finally { f.Close(); }
    }

    [Fact]
    public void FailedSourceGoesToUnreadAndAdminSourcesWaitForAdmin()
    {
        // Renaming the event-log class in the data makes that one source fail.
        Host.UseData(delegate(string j) { return j.Replace("\"Win32_NTLogEvent\"", "\"Gone\""); });
        var steps = new List<int>();
        // The progress callback collects each step index that Run reports.
        var r = Collector.Run(false, steps.Add);
        // All eight steps, 0 to 7, are reported in order even though one source failed.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, steps);
        Assert.Equal("15U50N", r.PcModel);
        // With the event log unread, the blue-screen count is null, not zero.
        Assert.Null(r.Bsod30);
        Assert.Contains("이벤트 기록", r.Unread);
        Assert.Contains(Evaluator.Evaluate(r), delegate(Finding x) { return x.Label == "읽지 못한 항목" && x.Value == "이벤트 기록"; });
        // The thermal zone and disk reliability counters are read as administrator only.
        Assert.Null(r.TempC);
        Assert.Null(r.Disks[0].TempC);
        // The same data read as administrator gives the first disk a temperature of 41.
        Assert.Equal(41, Collector.Run(true, delegate { }).Disks[0].TempC);
    }
}
