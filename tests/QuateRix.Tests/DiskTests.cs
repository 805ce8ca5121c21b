/*
 * Runs the disk listing and all three disk test modes against image files that stand in for
 * physical drives. Images builds a folder of sized files named PhysicalDriveN and points
 * QUATERIX_DISKS at it. One test goes through the page's bridge and waits on the form's test
 * results. The other calls DiskTest directly to check read errors and a disk that cannot be
 * opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using QuateRix;
using Xunit;

public class DiskTests
{
    /// <summary>A folder of disk images for the kernel32 stand-in, each of the given size.</summary>
    static string Images(params long[] sizes)
    {
        // One folder, made anew for each test.
        string dir = Path.Combine(Path.GetTempPath(), "quaterix-test-disks");
        // Deleting the folder first makes sure no image from an earlier test remains as an extra
        // drive.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        for (int i = 0; i < sizes.Length; i++)
            using (var s = File.Create(Path.Combine(dir, "PhysicalDrive" + i))) s.SetLength(sizes[i]);
        Environment.SetEnvironmentVariable("QUATERIX_DISKS", dir);
        return dir;
    }

    [Fact]
    public void DisksAreListedAndEachModeEndsInItsRow()
    {
        Host.UseData(delegate(string j) { return j; });
        Images(402L << 20);
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            var list = ((object[])new JavaScriptSerializer().DeserializeObject(b.Disks())).Cast<Dictionary<string, object>>().ToList();
            // The first row's values follow the order index, model, media, bus, size in GB,
            // system.
            Assert.Equal(new object[] { 0, "WDC WD10SPZX-22Z10T0", "HDD", "IDE", 1000, true }, list[0].Values.ToArray());
            Assert.Equal(new object[] { 1, "SSD", false }, new[] { list[1]["index"], list[1]["media"], list[1]["system"] });

            var tests = Host.Field<TestResults>(f, "tests");
            foreach (string mode in new[] { "sample", "full", "speed", "sample" })
            {
                // Removing the earlier row of this mode makes Wait return only once the new run
                // has stored its result.
                tests.Disks.RemoveAll(delegate(DiskResult x) { return x.Mode == mode; });
                b.DiskStart(0, mode);
                Host.Wait(delegate { return tests.Disks.FirstOrDefault(delegate(DiskResult x) { return x.Mode == mode; }); }, 60);
            }
            // The second "sample" run replaces the first one, so three rows remain.
            Assert.Equal(3, tests.Disks.Count);
            foreach (var d in tests.Disks.Where(delegate(DiskResult x) { return x.Mode != "speed"; }))
                Assert.Equal(new[] { 400, 0 }, new[] { d.Good + d.Fair + d.Slow + d.VerySlow, d.Errors });
            var speed = tests.Disks.Single(delegate(DiskResult x) { return x.Mode == "speed"; });
            Assert.True(speed.SeqMBs > 0 && speed.Iops > 0);

            // The labels and values are HTML-encoded, so they are decoded before they are compared
            // with plain text.
            var rows = Html.TestRows(tests).Select(delegate(Finding x) { return WebUtility.HtmlDecode(x.Label + ": " + x.Value); }).ToList();
            Assert.Contains("디스크 0 빠른 표면: 400칸 중 오류 0 · 매우 느림 0 · 느림 0", rows);
            Assert.Contains("디스크 0 전체 표면: 400칸 중 오류 0 · 매우 느림 0 · 느림 0", rows);
            Assert.Contains(rows, delegate(string x) { return x.StartsWith("디스크 0 속도: 연속 읽기 "); });
        }
        finally { f.Close(); }
    }

    [Fact]
    public void ShortImageCountsReadErrorsAndMissingImageFails()
    {
        // An empty image gives no length, so the run falls back to the listed 0.5 GB and every
        // read past the image's end fails.
        Images(0);
        // Run gives the cell count and error count; with the 0.5 GB fallback, 400 cells are read
        // and all 400 fail.
        var r = new DiskTest().Run(new DiskDrive { Index = 0, Model = "짧은 이미지", SizeGB = 0.5 }, "sample", delegate { });
        Assert.Equal(new[] { 400, 400 }, new[] { r.Cells, r.Errors });
        Assert.Equal("done", r.Stop);

        var ticks = new List<Dictionary<string, object>>();
        // Images(0) made only PhysicalDrive0, so disk 1 cannot be opened; 2 is the Windows
        // file-not-found error code.
        r = new DiskTest().Run(new DiskDrive { Index = 1, SizeGB = 0.5 }, "speed", ticks.Add);
        Assert.Equal("error", r.Stop);
        Assert.Equal("디스크를 열 수 없어요 (오류 2).", ticks.Single()["message"]);
    }
}
