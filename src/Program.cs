/*
 * Start of the checker. Without administrator rights it first asks Windows to restart itself
 * elevated (the runas verb); when the user declines, it runs with normal rights and the page says
 * so. OpenUrl and RestartAsAdmin serve the page's remote-support and elevation buttons.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace QuateRix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (IsAdmin()) { Application.Run(new MainForm(true, false)); return; }
            // A started elevated copy takes over; a declined or failed request runs this one, and so
            // does a copy started elevated that still lacks the rights (so it never asks again).
            if (Array.IndexOf(args, ElevatedArg) < 0 && StartElevated()) return;
            Application.Run(new MainForm(false, true));
        }

        static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>Marks on its command line the copy that StartElevated starts.</summary>
        const string ElevatedArg = "--elevated";

        /// <summary>Restarts this program through the runas verb; false when declined or failed.</summary>
        static bool StartElevated()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas", Arguments = ElevatedArg });
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Opens the address in the default browser through the shell.</summary>
        public static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("브라우저를 열지 못했어요. 주소창에 직접 입력해 주세요.\n\n" + url, "DORRATRO PC 점검"); }
        }

        /// <summary>Restarts elevated and exits; when the request is declined this window stays open.</summary>
        public static void RestartAsAdmin()
        {
            if (StartElevated()) Application.Exit();
        }
    }
}
