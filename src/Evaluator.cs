/*
 * Turns a collected PC report into graded findings, a nested data payload and a copyable text
 * summary. Evaluate walks the report section by section and appends one finding per disk, volume,
 * memory module, sensor or Windows fact, each with a level: -1 unknown, 0 normal, 1 note, 2
 * warning, 3 danger. Payload and PlainText both take that finding list, so Evaluate must run
 * first; Payload counts and quotes the warning and danger rows, and PlainText groups rows by the
 * Sections order. Optional test results are folded in through TestsJson for the payload and
 * through Html.TestRows for the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuateRix
{
    public static class Evaluator
    {
        /// <summary>
        /// Invariant culture keeps number formats the same on every machine, for example 1234.5
        /// with "N1" always prints "1,234.5".
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Order in which PlainText prints sections; a finding is printed only if its section
        /// string matches one of these exactly.
        /// </summary>
        public static readonly string[] Sections =
            { "저장장치", "온도", "메모리", "CPU", "그래픽", "배터리", "윈도우", "안정성" };

        /// <summary>
        /// Fixed-decimal number with thousands separators, e.g. N(12345) gives "12,345" and
        /// N(3.456, 1) gives "3.5".
        /// </summary>
        static string N(double v, int d = 0) { return v.ToString("N" + d, Inv); }
        /// <summary>
        /// Picks GB or TB with one decimal only for small or fractional values: 7.5 gives "7.5GB",
        /// 8 gives "8GB", 512 gives "512GB", 2000 gives "2.0TB", 12000 gives "12TB".
        /// </summary>
        static string Gb(double gb)
        {
            if (gb >= 1000) return N(gb / 1000, gb >= 10000 ? 0 : 1) + "TB";
            return N(gb, gb >= 10 || gb % 1 == 0 ? 0 : 1) + "GB";
        }

        // 측정값 → 사람이 읽을 결과
        public static List<Finding> Evaluate(PcReport r)
        {
            // Findings are appended in section order, so the list order is also the display order
            // within each section.
            var f = new List<Finding>();
            // Argument order is section, label, value, detail, level.
            Action<string,string,string,string,int> add = (s, l, v, d, lv) => f.Add(new Finding(s, l, v, d, lv));
            // Shown wherever a value could not be read: if the check already ran as administrator
            // the PC simply does not report it, otherwise a rerun as administrator may succeed.
            string needAdmin = r.Admin ? "이 PC는 이 값을 윈도우에 알려 주지 않아요." : "관리자 권한으로 다시 점검하면 확인할 수 있어요.";

            // ---------------- 저장장치 ----------------
            if (r.Disks.Count == 0) add("저장장치", "디스크", "확인 못 함", "디스크 정보를 읽지 못했어요.", -1);
            // One-based counter used to number disks only when there is more than one.
            int di = 0;
            foreach (var d in r.Disks)
            {
                di++;
                // Builds a kind such as "NVMe SSD"; a USB bus overrides that prefix, and a missing
                // media type falls back to a generic disk word.
                string kind = (d.Bus == "NVMe" ? "NVMe " : "") + (d.Media ?? "디스크");
                if (d.Bus == "USB") kind = "USB 연결 " + (d.Media ?? "디스크");
                var nums = new List<string> { kind, Gb(d.SizeGB) };
                if (d.IsSystem) nums.Add("윈도우 설치됨");
                string label = r.Disks.Count > 1 ? "디스크 " + di : "디스크";

                // Levels only rise within a disk: danger conditions set 3 outright, warnings use
                // Math.Max so an earlier 3 is never lowered.
                int lv = 0;
                List<string> notes = new List<string>();
                // HealthCode 2 is treated as failed (danger) and 1 as a warning; 0 is the healthy
                // code used below, any other value adds nothing here.
                if (d.HealthCode == 2) { lv = 3; notes.Add("윈도우가 이 디스크를 '고장'으로 판단했어요. 바로 백업하세요."); }
                else if (d.HealthCode == 1) { lv = Math.Max(lv, 2); notes.Add("윈도우가 이 디스크에 '경고'를 표시했어요. 백업을 권해요."); }

                // Wear is shown for SSDs, or for any drive reporting nonzero wear; e.g. WearPct 75
                // gives 25% life left, which is ≤30 and so a warning.
                if (d.WearPct.HasValue && (d.Media == "SSD" || d.WearPct > 0))
                {
                    int life = 100 - d.WearPct.Value;
                    nums.Add("수명 " + life + "% 남음");
                    if (life <= 10) { lv = 3; notes.Add("SSD 수명이 거의 끝났어요. 교체를 권해요."); }
                    else if (life <= 30) { lv = Math.Max(lv, 2); notes.Add("SSD 수명이 30% 이하로 남았어요."); }
                }
                if (d.TempC.HasValue)
                {
                    nums.Add(d.TempC + "°C");
                    bool hdd = d.Media == "HDD";
                    // HDDs get lower limits than other media: an SSD at 70°C passes 65 and is a
                    // warning, while an HDD at 50°C passes 48 and is a warning.
                    int hot = hdd ? 55 : 75, warm = hdd ? 48 : 65;
                    if (d.TempC >= hot) { lv = 3; notes.Add("디스크 온도가 너무 높아요."); }
                    else if (d.TempC >= warm) { lv = Math.Max(lv, 2); notes.Add("디스크 온도가 조금 높아요. 통풍을 확인하세요."); }
                }
                if (d.PowerOnHours.HasValue) nums.Add("사용 " + N(d.PowerOnHours.Value) + "시간");
                // Missing counters count as zero, so a disk with 2 read errors and no write
                // counter reports 2 errors at warning level.
                if ((d.ReadErrors ?? 0) > 0 || (d.WriteErrors ?? 0) > 0)
                {
                    lv = Math.Max(lv, 2);
                    notes.Add("고칠 수 없는 읽기·쓰기 오류가 " + N((d.ReadErrors ?? 0) + (d.WriteErrors ?? 0)) + "번 기록돼 있어요.");
                }
                // Without reliability data only the failure flag is known; a failed disk is
                // already danger, so the admin hint is skipped for it.
                if (!d.ReliabilityRead && d.HealthCode != 2)
                {
                    notes.Add("수명·온도: " + needAdmin);
                    // If nothing else raised the level and Windows did not report healthy, the
                    // disk is marked unknown rather than normal.
                    if (lv == 0 && d.HealthCode != 0) lv = -1;
                }
                // A system disk on an HDD is lifted from normal to note only; an unknown (-1) or
                // higher level is kept as is.
                if (d.IsSystem && d.Media == "HDD") { if (lv == 0) lv = 1; notes.Add("윈도우가 HDD에 설치돼 있어 느릴 수 있어요. SSD로 바꾸면 많이 빨라져요."); }
                // A healthy disk with no notes gets an explicit "normal" note; for other health
                // codes an empty string is added and then filtered out on the next line.
                if (lv == 0 && notes.Count == 0) notes.Add(d.HealthCode == 0 ? "윈도우 판단: 정상" : "");
                add("저장장치", label, d.Model + " · " + string.Join(" · ", nums), string.Join(" ", notes.Where(x => x != "")), lv);
            }
            // Separate danger row for the count of disks that predicted their own failure.
            if (r.SmartPredictFail > 0)
                add("저장장치", "SMART 고장 예측", r.SmartPredictFail + "개 디스크",
                    "디스크 스스로 '곧 고장 날 수 있음'을 알렸어요. 바로 백업하세요.", 3);

            // Ordering by IsSystem descending puts the system volume first.
            foreach (var v in r.Volumes.OrderByDescending(x => x.IsSystem))
            {
                // A zero-size volume counts as 100% free so the division never runs on zero.
                double freePc = v.SizeGB > 0 ? v.FreeGB * 100 / v.SizeGB : 100;
                int lv = 0; string note = "";
                // Either a low percentage or a low absolute amount triggers: 12GB free of 500GB is
                // 2.4%, below 3, so danger; 20GB free of 256GB is 7.8%, below 10, so warning.
                if (freePc < 3 || v.FreeGB < 5) { lv = 3; note = "남은 공간이 거의 없어요. 윈도우 업데이트와 속도에 문제가 생길 수 있어요."; }
                else if (freePc < 10 || v.FreeGB < 15) { lv = 2; note = "남은 공간이 부족해요. 필요 없는 파일을 정리하세요."; }
                add("저장장치", v.Drive + " 드라이브", Gb(v.FreeGB) + " 남음 / 전체 " + Gb(v.SizeGB) + " (" + N(freePc, 0) + "% 비어 있음)", note, lv);
            }

            // ---------------- 온도 ----------------
            if (r.TempC.HasValue)
            {
                // Board sensor: 90°C or more is danger, 80°C or more is warning.
                int lv = r.TempC >= 90 ? 3 : r.TempC >= 80 ? 2 : 0;
                add("온도", "메인보드 온도 센서", N(r.TempC.Value) + "°C",
                    (lv == 3 ? "온도가 매우 높아요. 먼지 청소와 쿨러 점검을 권해요. " : lv == 2 ? "온도가 높은 편이에요. 통풍을 확인하세요. " : "") +
                    "메인보드가 윈도우에 알려 주는 값이라 CPU 코어 온도와 조금 다를 수 있어요.", lv);
            }
            else add("온도", "메인보드 온도 센서", "확인 못 함", "이 PC는 온도 센서 값을 윈도우에 알려 주지 않아요. 정확한 CPU 온도는 원격지원에서 전용 프로그램으로 확인해 드려요.", -1);

            {
                // Only the hottest disk is listed here and always at level 0, since each disk's
                // temperature was already graded in the storage section.
                var hot = r.Disks.Where(d => d.TempC.HasValue).OrderByDescending(d => d.TempC).FirstOrDefault();
                if (hot != null) add("온도", "디스크 온도", hot.TempC + "°C" + (hot.TempMaxC.HasValue ? " (기록된 최고 " + hot.TempMaxC + "°C)" : ""), hot.Model, 0);
            }

            // ---------------- 메모리 ----------------
            {
                // Prefers the installed total and falls back to the amount Windows can see; 0
                // means neither was read.
                double total = r.RamTotalGB ?? r.RamVisibleGB ?? 0;
                if (total > 0)
                {
                    // The 7.5GB cutoff lets an 8GB machine that reports slightly less, such as
                    // 7.8GB, still count as normal.
                    int lv = total < 7.5 ? 2 : 0;
                    // Type and speed come from the first module that reports a type and the
                    // highest reported speed.
                    string type = r.Ram.Select(m => m.Type).FirstOrDefault(t => t != null);
                    // With no module reporting MHz, DefaultIfEmpty yields a single null and Max
                    // returns null, so no speed is shown.
                    int? mhz = r.Ram.Where(m => m.MHz.HasValue).Select(m => m.MHz).DefaultIfEmpty().Max();
                    add("메모리", "설치된 메모리", Gb(total) + (type != null ? " " + type : "") + (mhz.HasValue ? " " + N(mhz.Value) + "MHz" : ""), lv == 2 ? "윈도우 10·11을 쾌적하게 쓰려면 8GB 이상을 권해요." : "", lv);
                }
                else add("메모리", "설치된 메모리", "확인 못 함", "", -1);

                if (r.RamSlots.HasValue)
                {
                    int used = r.Ram.Count, slots = r.RamSlots.Value;
                    // Clamped at zero in case more modules are listed than the board reports
                    // slots.
                    int free = Math.Max(0, slots - used);
                    string sub = free > 0 ? "빈 슬롯이 " + free + "개 있어 메모리를 더 꽂을 수 있어요." : "모든 슬롯을 쓰고 있어요.";
                    int lv = 0;
                    // Single-channel hint needs exactly one module in a board with two or more
                    // slots; an unknown IsLaptop counts as not a laptop.
                    if (used == 1 && slots >= 2 && r.IsLaptop != true)
                    {
                        sub += " 메모리가 1개만 꽂혀 있어 싱글 채널로 동작해요. 같은 메모리를 1개 더 꽂으면 빨라질 수 있어요.";
                        lv = 1;
                    }
                    add("메모리", "메모리 슬롯", used + "개 사용 / 전체 " + slots + "개", sub + " 메인보드가 알려 준 슬롯 수라서, 노트북은 실제와 다를 수 있어요.", lv);
                }

                int mi = 0;
                foreach (var m in r.Ram)
                {
                    mi++;
                    var nums = new List<string> { Gb(m.GB) };
                    if (m.Type != null) nums.Add(m.Type);
                    if (m.MHz.HasValue) nums.Add(N(m.MHz.Value) + "MHz");
                    if (m.Maker != null) nums.Add(m.Maker);
                    if (m.Part != null) nums.Add(m.Part);
                    // The module's own slot name is used when present, otherwise a numbered
                    // generic label.
                    add("메모리", m.Slot ?? "메모리 " + mi, string.Join(" · ", nums), "", 0);
                }
                // 85% or more in use is only a note, since it reflects the moment of the check.
                if (r.RamUsedPct.HasValue)
                    add("메모리", "지금 사용량", r.RamUsedPct + "%", r.RamUsedPct >= 85 ? "지금 메모리를 많이 쓰고 있어요. 열린 프로그램이 많으면 느려질 수 있어요." : "", r.RamUsedPct >= 85 ? 1 : 0);
            }

            // ---------------- CPU ----------------
            {
                if (r.CpuName != null)
                {
                    var bits = new List<string>();
                    if (r.CpuCores.HasValue) bits.Add(r.CpuCores + "코어");
                    if (r.CpuThreads.HasValue) bits.Add(r.CpuThreads + "스레드");
                    // Base clock in GHz with one or two decimals: 3600 gives "3.6GHz", 3450 gives
                    // "3.45GHz".
                    if (r.CpuMHz.HasValue) bits.Add("기본 " + (r.CpuMHz.Value / 1000.0).ToString("0.0#", Inv) + "GHz");
                    add("CPU", "CPU", r.CpuName + (bits.Count > 0 ? " · " + string.Join(" · ", bits) : ""), "", 0);
                }
                else add("CPU", "CPU", "확인 못 함", "", -1);
                // 80% or more during the check is a note.
                if (r.CpuLoad.HasValue)
                    add("CPU", "점검할 때 사용량", r.CpuLoad + "%", r.CpuLoad >= 80 ? "점검하는 동안 CPU를 많이 쓰고 있었어요. 뒤에서 도는 프로그램이 있을 수 있어요." : "", r.CpuLoad >= 80 ? 1 : 0);
            }

            // ---------------- 그래픽 ----------------
            {
                if (r.Gpus.Count == 0) add("그래픽", "그래픽", "확인 못 함", "", -1);
                foreach (var g in r.Gpus)
                {
                    // Name match catches Windows' fallback display adapter in English or Korean,
                    // meaning no vendor driver is installed.
                    bool basic = g.Name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0 || g.Name.IndexOf("Basic Render", StringComparison.OrdinalIgnoreCase) >= 0 || g.Name.Contains("기본 디스플레이");
                    var nums = new List<string> { g.Name };
                    // Video memory under 0.5GB is left out of the description.
                    if (g.VramGB.HasValue && g.VramGB >= 0.5) nums.Add("메모리 " + Gb(g.VramGB.Value));
                    if (g.DriverDate.HasValue) nums.Add("드라이버 " + g.DriverDate.Value.ToString("yyyy-MM-dd"));
                    int lv = 0; string note = "";
                    // A missing driver outranks an old one; a driver date more than three years
                    // before now is only a note.
                    if (basic) { lv = 2; note = "그래픽 드라이버가 설치되지 않았어요. 화면이 느리거나 해상도가 맞지 않을 수 있어요."; }
                    else if (g.DriverDate.HasValue && g.DriverDate.Value < DateTime.Now.AddYears(-3)) { lv = 1; note = "그래픽 드라이버가 3년 넘게 오래됐어요. 게임·영상이 버벅이면 업데이트를 권해요."; }
                    // Numbering uses the adapter's position in the list, starting at 1.
                    add("그래픽", r.Gpus.Count > 1 ? "그래픽 " + (r.Gpus.IndexOf(g) + 1) : "그래픽", string.Join(" · ", nums), note, lv);
                }
            }

            // ---------------- 배터리 ----------------
            if (r.Battery != null)
            {
                var b = r.Battery;
                if (b.HealthPct.HasValue)
                {
                    int h = b.HealthPct.Value;
                    // Remaining capacity under 50% of design is danger, under 70% warning; e.g.
                    // 65% is a warning.
                    int lv = h < 50 ? 3 : h < 70 ? 2 : 0;
                    add("배터리", "배터리 수명", h + "% (새것 대비)",
                        (lv == 3 ? "배터리가 많이 닳았어요. 교체를 권해요. " : lv == 2 ? "배터리가 꽤 닳았어요. 사용 시간이 짧아졌을 거예요. " : "") +
                        "처음 " + N(b.DesignMWh.Value) + "mWh → 지금 " + N(b.FullMWh.Value) + "mWh" + (b.Cycles.HasValue ? ", 충전 " + N(b.Cycles.Value) + "회" : ""), lv);
                }
                else add("배터리", "배터리 수명", "확인 못 함", needAdmin, -1);
                // Current charge is informational only.
                if (b.ChargePct.HasValue) add("배터리", "지금 충전량", b.ChargePct + "%", "", 0);
            }

            // ---------------- 윈도우 ----------------
            {
                if (r.OsName != null)
                {
                    // Joins name, version, build and architecture, skipping any part that is null.
                    string os = r.OsName + (r.OsVersion != null ? " " + r.OsVersion : "") + (r.OsBuild != null ? " (빌드 " + r.OsBuild + ")" : "") + (r.OsArch != null ? " · " + r.OsArch.Replace("64비트", "64bit") : "");
                    // Windows 10 editions are flagged unless their name contains LTSC or LTSB.
                    bool win10 = r.OsName.Contains("Windows 10") && r.OsName.IndexOf("LTSC", StringComparison.OrdinalIgnoreCase) < 0 && r.OsName.IndexOf("LTSB", StringComparison.OrdinalIgnoreCase) < 0;
                    // Builds below 10240 are treated as no longer supported.
                    bool old = r.OsBuild.HasValue && r.OsBuild < 10240;
                    int lv = win10 || old ? 2 : 0;
                    string note = win10 ? "윈도우 10은 2025년 10월 14일에 무료 보안 업데이트가 끝났어요. 윈도우 11로 바꾸기를 권해요." : old ? "지원이 끝난 윈도우예요. 보안 업데이트를 받을 수 없어요." : "";
                    // Trim removes the leading space when there is no support note, leaving just
                    // the install date.
                    if (r.OsInstallDate.HasValue) note = (note + " 설치일 " + r.OsInstallDate.Value.ToString("yyyy-MM-dd") + ".").Trim();
                    add("윈도우", "윈도우", os, note, lv);
                }
                if (r.Activated.HasValue)
                    add("윈도우", "정품 인증", r.Activated.Value ? "인증됨" : "인증 안 됨", r.Activated.Value ? "" : "정품 인증이 안 돼 있어요. 일부 설정을 바꿀 수 없고 알림이 뜰 수 있어요.", r.Activated.Value ? 0 : 2);
                else add("윈도우", "정품 인증", "확인 못 함", "", -1);

                if (r.LastUpdate.HasValue)
                {
                    // Whole days since the last update; more than 90 is a warning.
                    int days = (int)(DateTime.Now - r.LastUpdate.Value).TotalDays;
                    int lv = days > 90 ? 2 : 0;
                    add("윈도우", "마지막 업데이트", r.LastUpdate.Value.ToString("yyyy-MM-dd") + " (" + days + "일 전)", lv == 2 ? "업데이트가 3달 넘게 설치되지 않았어요. 설정 > Windows 업데이트를 확인하세요." : "", lv);
                }
                if (r.LastBoot.HasValue)
                {
                    // Under one day the uptime is shown in hours; from 14 days it becomes a note
                    // suggesting a restart.
                    double days = (DateTime.Now - r.LastBoot.Value).TotalDays;
                    add("윈도우", "켜 둔 시간", days >= 1 ? N(Math.Floor(days)) + "일" : N((DateTime.Now - r.LastBoot.Value).TotalHours) + "시간",
                        days >= 14 ? "2주 넘게 재시작하지 않았어요. 느려졌다면 한 번 다시 시작해 보세요. (빠른 시작 기능 때문에 '종료'는 재시작으로 치지 않아요.)" : "", days >= 14 ? 1 : 0);
                }
                // Model row appears when any of maker, model or board is known; null parts are
                // skipped.
                if (r.PcMaker != null || r.PcModel != null || r.Board != null)
                    add("윈도우", "PC 모델", string.Join(" ", new[] { r.PcMaker, r.PcModel }.Where(x => x != null)) + (r.Board != null ? " · 메인보드 " + r.Board : "") + (r.BiosDate != null ? " · BIOS " + r.BiosDate : ""), "", 0);
            }

            // ---------------- 안정성 ----------------
            {
                if (r.Bsod30.HasValue)
                {
                    // Blue screens in the last 30 days: three or more is danger, one or two
                    // warning.
                    int lv = r.Bsod30 >= 3 ? 3 : r.Bsod30 >= 1 ? 2 : 0;
                    add("안정성", "블루스크린 (최근 30일)", r.Bsod30 + "번", r.Bsod30 > 0 ? "블루스크린이 기록돼 있어요. 드라이버, 메모리, 디스크 문제일 수 있어요. 원격지원에서 원인을 확인해 드려요." : "", lv);
                }
                else add("안정성", "블루스크린 (최근 30일)", "확인 못 함", "", -1);

                if (r.PowerLoss30.HasValue)
                {
                    // Unexpected power loss is graded one step lighter than blue screens: three or
                    // more is a warning, one or two a note.
                    int lv = r.PowerLoss30 >= 3 ? 2 : r.PowerLoss30 >= 1 ? 1 : 0;
                    add("안정성", "갑자기 꺼진 기록 (최근 30일)", r.PowerLoss30 + "번", r.PowerLoss30 > 0 ? "정상 종료 없이 꺼졌다 켜진 기록이에요. 전원 버튼으로 강제 종료한 경우도 포함돼요." : "", lv);
                }
                // Always added, so the section shows a clean result when no device reports a
                // problem.
                add("안정성", "오류가 있는 장치", r.DeviceErrors.Count == 0 ? "없음" : r.DeviceErrors.Count + "개", r.DeviceErrors.Count == 0 ? "" : string.Join(", ", r.DeviceErrors) + ": 드라이버가 없거나 문제가 있어요.", r.DeviceErrors.Count == 0 ? 0 : 2);
                // More than 15 startup programs is a note.
                if (r.StartupCount.HasValue)
                    add("안정성", "시작프로그램", r.StartupCount + "개", r.StartupCount > 15 ? "켤 때 함께 시작되는 프로그램이 많아요. 부팅이 느리면 줄여 보세요." : "", r.StartupCount > 15 ? 1 : 0);
                // One unknown-level row per item the collector could not read.
                foreach (var u in r.Unread) add("안정성", "읽지 못한 항목", u, "이 항목은 이 PC에서 읽지 못했어요.", -1);
            }

            return f;
        }

        // ---------------- 보낼 데이터 ----------------
        public static Dictionary<string, object> Payload(PcReport r, List<Finding> f, TestResults t = null)
        {
            // Rounds to one decimal and boxes the value, or passes null through, so missing
            // readings stay null in the payload.
            Func<double?, object> rnd = v => v.HasValue ? (object)Math.Round(v.Value, 1) : null;
            // Hardware block; lists are capped with Take so the payload size stays bounded (8
            // modules, disks, volumes and device errors, 4 adapters, 12 issues).
            var d = new Dictionary<string, object>
            {
                ["app_version"] = "2.0.0",
                ["admin"] = r.Admin,
                ["pc"] = string.Join(" ", new[] { r.PcMaker, r.PcModel }.Where(x => x != null)),
                ["laptop"] = r.IsLaptop,
                ["board"] = r.Board,
                ["bios_date"] = r.BiosDate,
                ["os"] = r.OsName,
                ["os_version"] = r.OsVersion,
                ["os_build"] = r.OsBuild,
                ["os_install"] = r.OsInstallDate?.ToString("yyyy-MM-dd"),
                ["activated"] = r.Activated,
                ["last_update"] = r.LastUpdate?.ToString("yyyy-MM-dd"),
                ["uptime_hours"] = r.LastBoot.HasValue ? (object)Math.Round((DateTime.Now - r.LastBoot.Value).TotalHours) : null,
                ["cpu"] = r.CpuName,
                ["cpu_cores"] = r.CpuCores,
                ["cpu_threads"] = r.CpuThreads,
                ["cpu_mhz"] = r.CpuMHz,
                ["cpu_load"] = r.CpuLoad,
                ["temp_c"] = rnd(r.TempC),
                ["ram_gb"] = rnd(r.RamTotalGB ?? r.RamVisibleGB),
                ["ram_used_pct"] = r.RamUsedPct,
                ["ram_slots"] = r.RamSlots,
                ["ram"] = r.Ram.Take(8).Select(m => (object)new Dictionary<string, object> { ["slot"] = m.Slot, ["gb"] = m.GB, ["mhz"] = m.MHz, ["type"] = m.Type, ["maker"] = m.Maker, ["part"] = m.Part }).ToList(),
                ["disks"] = r.Disks.Take(8).Select(x => (object)new Dictionary<string, object>
                {
                    // Each disk becomes its own dictionary of plain values.
                    ["model"] = x.Model,
                    ["media"] = x.Media,
                    ["bus"] = x.Bus,
                    ["size_gb"] = x.SizeGB,
                    ["health"] = x.HealthCode == 0 ? "ok" : x.HealthCode == 1 ? "warn" : x.HealthCode == 2 ? "bad" : null,
                    ["temp_c"] = x.TempC,
                    ["wear_pct"] = x.WearPct,
                    ["hours"] = x.PowerOnHours,
                    ["errors"] = (x.ReadErrors ?? x.WriteErrors) == null ? null : (object)((x.ReadErrors ?? 0) + (x.WriteErrors ?? 0)),
                    ["system"] = x.IsSystem
                }).ToList(),
                ["smart_fail"] = r.SmartPredictFail,
                ["volumes"] = r.Volumes.Take(8).Select(v => (object)new Dictionary<string, object> { ["drive"] = v.Drive, ["size_gb"] = v.SizeGB, ["free_gb"] = v.FreeGB }).ToList(),
                ["gpus"] = r.Gpus.Take(4).Select(g =>
                {
                    // Driver date is formatted separately so a missing date stays null.
                    var q = new Dictionary<string, object> { ["name"] = g.Name, ["vram_gb"] = g.VramGB, ["driver"] = g.Driver };
                    q["driver_date"] = g.DriverDate?.ToString("yyyy-MM-dd");
                    return (object)q;
                }).ToList(),
                ["battery_health"] = r.Battery?.HealthPct,
                ["battery_cycles"] = r.Battery?.Cycles,
                ["bsod_30d"] = r.Bsod30,
                ["power_loss_30d"] = r.PowerLoss30,
                ["device_errors"] = r.DeviceErrors.Take(8).ToList(),
                ["startup_count"] = r.StartupCount,
                ["warn"] = f.Count(x => x.Level == 2),
                ["bad"] = f.Count(x => x.Level == 3),
                ["issues"] = f.Where(x => x.Level >= 2).Take(12).Select(x => x.Label + ": " + x.Value).ToList(),
            };
            // Outer envelope; the hardware dictionary is stored by reference, so keys added to it
            // below still appear in the returned body.
            var body = new Dictionary<string, object>
            {
                ["source"] = "app",
                ["tested_at"] = r.CheckedAt.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                ["system"] = new Dictionary<string, object>
                {
                    ["os"] = r.OsName == null ? null : r.OsName + (r.OsVersion != null ? " " + r.OsVersion : ""),
                    ["browser"] = "PC 점검 프로그램 2.0.0",
                    ["cores"] = r.CpuThreads,
                    ["memory_gb"] = rnd(r.RamTotalGB ?? r.RamVisibleGB),
                    ["gpu"] = r.Gpus.FirstOrDefault()?.Name,
                    ["language"] = CultureInfo.CurrentUICulture.Name,
                },
                ["hardware"] = d
            };
            // Test results and symptoms are added only when present and non-empty, so the keys are
            // absent otherwise.
            if (t != null)
            {
                var tj = TestsJson(t);
                if (tj.Count > 0) d["tests"] = tj;
                if (t.Symptoms.Count > 0) d["symptoms"] = t.Symptoms.Take(8).ToList();
            }
            return body;
        }

        /// <summary>
        /// Builds one sub-dictionary per test that ran; a test with null results is omitted, and an
        /// empty dictionary means no test ran.
        /// </summary>
        public static Dictionary<string, object> TestsJson(TestResults t)
        {
            Func<double?, object> rnd = v => v.HasValue ? (object)Math.Round(v.Value, 1) : null;
            var h = new Dictionary<string, object>();
            if (t.Cpu != null) h["cpu"] = new Dictionary<string, object>
            {
                ["single"] = t.Cpu.ScoreSingle, ["multi"] = t.Cpu.ScoreMulti, ["threads"] = t.Cpu.Threads,
                ["seconds"] = t.Cpu.Seconds, ["errors"] = t.Cpu.Errors, ["max_temp"] = rnd(t.Cpu.MaxTemp),
                ["clock_drop"] = t.Cpu.ClockDrop, ["stop"] = t.Cpu.Stop
            };
            if (t.Gpu != null) h["gpu"] = new Dictionary<string, object>
            {
                ["avg_fps"] = rnd(t.Gpu.AvgFps), ["min_fps"] = rnd(t.Gpu.MinFps),
                ["seconds"] = t.Gpu.Seconds, ["level"] = t.Gpu.Level, ["max_temp"] = rnd(t.Gpu.MaxTemp),
                ["renderer"] = t.Gpu.Renderer, ["stop"] = t.Gpu.Stop
            };
            if (t.Mem != null) h["mem"] = new Dictionary<string, object>
            {
                ["mb"] = t.Mem.MB, ["passes"] = t.Mem.PassesDone, ["errors"] = t.Mem.Errors,
                ["write_mbs"] = rnd(t.Mem.WriteMBs), ["read_mbs"] = rnd(t.Mem.ReadMBs),
                ["stop"] = t.Mem.Stop
            };
            if (t.Disks.Count > 0) h["disks"] = t.Disks.Take(8).Select(x => (object)new Dictionary<string, object>
            {
                // Latency keeps two decimals, while throughput and IOPS are rounded to one.
                ["index"] = x.Index, ["model"] = x.Model, ["media"] = x.Media, ["mode"] = x.Mode,
                ["seq_mbs"] = rnd(x.SeqMBs), ["iops"] = rnd(x.Iops),
                ["lat_ms"] = x.LatMs.HasValue ? (object)Math.Round(x.LatMs.Value, 2) : null,
                ["cells"] = x.Cells, ["slow"] = x.Slow, ["very_slow"] = x.VerySlow, ["errors"] = x.Errors,
                ["checked_gb"] = rnd(x.CheckedGB), ["stop"] = x.Stop
            }).ToList();
            if (t.Net != null) h["net"] = new Dictionary<string, object>
            {
                ["down"] = rnd(t.Net.Down), ["up"] = rnd(t.Net.Up),
                ["ping"] = rnd(t.Net.Ping), ["jitter"] = rnd(t.Net.Jitter), ["server"] = t.Net.Server,
            };
            return h;
        }

        // 복사용 텍스트
        public static string PlainText(PcReport r, List<Finding> f, TestResults t, string code)
        {
            // Header, optional diagnosis code and warning/danger counts come first, then each
            // non-empty section in Sections order.
            var sb = new StringBuilder();
            sb.AppendLine("DORRATRO PC 점검 결과 (" + r.CheckedAt.ToString("yyyy-MM-dd HH:mm") + ")");
            if (!string.IsNullOrEmpty(code)) sb.AppendLine("진단번호: " + code);
            sb.AppendLine("주의 " + f.Count(x => x.Level == 2) + "개, 위험 " + f.Count(x => x.Level == 3) + "개");
            foreach (string s in Sections)
            {
                var items = f.Where(x => x.Section == s).ToList();
                if (items.Count == 0) continue;
                sb.AppendLine().AppendLine("[" + s + "]");
                // Each row reads as level tag, label, value and detail in parentheses when a
                // detail exists.
                foreach (var x in items) sb.AppendLine("- " + LevelName(x.Level) + " " + x.Label + ": " + x.Value + (string.IsNullOrEmpty(x.Detail) ? "" : " (" + x.Detail + ")"));
            }
            if (t != null)
            {
                // Test rows come from Html.TestRows and are printed in the same row format as the
                // findings.
                var rows = Html.TestRows(t);
                if (rows.Count > 0)
                {
                    sb.AppendLine().AppendLine("[정밀 테스트]");
                    foreach (var x in rows) sb.AppendLine("- " + LevelName(x.Level) + " " + x.Label + ": " + x.Value + (string.IsNullOrEmpty(x.Detail) ? "" : " (" + x.Detail + ")"));
                }
                // Symptom codes are turned into display names through Advisor.SymptomName.
                if (t.Symptoms.Count > 0) sb.AppendLine().AppendLine("증상: " + string.Join(", ", t.Symptoms.Select(Advisor.SymptomName)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps levels 0–3 to their tags; -1 or any other value falls to the unknown tag.
        /// </summary>
        public static string LevelName(int lv)
        {
            switch (lv)
            {
                case 0: return "[정상]";
                case 1: return "[참고]";
                case 2: return "[주의]";
                case 3: return "[위험]";
                default: return "[확인 못 함]";
            }
        }
    }
}
