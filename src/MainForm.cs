/*
 * Runs the whole checker in one window. An embedded browser page shows progress and results, and a
 * COM-visible bridge lets page script start, stop and query each test on this form. The full scan
 * starts on the first completed page load, then builds findings and renders the diagnosis. Later
 * tests mostly store their outcome in the shared TestResults object and re-render that diagnosis.
 * Worker tasks reach the page only through Ui, which queues work on the form thread, and Js, which
 * calls a named script function. Closing the form cancels running tests and disposes the sensors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuateRix
{
    /// <summary>
    /// User-facing text is Korean; each test method sends progress dictionaries to a page function
    /// and ends with a message built by End.
    /// </summary>
    public class MainForm : Form
    {
        private readonly WebBrowser web;
        private readonly Sensors sensors = new Sensors();
        /// <summary>
        /// Elevation state given by the caller; it goes to Collector.Run and the page shell, and
        /// the disk test refuses to run without it.
        /// </summary>
        private readonly bool admin;
        /// <summary>
        /// Used only when building the page shell.
        /// </summary>
        private readonly bool declined;
        private readonly TestResults tests = new TestResults();
        /// <summary>
        /// The length limit is raised to 4,194,304 characters so large diagnosis or sample payloads
        /// serialize instead of hitting the serializer's default limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        /// <summary>
        /// Null until the first scan completes; rendering, advice, saving and copying all check for
        /// null first.
        /// </summary>
        private PcReport report;
        private List<Finding> findings;
        /// <summary>
        /// Diagnosis code returned by a successful save; cleared at each scan start so an old code
        /// is never shown next to a new report.
        /// </summary>
        private string savedCode;
        /// <summary>
        /// Set and cleared on the form thread only, preventing overlapping scans.
        /// </summary>
        private bool scanning;
        /// <summary>
        /// Blocks a second save while a request is in flight.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Makes only the first DocumentCompleted start a scan; later completions do nothing.
        /// </summary>
        private bool ready;

        /// <summary>
        /// The CPU test is created once and reused, while the memory, disk and network tests get a
        /// fresh instance for every run.
        /// </summary>
        private CpuTest cpu;
        private MemTest mem;
        private DiskTest disk;
        private NetTest net;
        /// <summary>
        /// Filled by Disks; DiskStart accepts only an index found here, so the page must list disks
        /// before starting one.
        /// </summary>
        private List<DiskDrive> drives;

        public MainForm(bool admin, bool declined)
        {
            this.admin = admin;
            this.declined = declined;
            Text = "DORRATRO PC 점검";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1100, 820);
            MinimumSize = new Size(900, 620);
            BackColor = Color.FromArgb(250, 250, 248);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            web = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                IsWebBrowserContextMenuEnabled = false,
                AllowWebBrowserDrop = false,
                WebBrowserShortcutsEnabled = true,
                ObjectForScripting = new Bridge(this)
            };
            // Any navigation whose scheme is not about is cancelled, so the page built from
            // DocumentText never leaves for a link or a dropped file.
            web.Navigating += delegate(object s, WebBrowserNavigatingEventArgs e)
            {
                if (e.Url != null && e.Url.Scheme != "about") e.Cancel = true;
            };
            web.DocumentCompleted += delegate
            {
                if (!ready) { ready = true; StartScan(); }
            };
            Controls.Add(web);

            cpu = new CpuTest(sensors);
            // Each sample is serialized and handed to the page's mon function through Ui, so it
            // runs on the form thread whatever thread raises the event; samples before the page
            // script exists fail silently inside Js.
            sensors.Sample += delegate(SensorSample smp)
            {
                Ui(delegate { Js("mon", json.Serialize(smp.ToJson())); });
            };

            // Page and sensors start only after the form is shown, so the window handle exists for
            // BeginInvoke.
            Shown += delegate
            {
                web.DocumentText = Html.Shell(admin, declined);
                sensors.Start();
            };
            FormClosing += OnClosing;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // All four cancels share one try, so an exception from one skips the ones after
                // it.
                if (cpu != null) cpu.Cancel();
                if (mem != null) mem.Cancel();
                if (disk != null) disk.Cancel();
                if (net != null) net.Cancel();
            }
            catch { }
            // Disposal has its own try so it still runs when a cancel throws.
            try { sensors.Dispose(); } catch { }
        }

        private void Ui(Action a)
        {
            // BeginInvoke only queues the call; once the handle is gone the call is skipped, so
            // continuations finishing after close do nothing.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }
        private void Js(string fn, params object[] args)
        {
            // Script errors and missing functions are swallowed; a call before the document loads
            // is simply dropped.
            try { if (web.Document != null) web.Document.InvokeScript(fn, args); } catch { }
        }
        private void Send(string fn, Dictionary<string, object> o)
        {
            // Serialization happens later on the form thread, so the dictionary must not be
            // changed after this call.
            Ui(delegate { Js(fn, json.Serialize(o)); });
        }
        /// <summary>
        /// Builds the final message of a test with state end; keys in more overwrite the base keys,
        /// so a more entry named level would replace the level argument.
        /// </summary>
        private static Dictionary<string, object> End(string text, string level, Dictionary<string, object> more = null)
        {
            var d = new Dictionary<string, object>();
            d["state"] = "end"; d["text"] = text; d["level"] = level;
            if (more != null) foreach (KeyValuePair<string, object> kv in more) d[kv.Key] = kv.Value;
            return d;
        }

        // ---------- 전체 점검 ----------
        private void StartScan()
        {
            if (scanning) return;
            scanning = true;
            savedCode = null;
            // The step count is captured once and sent with every progress call, e.g. step index 2
            // with total 8.
            int total = Collector.Steps.Length;
            Task.Run(delegate { return Collector.Run(admin, delegate(int i) { Ui(delegate { Js("setStep", i, total); }); }); })
                .ContinueWith(delegate(Task<PcReport> t)
                {
                    Ui(delegate
                    {
                        scanning = false;
                        // A failed collection still yields an empty report carrying only the admin
                        // flag, so evaluation and rendering continue instead of leaving the page
                        // stuck.
                        report = t.IsFaulted ? new PcReport { Admin = admin } : t.Result;
                        findings = Evaluator.Evaluate(report);
                        ShowDiag();
                    });
                });
        }

        private void ShowDiag()
        {
            if (report == null) return;
            // Re-renders the full diagnosis from the report, findings, test results and saved
            // code; each test calls it after storing its outcome.
            Js("diagHtml", Html.DiagResult(report, findings, tests, savedCode));
        }

        // ---------- JS 브리지 ----------
        internal void DoRescan()
        {
            if (scanning) return;
            // One list item per step with id s plus the zero-based index and a one-based label,
            // e.g. the first step becomes id s0 showing 1; step names are HTML-encoded.
            string steps = string.Join("", Collector.Steps.Select(delegate(string x, int i)
                { return "<li id=\"s" + i + "\"><em>" + (i + 1) + "</em>" + System.Net.WebUtility.HtmlEncode(x) + "</li>"; }));
            Js("diagHtml", "<div class=\"card\"><h2>다시 점검하는 중이에요 <span class=\"tag\" id=\"scanPct\">0%</span></h2>" +
                "<div class=\"bar\"><i id=\"scanBar\"></i></div><ul class=\"steps\">" + steps + "</ul></div>");
            StartScan();
        }

        internal string DoAdvise(string csv)
        {
            // Splits on commas, trims, keeps only values equal to the first element of some
            // Advisor.Symptoms entry, and removes duplicates, so " a, a,zz" gives just a when only
            // a is known. Symptoms are stored even when no report exists yet.
            tests.Symptoms = (csv ?? "").Split(',').Select(delegate(string x) { return x.Trim(); })
                .Where(delegate(string x) { return Advisor.Symptoms.Any(delegate(string[] s) { return s[0] == x; }); })
                .Distinct().ToList();
            if (report == null) return "<p class=\"note\">점검이 끝난 뒤에 다시 눌러 주세요.</p>";
            return Html.AdviceHtml(Advisor.Build(report, tests, tests.Symptoms));
        }

        // ---------- CPU ----------
        internal void CpuBench()
        {
            if (cpu.Running) return;
            Task.Run(delegate
            {
                return cpu.Bench(delegate(string t, int p)
                {
                    Send("onCpu", new Dictionary<string, object>()
                    {
                        { "state", "bench" }, { "text", t + "이에요…" }, { "pct", p }
                    });
                });
            }).ContinueWith(delegate(Task<CpuResult> t)
            {
                // Only scores and thread count are merged into an existing CPU result, so fields
                // from an earlier stress run survive; Stop becomes done only when nothing had set
                // it. The merge runs on the form thread, which reads the result to show and save it.
                CpuResult r = t.IsFaulted ? null : t.Result;
                if (r != null && r.ScoreMulti.HasValue)
                {
                    Ui(delegate
                    {
                        if (tests.Cpu == null) tests.Cpu = new CpuResult();
                        tests.Cpu.ScoreSingle = r.ScoreSingle;
                        tests.Cpu.ScoreMulti = r.ScoreMulti;
                        tests.Cpu.Threads = r.Threads;
                        if (tests.Cpu.Stop == null) tests.Cpu.Stop = "done";
                    });
                    Send("onCpu", End("한 코어 " + r.ScoreSingle + "점, 전체 코어(" + r.Threads + "개) " + r.ScoreMulti + "점이에요. 이 프로그램으로 잰 점수끼리 비교할 수 있어요.", "ok",
                        new Dictionary<string, object> { { "single", r.ScoreSingle }, { "multi", r.ScoreMulti } }));
                    Ui(ShowDiag);
                }
                else Send("onCpu", End("점수를 재지 못했어요.", "warn", null));
            });
        }

        internal void CpuStart(int seconds)
        {
            if (cpu.Running) return;
            // The result recorded before this run is handed to Stress, and whatever Stress returns
            // replaces tests.Cpu entirely.
            var keep = tests.Cpu;
            Task.Run(delegate
            {
                return cpu.Stress(seconds, keep, delegate(Dictionary<string, object> d) { Send("onCpu", d); });
            }).ContinueWith(delegate(Task<CpuResult> t)
            {
                CpuResult r = t.IsFaulted ? null : t.Result;
                if (r == null) { Send("onCpu", End("부하 테스트를 하지 못했어요.", "bad", null)); return; }
                tests.Cpu = r;
                string text;
                string level;
                // Checks run in a fixed order: heat stop, then calculation errors, then clock
                // drop, then an internal error stop, and only then success.
                if (r.Stop == "heat")
                {
                    text = "온도가 " + CpuTest.HeatLimit + "°C에 닿아 자동으로 멈췄어요. CPU 쿨러·서멀구리스·먼지를 확인해 보세요.";
                    level = "bad";
                }
                else if (r.Errors > 0)
                {
                    text = "계산 오류가 " + r.Errors + "건 나왔어요. 과열·오버클럭·전원·메모리 문제일 수 있어요.";
                    level = "bad";
                }
                else if (r.ClockDrop)
                {
                    text = "오류는 없지만 CPU 속도가 처음보다 크게 떨어졌어요. 발열이나 전원 설정 때문일 수 있어요.";
                    level = "warn";
                }
                else if (r.Stop == "error") { text = "테스트 중 문제가 생겨 멈췄어요."; level = "warn"; }
                else
                {
                    // For example 300 seconds with a peak of 71.6 reports 300 seconds and 72°C; a
                    // user stop adds a stopped-midway prefix.
                    text = (r.Stop == "user" ? "중간에 멈췄어요. " : "") + r.Seconds + "초 동안 계산 오류 없이 버텼어요"
                        + (r.MaxTemp.HasValue ? " (최고 " + Math.Round(r.MaxTemp.Value) + "°C)" : "") + ".";
                    level = "ok";
                }
                Send("onCpu", End(text, level, null));
                Ui(ShowDiag);
            });
        }

        internal void CpuStop() { cpu.Cancel(); }

        // ---------- GPU ----------
        internal void GpuDone(string js)
        {
            // Called from page script with a JSON summary; any parse or conversion failure is
            // swallowed and the previous GPU result stays.
            try
            {
                Dictionary<string, object> o = json.Deserialize<Dictionary<string, object>>(js);
                Func<string, double?> num = delegate(string k)
                {
                    object v;
                    if (!o.TryGetValue(k, out v) || v == null) return null;
                    return Convert.ToDouble(v);
                };
                // Missing average, minimum, seconds or level become 0, while missing temperature
                // and load stay null.
                tests.Gpu = new GpuResult
                {
                    AvgFps = num("avg").GetValueOrDefault(),
                    MinFps = num("min").GetValueOrDefault(),
                    Seconds = (int)num("seconds").GetValueOrDefault(),
                    Level = (int)num("level").GetValueOrDefault(),
                    MaxTemp = num("maxTemp"),
                    MaxLoad = num("maxLoad"),
                    Renderer = o.ContainsKey("renderer") ? Convert.ToString(o["renderer"]) : null,
                    Stop = o.ContainsKey("stop") ? Convert.ToString(o["stop"]) : null
                };
                // The renderer string is cut to at most 80 characters.
                if (tests.Gpu.Renderer != null && tests.Gpu.Renderer.Length > 80) tests.Gpu.Renderer = tests.Gpu.Renderer.Substring(0, 80);
                ShowDiag();
            }
            catch { }
        }

        // ---------- 메모리 ----------
        internal string MemInfo()
        {
            // Byte counts are divided by 1,048,576 to get MiB, e.g. 8,589,934,592 bytes becomes
            // 8192.
            ulong total; ulong free = Sensors.AvailablePhys(out total);
            return json.Serialize(new Dictionary<string, object>
            {
                { "max", MemTest.MaxMB() },
                { "free", (long)(free / 1048576UL) },
                { "total", (long)(total / 1048576UL) }
            });
        }

        internal void MemStart(int mb, int passes)
        {
            if (mem != null && mem.Running) return;
            // The requested size is capped at the largest size MemTest allows; below 256 MB after
            // capping, the run is refused with zero errors.
            mb = Math.Min(mb, MemTest.MaxMB());
            if (mb < 256) { Send("onMem", End("비어 있는 메모리가 너무 적어요. 다른 프로그램을 닫고 다시 해 주세요.", "warn", new Dictionary<string, object> { { "errors", 0 } })); return; }
            mem = new MemTest();
            // The local copy keeps the continuation tied to this run's instance.
            MemTest t = mem;
            // Passes are clamped to 1 through 8, so 0 becomes 1 and 20 becomes 8.
            int p = Math.Max(1, Math.Min(passes, 8));
            Task.Run(delegate { return t.Run(mb, p, delegate(Dictionary<string, object> d) { Send("onMem", d); }); })
                .ContinueWith(delegate(Task<MemResult> done)
                {
                    MemResult r = done.IsFaulted ? null : done.Result;
                    if (r == null) { Send("onMem", End("메모리 검사를 하지 못했어요.", "bad", new Dictionary<string, object> { { "errors", 0 } })); return; }
                    // A run stopped before any finished pass and without errors is not stored, so
                    // it cannot erase an earlier result.
                    if (r.PassesDone > 0 || r.Errors > 0) tests.Mem = r;
                    string text;
                    string level;
                    if (r.Errors > 0)
                    {
                        text = "틀린 곳이 " + r.Errors + "건 나왔어요. 메모리(램) 불량일 수 있어요. 한 개씩 꽂아 보거나 윈도우 메모리 진단으로 다시 확인해 보세요.";
                        level = "bad";
                    }
                    else if (r.Stop == "error") { text = "메모리를 충분히 빌리지 못해 멈췄어요. 다른 프로그램을 닫고 크기를 줄여 다시 해 주세요."; level = "warn"; }
                    else if (r.Stop == "user") { text = "중간에 멈췄어요. 거기까지는 틀린 곳이 없었어요."; level = ""; }
                    else { text = Math.Round(r.MB / 1024.0, 1) + "GB를 " + r.PassesDone + "번 검사했고 틀린 곳이 없어요."; level = "ok"; }
                    Send("onMem", End(text, level, new Dictionary<string, object>
                    {
                        { "errors", r.Errors }, { "write", r.WriteMBs }, { "read", r.ReadMBs }
                    }));
                    Ui(ShowDiag);
                });
        }
        internal void MemStop() { if (mem != null) mem.Cancel(); }

        internal void MdSched()
        {
            // Asks first, because the Windows tool can restart the PC at once; it is launched
            // through the shell.
            if (MessageBox.Show(this, "윈도우 메모리 진단을 열까요?\n\n진단 창에서 '지금 다시 시작하여 문제 확인'을 누르면 PC가 바로 다시 시작해요. 열려 있는 문서는 먼저 저장해 주세요.",
                "DORRATRO PC 점검", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mdsched.exe") { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "윈도우 메모리 진단을 열지 못했어요. 시작 메뉴에서 'Windows 메모리 진단'을 찾아 실행해 주세요.", "DORRATRO PC 점검"); }
        }

        // ---------- 디스크 ----------
        internal string Disks()
        {
            // A listing failure leaves an empty list, so the page receives [] and every DiskStart
            // finds no drive.
            try { drives = DiskTest.List(report); } catch { drives = new List<DiskDrive>(); }
            var list = drives.Select(delegate(DiskDrive d)
            {
                // Size is rounded to whole GB for the page.
                return new Dictionary<string, object>
                {
                    { "index", d.Index }, { "model", d.Model }, { "media", d.Media }, { "bus", d.Bus },
                    { "size", Math.Round(d.SizeGB) }, { "system", d.IsSystem }
                };
            }).ToList();
            return json.Serialize(list);
        }

        internal void DiskStart(int index, string mode)
        {
            if (disk != null && disk.Running) return;
            DiskDrive d = drives == null ? null : drives.FirstOrDefault(delegate(DiskDrive x) { return x.Index == index; });
            if (d == null) return;
            // Any unknown mode falls back to the speed test.
            if (mode != "speed" && mode != "sample" && mode != "full") mode = "speed";
            if (!admin)
            {
                // Without elevation the page gets a failure message followed by an empty end
                // message, and nothing runs.
                Send("onDisk", new Dictionary<string, object> { { "state", "fail" }, { "message", "디스크 검사는 관리자 권한이 있어야 해요. 위쪽 '일반 권한'을 눌러 관리자로 다시 열어 주세요." } });
                Send("onDisk", End(null, null, null));
                return;
            }
            disk = new DiskTest();
            DiskTest dt = disk;
            Task.Run(delegate { return dt.Run(d, mode, delegate(Dictionary<string, object> x) { Send("onDisk", x); }); })
                .ContinueWith(delegate(Task<DiskResult> t)
                {
                    DiskResult r = t.IsFaulted ? null : t.Result;
                    // A fault or error stop sends an empty end and stores nothing.
                    if (r == null || r.Stop == "error") { Send("onDisk", End(null, null, null)); return; }
                    tests.SetDisk(r);
                    string text;
                    string level;
                    // Speed mode reports only speed; the sample and full modes are judged on
                    // unreadable blocks first, then very slow ones.
                    if (mode == "speed")
                    {
                        text = "연속 읽기 " + Math.Round(r.SeqMBs.GetValueOrDefault()) + " MB/s, 무작위 읽기 " + Math.Round(r.Iops.GetValueOrDefault()) + " IOPS예요." + SpeedHint(d, r);
                        level = "ok";
                    }
                    else if (r.Errors > 0)
                    {
                        text = "읽지 못한 곳이 " + r.Errors + "칸 있어요. 중요한 파일을 먼저 백업하고 디스크 교체를 검토해 주세요.";
                        level = "bad";
                    }
                    else if (r.VerySlow > 0)
                    {
                        text = "매우 느린 곳이 " + r.VerySlow + "칸 있어요. 배드섹터가 생기기 시작했을 수 있어요. 백업해 두는 게 좋아요.";
                        level = "warn";
                    }
                    else { text = (r.Stop == "user" ? "중간에 멈췄어요. 거기까지는 " : "") + "읽기 오류와 매우 느린 곳이 없어요."; level = "ok"; }
                    Send("onDisk", End(text, level, null));
                    Ui(ShowDiag);
                });
        }

        private static string SpeedHint(DiskDrive d, DiskResult r)
        {
            // A missing speed counts as 0, so an SSD or HDD without a measurement always gets a
            // hint.
            double s = r.SeqMBs.GetValueOrDefault();
            // NVMe is detected by a case-insensitive substring match on the bus text.
            bool nvme = (d.Bus ?? "").IndexOf("NVMe", StringComparison.OrdinalIgnoreCase) >= 0;
            // Thresholds are 800 MB/s for NVMe SSDs, 300 for other SSDs and 60 for HDDs; e.g. a
            // SATA SSD at 250 gets the SATA hint, and other media get none.
            if (d.Media == "SSD" && nvme && s < 800) return " NVMe SSD 치고 느린 편이에요. 남은 공간·발열을 확인해 보세요.";
            if (d.Media == "SSD" && !nvme && s < 300) return " SSD 치고 느린 편이에요. SATA 연결 방식이나 남은 공간을 확인해 보세요.";
            if (d.Media == "HDD" && s < 60) return " 하드디스크 치고도 느린 편이에요. 표면 검사를 해 보세요.";
            return "";
        }

        internal void DiskStop() { if (disk != null) disk.Cancel(); }

        // ---------- 네트워크 ----------
        internal void NetStart()
        {
            if (net != null && net.Running) return;
            net = new NetTest();
            NetTest t = net;
            Task.Run(delegate { return t.Run(delegate(Dictionary<string, object> d) { Send("onNet", d); }); })
                .ContinueWith(delegate(Task<NetResult> done)
                {
                    NetResult r = done.IsFaulted ? null : done.Result;
                    // Nothing measured together with an error stop gives an empty end carrying
                    // down 0, and no result is stored.
                    if (r == null || (r.Down == null && r.Stop == "error")) { Send("onNet", End(null, null, new Dictionary<string, object> { { "down", 0 } })); return; }
                    if (r.Down != null) tests.Net = r;
                    string text = r.Down != null
                        ? "내려받기 " + Math.Round(r.Down.Value, 1) + " Mbps, 올리기 " + (r.Up != null ? Math.Round(r.Up.Value, 1).ToString() : "?") + " Mbps, 응답 " + (r.Ping != null ? Math.Round(r.Ping.Value) + "ms" : "?") + "예요."
                        : "중간에 멈췄어요.";
                    // Warn below 20 Mbps download or above 80 ms ping; a null ping compares false,
                    // so e.g. 50 Mbps with 95 ms warns but 50 Mbps with no ping does not.
                    string level = r.Down != null ? (r.Down.Value < 20 || r.Ping > 80 ? "warn" : "ok") : "";
                    if (level == "warn") text += " 인터넷이 느리거나 응답이 늦은 편이에요.";
                    Send("onNet", End(text, level, new Dictionary<string, object> { { "down", r.Down.GetValueOrDefault() } }));
                    Ui(ShowDiag);
                });
        }
        internal void NetStop() { if (net != null) net.Cancel(); }

        // ---------- 저장 · 원격지원 · 복사 ----------
        internal void DoSave()
        {
            if (report == null || saving) return;
            saving = true;
            // The payload is built on the form thread from the state at click time, before the
            // request runs.
            var payload = Evaluator.Payload(report, findings, tests);
            Task.Run(delegate { return Api.Save(payload); }).ContinueWith(delegate(Task<Api.Result> t)
            {
                Ui(delegate
                {
                    saving = false;
                    Api.Result res = t.IsFaulted ? new Api.Result { Message = "저장하지 못했어요. 인터넷 연결을 확인하고 다시 눌러 주세요." } : t.Result;
                    if (res.Code != null)
                    {
                        savedCode = res.Code;
                        // The handoff runs in the background after a code is obtained, and its
                        // outcome is ignored.
                        Task.Run(delegate { Api.Handoff(res.Code); });
                        ShowDiag();
                    }
                    else Js("saveFail", System.Net.WebUtility.HtmlEncode(res.Message ?? "저장하지 못했어요."));
                });
            });
        }

        internal void DoRemote()
        {
            // The saved code, when present, is URL-escaped into the diagnosis query.
            Program.OpenUrl("https://dorratro.example/remote/" + (savedCode != null ? "?diagnosis=" + Uri.EscapeDataString(savedCode) : ""));
        }

        internal void DoCopy()
        {
            if (report == null) return;
            try
            {
                // Clipboard failures are swallowed; with a saved code the user gets a message box,
                // otherwise only a page toast.
                Clipboard.SetText(Evaluator.PlainText(report, findings, tests, savedCode));
                if (savedCode == null) Js("toast", "결과를 복사했어요. 카카오톡이나 문자에 붙여 넣을 수 있어요.");
                else MessageBox.Show(this, "진단번호와 결과를 복사했어요.", "DORRATRO PC 점검", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { }
        }

        internal void DoElevate()
        {
            // Elevation is refused while a CPU, disk or memory test runs.
            if ((cpu != null && cpu.Running) || (disk != null && disk.Running) || (mem != null && mem.Running))
            {
                MessageBox.Show(this, "돌고 있는 검사를 멈춘 뒤에 눌러 주세요.", "DORRATRO PC 점검");
                return;
            }
            Program.RestartAsAdmin();
        }

        /// <summary>
        /// ComVisible exposes this object to page script as the browser's scripting object; each
        /// method forwards to the form.
        /// </summary>
        [ComVisible(true)]
        public class Bridge
        {
            private readonly MainForm f;
            public Bridge(MainForm f) { this.f = f; }
            public void Save() { f.DoSave(); }
            public void Remote() { f.DoRemote(); }
            public void Copy() { f.DoCopy(); }
            public void Rescan() { f.DoRescan(); }
            public void Elevate() { f.DoElevate(); }
            public string Advise(string csv) { return f.DoAdvise(csv); }
            public void CpuBench() { f.CpuBench(); }
            /// <summary>
            /// Numbers from script arrive as untyped objects; a missing or unreadable value gives
            /// 300 seconds.
            /// </summary>
            public void CpuStart(object seconds) { f.CpuStart(ToInt(seconds, 300)); }
            public void CpuStop() { f.CpuStop(); }
            public void GpuDone(string js) { f.GpuDone(js); }
            public string MemInfo() { return f.MemInfo(); }
            /// <summary>
            /// Defaults are 1024 MB and one pass.
            /// </summary>
            public void MemStart(object mb, object passes) { f.MemStart(ToInt(mb, 1024), ToInt(passes, 1)); }
            public void MemStop() { f.MemStop(); }
            public void MdSched() { f.MdSched(); }
            public string Disks() { return f.Disks(); }
            /// <summary>
            /// A missing or unreadable index becomes -1.
            /// </summary>
            public void DiskStart(object index, object mode) { f.DiskStart(ToInt(index, -1), Convert.ToString(mode)); }
            public void DiskStop() { f.DiskStop(); }
            public void NetStart() { f.NetStart(); }
            public void NetStop() { f.NetStop(); }
            private static int ToInt(object o, int def)
            {
                // Converts through double and then rounds to int, so 2.6 becomes 3; null or text
                // that does not parse gives the default.
                try { return o == null ? def : Convert.ToInt32(Convert.ToDouble(o)); } catch { return def; }
            }
        }
    }
}
