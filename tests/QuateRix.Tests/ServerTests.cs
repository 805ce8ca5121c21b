/*
 * Host.Server provides a folder where saved reports land as code + ".json". The first test saves
 * through the Bridge, waits for the form's savedCode, and checks that the code reaches the saved
 * file, the diagnosis HTML, the copied text and the remote-support message. The second test checks
 * Api.Save's refusal message for a null payload. It also checks the fixed failure message when
 * QUATERIX_API points at an unreachable endpoint, then restores the variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using QuateRix;
using Xunit;

public class ServerTests
{
    [Fact]
    public void SaveGivesACodeThatDiagnosisCopyAndRemoteCarry()
    {
        string folder = Host.Server();
        Host.UseData(delegate(string j) { return j; });
        var f = Host.Open(true);
        try
        {
            var b = new MainForm.Bridge(f);
            var report = Host.Scan(b, f);
            b.Save();
            // The save completes in the background. The wait lasts until the form's savedCode
            // field is non-null and returns the code.
            string code = Host.Wait(delegate { return Host.Field<string>(f, "savedCode"); }, 30);
            Assert.Contains("15U50N", File.ReadAllText(Path.Combine(folder, code + ".json")));
            var findings = Host.Field<List<Finding>>(f, "findings");
            Assert.Contains(code, WebUtility.HtmlDecode(Html.DiagResult(report, findings, new TestResults(), code)));
            // MessageTexts collects the texts of the message boxes shown while Copy runs.
            Assert.Equal(new[] { "진단번호와 결과를 복사했어요." }, Host.MessageTexts(b.Copy));
            // The second line of the copied text holds the code. Trim drops a trailing carriage
            // return if the lines end in CRLF.
            Assert.Equal("진단번호: " + code, Clipboard.GetText().Split('\n')[1].Trim());
            // Mono has no shell handler for addresses here, so OpenUrl shows its fallback message
            // with the address.
            Assert.EndsWith("https://dorratro.example/remote/?diagnosis=" + code, Host.MessageTexts(b.Remote).Single());
        }
        finally { f.Close(); }
    }

    [Fact]
    public void RefusalGivesItsMessageAndNoServerTheFixedOne()
    {
        Host.Server();
        Assert.Equal("동의와 점검 결과가 있어야 저장할 수 있어요.", Api.Save(null).Message);
        // The old value, possibly null, is kept so the finally block can restore it.
        string api = Environment.GetEnvironmentVariable("QUATERIX_API");
        try
        {
            // The API is pointed at a local address where the request fails.
            Environment.SetEnvironmentVariable("QUATERIX_API", "http://127.0.0.1:9/check/api.php");
            var r = Api.Save(new Dictionary<string, object> { { "pc_model", "x" } });
            Assert.Null(r.Code);
            Assert.Equal("저장하지 못했어요. 인터넷 연결을 확인하고 다시 눌러 주세요.", r.Message);
        }
        finally { Environment.SetEnvironmentVariable("QUATERIX_API", api); }
    }
}
