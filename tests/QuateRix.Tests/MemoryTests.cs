/*
 * Checks the memory figures that MemInfo reports against /proc/meminfo, and runs the memory test
 * through the bridge until it finishes two passes. It also checks that the Windows memory
 * diagnosis asks before it starts, and that canceling a MemTest run stops it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using QuateRix;
using Xunit;

public class MemoryTests
{
    [Fact]
    public void MemInfoGivesThisMachinesMemoryAndTwoPassesFindNoErrors()
    {
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            var info = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(b.MemInfo());
            // The first line of /proc/meminfo is the total in kB; dividing by 1024 gives the MB
            // that "total" must equal.
            long kb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.Equal(kb / 1024, System.Convert.ToInt64(info["total"]));
            Assert.True(System.Convert.ToInt64(info["free"]) > 256);
            // The largest size the test offers stays about 1 GB below the free memory, within 64
            // MB either way.
            Assert.InRange(System.Convert.ToInt64(info["free"]) - System.Convert.ToInt64(info["max"]), 960, 1088);

            b.MemStart(256, 2);
            var r = Host.Wait(delegate { return Host.Field<TestResults>(f, "tests").Mem; }, 120);
            Assert.Equal(2, r.PassesDone);
            Assert.Equal(0, r.Errors);
            Assert.Equal("done", r.Stop);
            Assert.True(r.WriteMBs > 0 && r.ReadMBs > 0);
        }
        finally { f.Close(); }
    }

    [Fact]
    public void WindowsMemoryDiagnosisAsksFirst()
    {
        var f = Host.Open(true);
        try
        {
            // The question is closed unanswered, so nothing is started and no second box follows.
            var shown = Host.MessageTexts(new MainForm.Bridge(f).MdSched);
            Assert.StartsWith("윈도우 메모리 진단을 열까요?", shown.Single());
        }
        finally { f.Close(); }
    }

    [Fact]
    public void CancelEndsTheRunWithUser()
    {
        var t = new MemTest();
        // Cancel is called from the first progress report, so the run stops long before its eighth
        // pass.
        var r = t.Run(1024, 8, delegate { t.Cancel(); });
        Assert.Equal("user", r.Stop);
        Assert.True(r.PassesDone < 8);
    }
}
