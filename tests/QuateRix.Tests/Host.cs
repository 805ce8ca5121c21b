// Opens MainForm as the program does and pumps its message loop while a test waits.
using System;
using System.Diagnostics;
using System.Reflection;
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
}
