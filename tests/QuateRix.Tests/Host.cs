// Opens MainForm as the program does and pumps its message loop while a test waits.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QuateRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static MainForm Open(bool admin)
    {
        var f = new MainForm(admin, false);
        f.Show();
        Application.DoEvents();
        return f;
    }

    /// <summary>Pumps the form's messages until get gives a value, or fails after the time.</summary>
    public static T Wait<T>(Func<T> get, int seconds) where T : class
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            Application.DoEvents();
            T v = get();
            if (v != null) return v;
            System.Threading.Thread.Sleep(20);
        }
        throw new TimeoutException("nothing after " + seconds + " s");
    }

    public static T Field<T>(MainForm f, string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    /// <summary>Points the WMI stand-in at a copy of stubs/pc.json, changed by edit, with its
    /// event times moved to two days ago so they stay within the last 30 days.</summary>
    public static void UseData(Func<string, string> edit)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "pc.json"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        string json = Regex.Replace(File.ReadAllText(Path.Combine(dir, "stubs", "pc.json")), "\"TimeGenerated\": \"\\d{14}",
            "\"TimeGenerated\": \"" + DateTime.UtcNow.AddDays(-2).ToString("yyyyMMddHHmmss"));
        string path = Path.Combine(Path.GetTempPath(), "quaterix-pc.json");
        File.WriteAllText(path, edit(json));
        Environment.SetEnvironmentVariable("QUATERIX_WMI_DATA", path);
    }
}
