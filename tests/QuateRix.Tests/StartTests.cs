/*
 * Exercises the CPU bench and stress test, the advice request and the elevation guard through a
 * Bridge on an open form. The tests poll form fields by reflection with Host.Wait, which throws
 * TimeoutException when its limit passes. The CPU test runs a fixed sequence: a cancelled bench, a
 * full bench, then a stress run stopped by the user, with each step relying on the state the
 * previous one left.
 */
using System.Collections.Generic;
using QuateRix;
using Xunit;

public class StartTests
{
    [Fact]
    public void CpuScoreIsStoredAndShownAndStressKeepsItTillTheUserStops()
    {
        Host.UseData(delegate(string j) { return j; });
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            var tests = Host.Field<TestResults>(f, "tests");
            // A stop while the one-core score is measured ends the bench with no score stored.
            var cpuTest = Host.Field<CpuTest>(f, "cpu");
            b.CpuBench();
            // This waits until the test reports Running, so the stop below lands mid-bench.
            Host.Wait(delegate { return cpuTest.Running ? cpuTest : null; }, 30);
            b.CpuStop();
            Host.Wait(delegate { return cpuTest.Running ? null : cpuTest; }, 30);
            // tests.Cpu stays null for a full second, which shows that the cancelled bench stored
            // nothing.
            Assert.Throws<System.TimeoutException>(delegate { Host.Wait(delegate { return tests.Cpu; }, 1); });

            b.CpuBench();
            var cpu = Host.Wait(delegate { return tests.Cpu; }, 60);
            Assert.True(cpu.ScoreSingle > 0);
            Assert.True(cpu.ScoreMulti > 0);
            Assert.Equal("done", cpu.Stop);
            // The first row from TestRows is the CPU row and shows the single-core score.
            Assert.Contains("점수 한 코어 " + cpu.ScoreSingle, Html.TestRows(tests)[0].Value);

            int? single = cpu.ScoreSingle;
            b.CpuStart(60);
            // The stress run is stopped only after a maximum temperature has been recorded.
            Host.Wait(delegate { return tests.Cpu.MaxTemp != null ? tests.Cpu : null; }, 30);
            b.CpuStop();
            Host.Wait(delegate { return tests.Cpu.Stop == "user" ? tests.Cpu : null; }, 30);
            // The bench's single-core score survives the later stress run.
            Assert.Equal(single, tests.Cpu.ScoreSingle);
            Assert.Equal(0, tests.Cpu.Errors);
            // Fewer than 30 seconds against the 60 passed to CpuStart shows the user stop cut the
            // run short.
            Assert.True(tests.Cpu.Seconds < 30);
            // 3282 tenths of a kelvin in the sample data are 55°C.
            var row = Html.TestRows(tests)[0];
            Assert.Contains("점수 한 코어 " + single, row.Value);
            Assert.Equal("중간에 멈춤 · 최고 55°C", row.Detail);
        }
        finally { f.Close(); }
    }

    [Fact]
    public void StressStopsAtTheHeatLimitOfTheThermalZone()
    {
        // 3632 tenths of a kelvin are 90.05 °C.
        Host.UseData(delegate(string j) { return j.Replace("\"CurrentTemperature\": 3282", "\"CurrentTemperature\": 3632"); });
        var f = Host.Open(true);
        try
        {
            new MainForm.Bridge(f).CpuStart(60);
            var tests = Host.Field<TestResults>(f, "tests");
            var r = Host.Wait(delegate { return tests.Cpu; }, 60);
            Assert.Equal("heat", r.Stop);
            // The 90.05 °C reading is kept rounded to one decimal, 90.1.
            Assert.Equal(90.1, r.MaxTemp);
            // The zone is above the limit from the start, so the run ends within 10 seconds.
            Assert.True(r.Seconds < 10);
        }
        finally { f.Close(); }
    }

    [Fact]
    public void AdviceWaitsForTheScanThenAdvises()
    {
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            Host.Scan(b, f);
            // Unknown keys are dropped; with no speed test yet, "net" asks for one.
            string html = System.Net.WebUtility.HtmlDecode(b.Advise("net, zz"));
            Assert.Contains("인터넷 속도를 아직 안 쟀어요", html);
            Assert.Equal(new List<string> { "net" }, Host.Field<TestResults>(f, "tests").Symptoms);
        }
        finally { f.Close(); }
    }

    [Fact]
    public void ElevationWaitsWhileATestRuns()
    {
        // The form is opened without admin rights, so Elevate is reachable.
        var f = Host.Open(false);
        try
        {
            var b = new MainForm.Bridge(f);
            b.MemStart(1024, 50);
            // The mem field may still be null just after MemStart, so the wait checks for null
            // before Running.
            Host.Wait(delegate { var m = Host.Field<MemTest>(f, "mem"); return m != null && m.Running ? m : null; }, 30);
            // Elevate is refused with one message while the memory test runs.
            Assert.Equal(new[] { "돌고 있는 검사를 멈춘 뒤에 눌러 주세요." }, Host.MessageTexts(b.Elevate));
            // The memory test is stopped before the form closes in the finally block.
            b.MemStop();
        }
        finally { f.Close(); }
    }
}
