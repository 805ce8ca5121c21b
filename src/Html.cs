/*
 * Builds the app's screens as HTML strings. Shell builds the whole page once, with a stylesheet
 * and a script read from embedded resources and inlined. DiagResult builds the result fragment for
 * the diagnosis tab from a report, a findings list and test results. TestRows turns test results
 * into the same Finding shape the scan produces, so one row renderer draws both. Small helpers
 * HTML-encode display text but insert ids and values as given. Buttons call methods on
 * window.external, and inline handlers such as the consent box look up ids like saveBtn, so ids
 * must stay in step with whatever reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Web.Script.Serialization;

namespace QuateRix
{
    /// <summary>
    /// UI는 내장된 HTML/JS/CSS로 띄웁니다.
    /// 별도 WebView2 런타임 설치가 필요 없도록 IE 모드(MSHTML)로 렌더링해요.
    /// 첫 화면: 점검이 자동으로 돌고, 점검·테스트 결과에 따라 의심 원인과 할 일을 알려 준다.
    /// 2탭: CPU·그래픽 부하, 속도, 그래프.
    /// </summary>
    public static class Html
    {
        /// <summary>
        /// Encodes text for HTML and turns null into an empty string, so any label or value can be
        /// null without throwing, and characters like &lt; or &amp; show as text rather than
        /// markup.
        /// </summary>
        static string E(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// Finds an embedded resource by suffix, ignoring case, so "app.css" matches any full
        /// manifest name ending in it; if several end that way, the first in the order
        /// GetManifestResourceNames returns wins.
        /// </summary>
        static string Res(string name)
        {
            var asm = Assembly.GetExecutingAssembly();
            var full = asm.GetManifestResourceNames().FirstOrDefault(n =>
                n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
            // With no match the caller gets an empty string, so the page still renders, only
            // without that stylesheet or script.
            if (full == null) return "";
            // Reads the whole resource as UTF-8; the using blocks dispose the reader and the
            // stream once the text is returned.
            using (var s = asm.GetManifestResourceStream(full))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Builds a live-value chip: the wrapper gets id c-{id} and the value cell gets m-{id},
        /// starting as a dash. Only the label is encoded; the id goes in unchanged, so callers must
        /// pass plain identifiers.
        /// </summary>
        static string Chip(string id, string label)
        {
            return "<div class=\"chip\" id=\"c-" + id + "\"><span>" + E(label) + "</span><b id=\"m-" + id + "\">-</b></div>";
        }

        /// <summary>
        /// Builds a label/value pair for the kv grids. Unlike the label, v is inserted without
        /// encoding; every call here uses the default dash.
        /// </summary>
        static string Kv(string id, string label, string v = "-")
        {
            return "<div><span>" + E(label) + "</span><b id=\"" + id + "\">" + v + "</b></div>";
        }

        /// <summary>
        /// Builds one select option: the value is raw and the text is encoded. sel adds the
        /// selected attribute, which is how each list sets its default, for example 5 minutes for
        /// the CPU test.
        /// </summary>
        static string Opt(string v, string t, bool sel = false)
        {
            return "<option value=\"" + v + "\"" + (sel ? " selected" : "") + ">" + E(t) + "</option>";
        }

        /// <summary>
        /// Builds the full page once. admin switches the privilege badge and the note on the disk
        /// tab; declined adds a note that the scan runs with reduced rights.
        /// </summary>
        public static string Shell(bool admin, bool declined)
        {
            var sb = new StringBuilder();
            // IE=edge asks MSHTML for its newest document mode. The stylesheet is inlined so the
            // page needs no separate files.
            sb.Append("<!DOCTYPE html><html lang=\"ko\"><head><meta charset=\"utf-8\">" +
                "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><title>DORRATRO PC 점검</title><style>" + Res("app.css") + "</style></head><body>");

            // Without admin rights the badge becomes clickable and calls Elevate on the host. Each
            // tab's data-t value matches a pane id (diag goes with p-diag), and diag is marked
            // "on" in both the tab bar and its pane so the two start in agreement.
            sb.Append("<div id=\"top\">" +
                "<div class=\"flex\"><div class=\"grow\">" +
                "<span class=\"brand\"><i></i>DORRATRO PC 점검</span>" +
                "<span class=\"sub\">dorratro.kr · " + E("2.0.0") + "</span>" +
                "</div>" +
                (admin
                    ? "<span class=\"who\">관리자 권한</span>"
                    : "<span class=\"who warn\" onclick=\"external.Elevate()\" title=\"관리자 권한으로 다시 열기\">일반 권한 · 눌러서 관리자로 다시 열기</span>") +
                "</div>" +
                "<div class=\"chips flex\">" +
                Chip("cpu", "CPU 사용률") + Chip("clock", "CPU 속도") + Chip("temp", "CPU 쪽 온도") +
                Chip("gpu", "그래픽 사용률·온도") + Chip("ram", "메모리 사용") +
                "</div>" +
                "<div id=\"tabs\">" +
                "<a data-t=\"diag\" class=\"on\" onclick=\"tab('diag')\"><em>1</em>종합 진단</a>" +
                "<a data-t=\"load\" onclick=\"tab('load')\"><em>2</em>CPU·그래픽 부하</a>" +
                "<a data-t=\"disk\" onclick=\"tab('disk')\"><em>3</em>메모리·디스크</a>" +
                "<a data-t=\"net\" onclick=\"tab('net')\"><em>4</em>인터넷 속도</a>" +
                "</div></div>");

            // Makes one list item per collector step, with ids s0, s1, … and a shown number one
            // higher; three steps give ids s0 to s2, shown as 1 to 3.
            var steps = new StringBuilder();
            for (int i = 0; i < Collector.Steps.Length; i++)
                steps.Append("<li id=\"s" + i + "\"><em>" + (i + 1) + "</em>" + E(Collector.Steps[i]) + "</li>");

            // The diagnosis pane starts as a progress card with scanPct, scanBar and the step
            // list. Its content sits in the inner div with id diag, which is a separate element
            // from the pane p-diag.
            sb.Append("<section class=\"pane on\" id=\"p-diag\"><div id=\"diag\">"
                + "<div class=\"card\"><h2>내 PC 상태를 점검하고 있어요 <span class=\"tag\" id=\"scanPct\">0%</span></h2>"
                + "<p class=\"lead\">SSD 수명, 온도, 메모리 슬롯, 드라이버, 최근 블루스크린까지 윈도우가 알려 주는 정보로 점검해요. 보통 10~30초 걸려요.</p>"
                + "<div class=\"bar\"><i id=\"scanBar\"></i></div>"
                + "<ul class=\"steps\">" + steps + "</ul></div>"
                + (declined ? "<p class=\"note\">관리자 권한을 허용하지 않아 일반 권한으로 점검해요. SSD 수명·온도·디스크 검사 일부는 할 수 없어요.</p>" : "")
                + "</div></section>");

            // Option values are seconds, and 0 is the "until stopped" choice. Stop buttons start
            // disabled. The CPU stop calls the host directly, while the graphics stop calls the
            // page function gpuEnd with 'user'.
            sb.Append(
                // ── 탭 2: CPU·그래픽 부하 + 그래프 ─────────────────
                "<section class=\"pane\" id=\"p-load\">" +
                "<div class=\"card\"><h2>실시간 그래프 <span class=\"tag\">1초마다</span></h2>" +
                "<div class=\"dark\" style=\"padding:8px 10px\"><canvas id=\"chart\" height=\"190\"></canvas></div>" +
                "<div class=\"legend\"><i style=\"background:#5b6cf9\"></i>CPU 사용률 %<i style=\"background:#9b8cf0\"></i>CPU 속도 %<i style=\"background:#e07b39\"></i>CPU 쪽 온도 °C<i style=\"background:#2fb57c\"></i>그래픽 사용률 %<i style=\"background:#d92d20\"></i>그래픽 온도 °C</div>" +
                "<p class=\"note\">CPU 쪽 온도는 메인보드가 알려 주는 값이라 CPU 코어 온도보다 낮게 나올 수 있고, PC에 따라 없을 수 있어요. 그래픽 온도는 NVIDIA 그래픽카드만 읽어요.</p>" +
                "</div>" +

                "<div class=\"two\">" +
                "<div class=\"card\"><h2>CPU 부하 테스트</h2>" +
                "<p class=\"lead\">모든 코어에 계산을 시키고, 같은 답이 나오는지 확인해요. 계산 오류·속도 저하·과열을 찾아요.</p>" +
                "<div class=\"ctl\">" +
                  "<select id=\"cpuTime\">" + Opt("60", "1분") + Opt("300", "5분", true) + Opt("900", "15분") + Opt("1800", "30분") + Opt("0", "멈출 때까지") + "</select>" +
                  "<button class=\"btn b-ink\" id=\"cpuGo\" onclick=\"cpuStart()\">부하 시작</button>" +
                  "<button class=\"btn b-line\" id=\"cpuBench\" onclick=\"cpuBench()\">성능 점수</button>" +
                  "<button class=\"btn b-stop\" id=\"cpuStop\" disabled onclick=\"external.CpuStop()\">멈추기</button>" +
                "</div>" +
                "<div class=\"bar\"><i id=\"cpuBar\"></i></div>" +
                "<div class=\"msg\" id=\"cpuMsg\">온도가 90°C를 넘으면 자동으로 멈춰요.</div>" +
                "<div class=\"kv\">" + Kv("cpuTimeV", "진행") + Kv("cpuErr", "계산 오류") + Kv("cpuMax", "최고 온도") + Kv("cpuKeep", "처음 대비 속도") +
                   Kv("cpuSingle", "한 코어 점수") + Kv("cpuMulti", "전체 코어 점수") + "</div>" +
                "</div>" +

                "<div class=\"card\"><h2>그래픽 3D 부하 테스트</h2>" +
                "<p class=\"lead\">3D 장면을 계속 그려서 프레임(FPS)과 온도를 봐요. 게임이 끊길 때 원인을 찾는 데 써요.</p>" +
                "<div class=\"ctl\">" +
                  "<select id=\"gpuLevel\">" + Opt("1", "가볍게") + Opt("2", "보통", true) + Opt("3", "무겁게") + "</select>" +
                  "<select id=\"gpuTime\">" + Opt("60", "1분", true) + Opt("300", "5분") + Opt("900", "15분") + Opt("0", "멈출 때까지") + "</select>" +
                  "<button class=\"btn b-ink\" id=\"gpuGo\" onclick=\"gpuStart()\">3D 시작</button>" +
                  "<button class=\"btn b-stop\" id=\"gpuStop\" disabled onclick=\"gpuEnd('user')\">멈추기</button>" +
                "</div>" +
                "<div class=\"bar\"><i id=\"gpuBar\"></i></div>" +
                "<div class=\"msg\" id=\"gpuMsg\">그래픽 온도가 88°C를 넘으면 자동으로 멈춰요.</div>" +
                "<div class=\"kv\">" + Kv("gpuTimeV", "진행") + Kv("gpuFps", "지금 FPS") + Kv("gpuScore", "3D 점수") + Kv("gpuMaxT", "최고 온도") + "</div>" +
                "</div></div>" +
                "<div class=\"card\" id=\"gpuBox\" style=\"padding:10px;display:none\"><canvas id=\"gpuCanvas\" style=\"border-radius:14px;background:#f3f0ff\"></canvas></div>" +
                "</section>");

            // memSize and diskSel are written with no options. The three disk buttons pass speed,
            // sample or full; TestRows later labels any mode other than speed or full as the quick
            // surface scan.
            sb.Append(
                // ── 탭 3: 메모리·디스크 ─────────────────────────────
                "<section class=\"pane\" id=\"p-disk\"><div class=\"two\">" +
                "<div class=\"card\"><h2>메모리 검사</h2>" +
                "<p class=\"lead\">비어 있는 메모리에 여러 무늬를 쓰고 다시 읽어서 틀린 곳이 있는지 확인해요. 쓰고 있는 프로그램 데이터는 건드리지 않아요.</p>" +
                "<p class=\"note\" id=\"memFree\" style=\"margin-top:0\"></p>" +
                "<div class=\"ctl\">" +
                  "<select id=\"memSize\"></select>" +
                  "<select id=\"memPass\">" + Opt("1", "1회") + Opt("2", "2회", true) + Opt("4", "4회") + "</select>" +
                  "<button class=\"btn b-ink\" id=\"memGo\" onclick=\"memStart()\">검사 시작</button>" +
                  "<button class=\"btn b-stop\" id=\"memStop\" disabled onclick=\"external.MemStop()\">멈추기</button>" +
                "</div>" +
                "<div class=\"bar\"><i id=\"memBar\"></i></div>" +
                "<div class=\"msg\" id=\"memMsg\"></div>" +
                "<div class=\"kv\">" + Kv("memDone", "검사한 양") + Kv("memErr", "틀린 곳") + Kv("memSpeed", "쓰기 / 읽기 MB/s") + "</div>" +
                "<p class=\"note\">윈도우가 쓰고 있는 메모리까지 보려면 윈도우 메모리 진단을 쓰세요. 재부팅해서 검사해요.</p>" +
                "<button class=\"btn b-line\" onclick=\"external.MdSched()\">윈도우 메모리 진단 열기</button>" +
                "</div>" +

                "<div class=\"card\"><h2>디스크 속도·표면 검사</h2>" +
                "<p class=\"lead\">디스크를 읽기만 해서 속도와 느린 곳, 읽기 오류를 찾아요. 아무것도 쓰거나 지우지 않아요.</p>" +
                "<div class=\"ctl\"><select id=\"diskSel\" style=\"max-width:100%\"></select></div>" +
                "<div class=\"ctl\">" +
                  "<button class=\"btn b-ink\" id=\"diskSpeed\" onclick=\"diskStart('speed')\">속도 측정</button>" +
                  "<button class=\"btn b-line\" id=\"diskSample\" onclick=\"diskStart('sample')\">빠른 표면 검사</button>" +
                  "<button class=\"btn b-line\" id=\"diskFull\" onclick=\"diskStart('full')\">전체 표면 검사</button>" +
                  "<button class=\"btn b-stop\" id=\"diskStop\" disabled onclick=\"external.DiskStop()\">멈추기</button>" +
                "</div>" +
                "<div class=\"bar\"><i id=\"diskBar\"></i></div>" +
                "<div class=\"msg\" id=\"diskMsg\"></div>" +
                "<div class=\"kv\">" + Kv("dSeq", "연속 읽기") + Kv("dIops", "무작위 읽기 IOPS") + Kv("dLat", "응답 시간") + "</div>" +
                "</div></div>" +

                "<div class=\"card\"><h2>표면 지도 <span class=\"tag\">400칸</span></h2>" +
                "<p class=\"lead\">디스크 처음부터 끝까지를 400칸으로 나눠 칸마다 읽는 속도를 색으로 보여 줘요. 빠른 검사는 칸마다 일부만, 전체 검사는 칸 전체를 읽어요.</p>" +
                "<canvas id=\"diskGrid\" height=\"230\"></canvas>" +
                "<div class=\"legend\"><i style=\"background:#8fdcb8\"></i>좋음<i style=\"background:#b7c6ff\"></i>보통<i style=\"background:#ffd27a\"></i>느림<i style=\"background:#ff9466\"></i>매우 느림<i style=\"background:#e5484d\"></i>읽기 오류</div>" +
                "</div>" +
                (admin ? "" : "<p class=\"note\">디스크 검사는 관리자 권한이 있어야 해요. 위쪽 '일반 권한'을 눌러 관리자로 다시 열어 주세요.</p>") +
                "</section>");

            // On the internet tab, start calls a page function and stop calls NetStop on the host,
            // the same split the memory and disk stops use.
            sb.Append(
                // ── 탭 4: 인터넷 속도 ──────────────────────────────
                "<section class=\"pane\" id=\"p-net\"><div class=\"two\">" +
                "<div class=\"card\" style=\"text-align:center\">" +
                "<h2 style=\"text-align:left\">인터넷 속도</h2>" +
                "<canvas id=\"gauge\" height=\"230\"></canvas>" +
                "<button class=\"btn b-ink\" id=\"netGo\" onclick=\"netStart()\">측정 시작</button>" +
                "<button class=\"btn b-stop\" id=\"netStop\" disabled onclick=\"external.NetStop()\">멈추기</button>" +
                "<div class=\"msg\" id=\"netMsg\">약 25초 걸려요. 다른 다운로드를 멈추면 더 정확해요.</div>" +
                "</div>" +
                "<div class=\"card\"><h2>측정 결과</h2>" +
                "<div class=\"kv\">" + Kv("nDown", "내려받기") + Kv("nUp", "올리기") + Kv("nPing", "응답 속도") + Kv("nJit", "흔들림") + Kv("nSrv", "측정 서버") + "</div>" +
                "<div class=\"dark\" style=\"padding:6px 8px;margin-top:8px\"><canvas id=\"netChart\" height=\"120\"></canvas></div>" +
                "<div class=\"legend\"><i style=\"background:#5b6cf9\"></i>내려받기<i style=\"background:#2fb57c\"></i>올리기</div>" +
                "<p class=\"note\">무선(와이파이)은 유선보다 느리고 들쭉날쭉할 수 있어요. 가입한 요금제 속도의 절반 아래로 자주 나오면 공유기·랜선을 확인해 보세요.</p>" +
                "</div></div></section>");

            // The script is inlined last, so every element above it has already been parsed when
            // it runs.
            sb.Append("<script>" + Res("app.js") + "</script></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Draws one finding row. Levels 0 to 3 map to classes l0 to l3 with the tags normal, note,
        /// caution and danger; any other level, such as -1 or 4, becomes lu, unknown. Detail is
        /// added as a small line only when it is non-empty.
        /// </summary>
        static string Row(Finding x)
        {
            string cls, tag;
            switch (x.Level)
            {
                case 0: cls = "l0"; tag = "정상"; break;
                case 1: cls = "l1"; tag = "참고"; break;
                case 2: cls = "l2"; tag = "주의"; break;
                case 3: cls = "l3"; tag = "위험"; break;
                default: cls = "lu"; tag = "모름"; break;
            }
            return "<div class=\"row\"><div class=\"dot\"><span class=\"" + cls + "\">" + tag + "</span></div>" +
                   "<div class=\"lab\">" + E(x.Label) + "</div>" +
                   "<div class=\"val\">" + E(x.Value) + (string.IsNullOrEmpty(x.Detail) ? "" : "<small>" + E(x.Detail) + "</small>") + "</div></div>";
        }

        /// <summary>
        /// Draws one advice card per entry, in list order; an empty list returns an empty string.
        /// </summary>
        public static string AdviceHtml(List<Advice> list)
        {
            var sb = new StringBuilder();
            foreach (var a in list)
            {
                // Level 3 or more uses a3, 2 uses a2 and 0 uses a0. Everything else, including 1
                // and negatives, falls to a1, so level 5 shows as a3 and -1 as a1.
                var cls = a.Level >= 3 ? "a3" : a.Level == 2 ? "a2" : a.Level == 0 ? "a0" : "a1";
                sb.Append("<div class=\"adv " + cls + "\"><b>" + E(a.Title) + "</b>" +
                          (string.IsNullOrEmpty(a.Why) ? "" : "<div class=\"why\">" + E(a.Why) + "</div>") +
                          (string.IsNullOrEmpty(a.Todo) ? "" : "<div class=\"todo\">" + E(a.Todo) + "</div>") +
                          "</div>");
            }
            return sb.ToString();
        }

        /// <summary>정밀 테스트 결과를 진단 항목과 같은 줄 모양으로 바꾼다.</summary>
        public static List<Finding> TestRows(TestResults t)
        {
            var list = new List<Finding>();
            // Whole rounds using .NET's default round-half-to-even, so 2.5 prints 2 and 3.5 prints
            // 4; a missing value prints "?".
            Func<double?, string> Whole = v => v.HasValue ? Math.Round(v.Value).ToString("0") : "?";

            // Each test section is optional: a null result adds no row, and an empty Disks list
            // adds none either.
            if (t.Cpu != null)
            {
                var c = t.Cpu;
                var val = "";
                // Time text appears only when Seconds is positive. If Seconds is an integer, 125
                // reads as 2 minutes 5 seconds, and 45 drops the minutes part.
                if (c.Seconds > 0) val = (c.Seconds / 60 > 0 ? (c.Seconds / 60) + "분 " : "") + (c.Seconds % 60) + "초 부하, 계산 오류 " + c.Errors + "건";
                // The benchmark scores are added only when a multi-core score exists. They join
                // the time text with a dot only if there is time text, so a score-only run has no
                // leading separator.
                if (c.ScoreMulti.HasValue)
                    val = (val.Length > 0 ? val + " · " : "") + "점수 한 코어 " + c.ScoreSingle + " / 전체 " + c.ScoreMulti;
                var det = TestResults.StopText(c.Stop) + (c.MaxTemp.HasValue ? " · 최고 " + Whole(c.MaxTemp) + "°C" : "") + (c.ClockDrop ? " · CPU 속도가 크게 떨어짐" : "");
                // Calculation errors or a heat stop rank as danger (3); a large clock drop alone
                // ranks as caution (2); anything else is normal.
                int lv = c.Errors > 0 || c.Stop == "heat" ? 3 : c.ClockDrop ? 2 : 0;
                list.Add(new Finding("테스트", "CPU 부하", val, det, lv));
            }
            if (t.Gpu != null)
            {
                var g = t.Gpu;
                // A heat stop is danger. Caution applies when the minimum FPS is positive and
                // below half the average: an average of 60 with a minimum of 25 gives 2, and a
                // minimum of 35 gives 0. A minimum of 0 never triggers caution.
                int lv = g.Stop == "heat" ? 3 : g.MinFps > 0 && g.MinFps < g.AvgFps * 0.5 ? 2 : 0;
                list.Add(new Finding("테스트", "그래픽 3D 부하", "평균 " + Whole(g.AvgFps) + " FPS, 최저 " + Whole(g.MinFps) + " FPS",
                    TestResults.StopText(g.Stop) + " · " + g.Seconds + "초" + (g.MaxTemp.HasValue ? " · 최고 " + Whole(g.MaxTemp) + "°C" : "") +
                    (string.IsNullOrEmpty(g.Renderer) ? "" : " · " + g.Renderer), lv));
            }
            if (t.Mem != null)
            {
                var m = t.Mem;
                // Shows the tested size in GB to one decimal, so 8192 MB shows 8 and 3000 MB shows
                // 2.9. Any memory error marks the row as danger.
                list.Add(new Finding("테스트", "메모리 검사", Math.Round(m.MB / 1024.0, 1) + "GB × " + m.PassesDone + "회, 틀린 곳 " + m.Errors + "건",
                    TestResults.StopText(m.Stop) + " · 쓰기 " + Whole(m.WriteMBs) + " / 읽기 " + Whole(m.ReadMBs) + " MB/s", m.Errors > 0 ? 3 : 0));
            }
            foreach (var d in t.Disks)
            {
                // Speed runs are always level 1 (note), whatever their numbers; only surface scans
                // are graded.
                if (d.Mode == "speed")
                    list.Add(new Finding("테스트", "디스크 " + d.Index + " 속도", "연속 읽기 " + Whole(d.SeqMBs) + " MB/s · 무작위 " + Whole(d.Iops) + " IOPS",
                        d.Model + " · 응답 " + (d.LatMs.HasValue ? Math.Round(d.LatMs.Value, 2) + "ms" : "?") + " · " + TestResults.StopText(d.Stop), 1));
                else
                {
                    // Surface grading: read errors are danger and very slow cells are caution;
                    // slow cells alone leave the row normal. The amount read is rounded to whole
                    // GB.
                    int lv = d.Errors > 0 ? 3 : d.VerySlow > 0 ? 2 : 0;
                    list.Add(new Finding("테스트", "디스크 " + d.Index + (d.Mode == "full" ? " 전체 표면" : " 빠른 표면"),
                        d.Cells + "칸 중 오류 " + d.Errors + " · 매우 느림 " + d.VerySlow + " · 느림 " + d.Slow,
                        d.Model + " · " + Math.Round(d.CheckedGB) + "GB 읽음 · " + TestResults.StopText(d.Stop), lv));
                }
            }
            // The internet result is also always level 1. Ping and jitter are rounded to one
            // decimal, or shown as "?" when missing.
            if (t.Net != null)
            {
                var n = t.Net;
                list.Add(new Finding("테스트", "인터넷 속도", "내려받기 " + Whole(n.Down) + " / 올리기 " + Whole(n.Up) + " Mbps",
                    "응답 " + (n.Ping.HasValue ? Math.Round(n.Ping.Value, 1) + "ms" : "?") + " · 흔들림 " + (n.Jitter.HasValue ? Math.Round(n.Jitter.Value, 1) + "ms" : "?") + " · " + n.Server, 1));
            }
            return list;
        }

        /// <summary>
        /// Builds the diagnosis result in a fixed order: summary counts, the symptom picker with
        /// any advice, urgent findings, test results, the save card, and then every finding grouped
        /// by section. savedCode decides which save card is shown.
        /// </summary>
        public static string DiagResult(PcReport r, List<Finding> f, TestResults t, string savedCode)
        {
            // Levels 0 and 1 both count as normal. A level outside 0 to 3 is counted in none of
            // the three boxes, so the boxes can add up to less than f.Count.
            int ok = f.Count(x => x.Level == 0 || x.Level == 1);
            int warn = f.Count(x => x.Level == 2);
            int bad = f.Count(x => x.Level == 3);
            // The headline follows the worst level: any danger item wins over caution counts. With
            // 0 danger and 2 caution items, it says there are two items to look at.
            string sum = bad > 0 ? "바로 확인이 필요한 항목이 있어요" : warn > 0 ? "살펴볼 항목이 " + warn + "개 있어요" : "큰 문제는 보이지 않아요";
            string note2 = "점검 시각 " + r.CheckedAt.ToString("yyyy-MM-dd HH:mm") + ". 불편한 증상을 고르면 원인을 같이 찾아 드려요. 부하·디스크 검사는 위 탭에서 할 수 있어요.";

            var sb = new StringBuilder();
            sb.Append("<div class=\"card sum flex\"><div class=\"txt\"><b>" + E(sum) + "</b><span>" + E(note2) + "</span></div>" +
                      "<div class=\"cnt c-ok\"><b>" + ok + "</b><span>정상</span></div>" +
                      "<div class=\"cnt c-warn\"><b>" + warn + "</b><span>주의</span></div>" +
                      "<div class=\"cnt c-bad\"><b>" + bad + "</b><span>위험</span></div></div>");

            // 증상 고르기
            var adviceOut = t.Symptoms.Count > 0 ? Html.AdviceHtml(Advisor.Build(r, t, t.Symptoms)) : "";
            // Advice is built only when symptoms were already chosen. A fresh scan shows the
            // picker with an empty advice area; when the page is redrawn with saved symptoms, they
            // are advised on again.
            sb.Append("<div class=\"card\"><h2>어떤 점이 불편하세요?</h2>" +
                "<p class=\"lead\">해당하는 증상을 모두 고르고 '원인 찾기'를 누르세요. 점검 값과 테스트 결과로 의심되는 곳과 해 볼 것을 알려 드려요.</p>" +
                "<div class=\"sym\" id=\"sym\">");
            foreach (var s in Advisor.Symptoms)
            {
                // Each symptom is a key and a label. The key goes unencoded into the checkbox
                // value and is matched against t.Symptoms to restore both the checked state and
                // the "on" class.
                var on = t.Symptoms.Contains(s[0]);
                sb.Append("<label" + (on ? " class=\"on\"" : "") + "><input type=\"checkbox\" value=\"" + s[0] + "\"" + (on ? " checked" : "") + " onclick=\"symToggle(this)\">" + E(s[1]) + "</label>");
            }
            sb.Append("</div><button class=\"btn b-ink\" onclick=\"findCause()\">원인 찾기</button><div id=\"advice\">" + adviceOut + "</div></div>");

            // 먼저 볼 항목 (주의·위험)
            var watch = f.Where(x => x.Level >= 2).OrderByDescending(x => x.Level).ToList();
            // Caution and danger findings come first, danger on top; LINQ's ordering is stable, so
            // findings with the same level keep their order from f.
            if (watch.Count > 0)
            {
                sb.Append("<div class=\"card\"><h2>먼저 볼 항목</h2>");
                foreach (var x in watch)
                    sb.Append(Row(new Finding(x.Section, x.Label == x.Section ? x.Label : x.Section + " · " + x.Label, x.Value, x.Detail, x.Level)));
                sb.Append("</div>");
            }

            // 정밀 테스트 결과
            var trows = TestRows(t);
            // Test rows reuse Row, and this card is left out when no test has a result.
            if (trows.Count > 0)
            {
                sb.Append("<div class=\"card\"><h2>정밀 테스트 결과</h2>");
                foreach (var x in trows) sb.Append(Row(x));
                sb.Append("</div>");
            }

            // 저장 / 원격지원
            sb.Append("<div class=\"card\" id=\"save\"><h2>결과 저장과 원격지원</h2>");
            // With no saved code, the consent box enables the save button. When clicked, the
            // button disables itself and shows a saving label before calling Save on the host, so
            // it cannot be clicked again while the save runs.
            if (string.IsNullOrEmpty(savedCode))
            {
                sb.Append("<label class=\"consent\"><input type=\"checkbox\" id=\"agree\" onclick=\"document.getElementById('saveBtn').disabled=!this.checked\">점검·테스트 결과(사양과 상태 값, 고른 증상)를 원격지원 상담을 위해 ITIT에 저장하는 데 동의합니다. 이름·연락처·PC 이름·사용자 계정·파일은 보내지 않으며, 저장한 결과는 1년 뒤 자동으로 지웁니다.</label>" +
                          "<button class=\"btn b-ink\" id=\"saveBtn\" disabled onclick=\"this.disabled=true;this.innerHTML='저장하는 중…';external.Save()\">동의하고 결과 저장</button>" +
                          "<button class=\"btn b-blue\" onclick=\"external.Remote()\">원격지원 신청</button>" +
                          "<button class=\"btn b-line\" onclick=\"external.Copy()\">결과 복사</button>" +
                          "<button class=\"btn b-line\" onclick=\"external.Rescan()\">다시 점검</button>" +
                          "<div id=\"saveMsg\" class=\"code\" style=\"display:none\"></div>");
                // The hint about saving after further tests appears only when some test result
                // exists.
                if (t.Any)
                    sb.Append("<p class=\"note\">테스트를 더 하고 저장하면 그 결과도 함께 저장돼요.</p>");
            }
            else
            {
                // Once saved, the code is shown encoded, and Save is offered again so newer test
                // results can be stored.
                sb.Append("<div class=\"code\">저장했어요. 원격지원을 신청할 때 진단번호가 함께 전달돼요.<b>" + E(savedCode) + "</b></div>" +
                          "<div style=\"margin-top:10px\"><button class=\"btn b-blue\" onclick=\"external.Remote()\">진단번호로 원격지원 신청</button>" +
                          "<button class=\"btn b-line\" onclick=\"external.Copy()\">진단번호와 결과 복사</button>" +
                          "<button class=\"btn b-line\" onclick=\"external.Save()\">새 테스트 결과로 다시 저장</button></div>");
            }
            sb.Append("</div>");

            // 항목별 전체 결과
            foreach (var sec in Evaluator.Sections)
            {
                // Full results follow the order of Evaluator.Sections and skip empty sections. A
                // finding whose section is not in that list never appears here, though it can
                // still show among the urgent items above.
                var rows = f.Where(x => x.Section == sec).ToList();
                if (rows.Count == 0) continue;
                sb.Append("<div class=\"card\"><h2>" + E(sec) + "</h2>");
                foreach (var x in rows) sb.Append(Row(x));
                sb.Append("</div>");
            }

            // The closing note is fixed text and does not depend on any of the arguments.
            sb.Append("<p class=\"note\">이 프로그램은 PC를 읽고 시험만 하고, 아무것도 설치하거나 설정을 바꾸지 않아요. 결과는 저장에 동의하실 때만 DORRATRO(dorratro.kr)로 보내요. 온도·SSD 수명은 PC에 따라 윈도우가 알려 주지 않는 경우가 있어요.</p>");
            return sb.ToString();
        }

    }
}
