// Opens MainForm as the program does and pumps its message loop while a test waits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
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

    /// <summary>Runs act and gives the texts of the message boxes it shows, each read and closed
    /// by a timer in that box's own loop (Mono's MessageBoxForm keeps it in msgbox_text).</summary>
    public static List<string> MessageTexts(Action act)
    {
        var shown = new List<string>();
        var timer = new Timer { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form m in Application.OpenForms)
                if (m.GetType().Name == "MessageBoxForm")
                {
                    shown.Add((string)m.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m));
                    m.Close(); return;
                }
        };
        timer.Start();
        act();
        timer.Dispose();
        return shown;
    }

    /// <summary>Starts a scan as the page's 다시 점검 button does and gives its report.</summary>
    public static PcReport Scan(MainForm.Bridge b, MainForm f)
    {
        b.Rescan();
        return Wait(delegate { return Field<PcReport>(f, "report"); }, 120);
    }

    public static T Field<T>(MainForm f, string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    /// <summary>Points the WMI stand-in at a copy of stubs/pc.json, changed by edit, with its
    /// event times moved to two days ago so they stay within the last 30 days.</summary>
    public static void UseData(Func<string, string> edit)
    {
        string json = Regex.Replace(File.ReadAllText(Path.Combine(Stubs, "pc.json")), "\"TimeGenerated\": \"\\d{14}",
            "\"TimeGenerated\": \"" + DateTime.UtcNow.AddDays(-2).ToString("yyyyMMddHHmmss"));
        string path = Path.Combine(Path.GetTempPath(), "quaterix-pc.json");
        File.WriteAllText(path, edit(json));
        Environment.SetEnvironmentVariable("QUATERIX_WMI_DATA", path);
    }

    /// <summary>The checkout's folder, found upwards from the test assembly.</summary>
    public static string Root
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "pc.json"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    static string Stubs { get { return Path.Combine(Root, "stubs"); } }

    /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    static string saved;

    /// <summary>Starts stubs/server.py once on a free port and points QUATERIX_API and
    /// QUATERIX_SPEEDTEST at it; gives the folder where it stores saved bodies.</summary>
    public static string Server()
    {
        if (saved != null) return saved;
        int port = FreePort();
        string folder = Path.Combine(Path.GetTempPath(), "quaterix-saved-" + port);
        // tests/run stops it when the run ends.
        Process.Start(new ProcessStartInfo("python3", Path.Combine(Stubs, "server.py") + " " + port + " " + folder)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        Environment.SetEnvironmentVariable("QUATERIX_API", "http://127.0.0.1:" + port + "/check/api.php");
        Environment.SetEnvironmentVariable("QUATERIX_SPEEDTEST", "http://127.0.0.1:" + port + "/speed/");
        Wait(delegate { try { new TcpClient("127.0.0.1", port).Close(); return folder; } catch (SocketException) { return null; } }, 10);
        return saved = folder;
    }
}
