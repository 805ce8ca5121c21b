/*
 * Checks Evaluator.Evaluate and Advisor.Build directly on hand-built PcReport and TestResults
 * objects, with no form or host. A finding's Level rises with its measured value, and -1 marks
 * items that could not be read or are not reported. The advice test checks ranking order, the
 * fallback notes given when nothing reaches level 2, and the empty result for a null report.
 */
using System.Collections.Generic;
using System.Linq;
using QuateRix;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Single throws if the label is missing or appears more than once, so each label must be
    /// unique in the findings.
    /// </summary>
    static int Level(List<Finding> f, string label) { return f.Single(delegate(Finding x) { return x.Label == label; }).Level; }

    [Fact]
    public void DiskAndVolumeLevelsRiseWithTheirLimitsAndNeverFall()
    {
        var r = new PcReport { Admin = true };
        r.Disks.Add(new DiskInfo { Model = "A", Media = "SSD", HealthCode = 2, TempC = 40, ReliabilityRead = true });
        r.Disks.Add(new DiskInfo { Model = "B", Media = "SSD", HealthCode = 0, WearPct = 75, ReliabilityRead = true });
        r.Disks.Add(new DiskInfo { Model = "C", Media = "HDD", HealthCode = 0, TempC = 50, ReliabilityRead = true });
        // Disk D has no HealthCode and no ReliabilityRead. As the fourth disk added, it gets the
        // label "디스크 4" checked below.
        r.Disks.Add(new DiskInfo { Model = "D", Media = "SSD" });
        r.Disks.Add(new DiskInfo { Model = "E", Media = "HDD", HealthCode = 0, ReliabilityRead = true, IsSystem = true });
        // Disk F combines health code 1, 95% wear and 66°C and is expected at level 3.
        r.Disks.Add(new DiskInfo { Model = "F", Media = "SSD", HealthCode = 1, WearPct = 95, TempC = 66, ReliabilityRead = true });
        r.Volumes.Add(new VolumeInfo { Drive = "C:", SizeGB = 500, FreeGB = 12 });
        r.Volumes.Add(new VolumeInfo { Drive = "D:", SizeGB = 256, FreeGB = 20 });
        r.Volumes.Add(new VolumeInfo { Drive = "E:", SizeGB = 100, FreeGB = 50 });
        // The expected sequence depends on storage findings coming out in insertion order, disks
        // first and then volumes.
        var f = Evaluator.Evaluate(r);
        // Failed; 25% life left; a warm HDD; no reliability data and no health code; a system HDD;
        // a warning lifted to danger by wear and not lowered by the warm SSD; then 2.4%, 7.8% and
        // 50% free.
        Assert.Equal(new[] { 3, 2, 2, -1, 1, 3, 3, 2, 0 }, f.Where(delegate(Finding x) { return x.Section == "저장장치"; }).Select(delegate(Finding x) { return x.Level; }));
        Assert.Contains("이 PC는 이 값을 윈도우에 알려 주지 않아요.", f.Single(delegate(Finding x) { return x.Label == "디스크 4"; }).Detail);
    }

    [Fact]
    public void StabilityWindowsAndBatteryGradesFollowTheirCounts()
    {
        // Expected levels: 3 blue screens give 3, 3 power losses give 2, and an unactivated Pro
        // gives 2. 45% battery health, which is 22500 of 50000 mWh, gives 3.
        var r = new PcReport { Bsod30 = 3, PowerLoss30 = 3, OsName = "Microsoft Windows 10 Pro", Activated = false,
            Battery = new BatteryInfo { HealthPct = 45, DesignMWh = 50000, FullMWh = 22500 } };
        // An Unread entry yields a "읽지 못한 항목" finding at -1.
        r.Unread.Add("이벤트 기록");
        var f = Evaluator.Evaluate(r);
        Assert.Equal(3, Level(f, "블루스크린 (최근 30일)"));
        Assert.Equal(2, Level(f, "갑자기 꺼진 기록 (최근 30일)"));
        Assert.Equal(2, Level(f, "윈도우"));
        Assert.Equal(2, Level(f, "정품 인증"));
        Assert.Equal(3, Level(f, "배터리 수명"));
        Assert.Equal(-1, Level(f, "읽지 못한 항목"));
        // A motherboard temperature finding still appears, at -1, when the report has no such
        // value.
        Assert.Equal(-1, Level(f, "메인보드 온도 센서"));

        // Lower counts lower the levels: one blue screen still gives 2 and one power loss gives 1.
        // An LTSC edition gives 0, and 65% battery (32500 of 50000 mWh) gives 2.
        r = new PcReport { Bsod30 = 1, PowerLoss30 = 1, OsName = "Microsoft Windows 10 Enterprise LTSC", Battery = new BatteryInfo { HealthPct = 65, DesignMWh = 50000, FullMWh = 32500 } };
        f = Evaluator.Evaluate(r);
        Assert.Equal(new[] { 2, 1, 0, 2 }, new[] { "블루스크린 (최근 30일)", "갑자기 꺼진 기록 (최근 30일)", "윈도우", "배터리 수명" }.Select(delegate(string l) { return Level(f, l); }));
    }

    [Fact]
    public void AdviceRanksMeasuredFaultsFirstAndSaysWhenNothingIsFound()
    {
        var r = new PcReport { RamTotalGB = 16 };
        // The system drive has 18 of 200 GB free, which is 9%.
        r.Volumes.Add(new VolumeInfo { Drive = "C:", SizeGB = 200, FreeGB = 18, IsSystem = true });
        var t = new TestResults { Mem = new MemResult { Errors = 3 } };
        // Memory errors, a measured fault, rank first, then the low space on C:, then the
        // unmeasured disk speed. The repeated "slow" symptom adds no extra advice.
        var a = Advisor.Build(r, t, new[] { "slow", "slow" });
        Assert.Equal(new[] { "메모리(RAM) 불량 가능성", "C 드라이브 공간 부족", "디스크 속도를 아직 안 쟀어요" }, a.Select(delegate(Advice x) { return x.Title; }));

        // Nothing at level 2 or higher: the device check's note and the no-clear-cause note.
        a = Advisor.Build(new PcReport(), new TestResults(), new[] { "device" });
        Assert.Equal(new[] { "장치 관리자에는 오류가 없어요", "측정값에서는 뚜렷한 원인이 보이지 않아요" }, a.Select(delegate(Advice x) { return x.Title; }));
        // A null report gives no advice even when memory errors were measured.
        Assert.Empty(Advisor.Build(null, t, new[] { "slow" }));
    }
}
