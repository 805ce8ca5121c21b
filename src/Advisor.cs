/*
 * Turns a collected PC report, optional test results and the customer's chosen symptom keys into a
 * list of Advice entries for display. Build first checks the test results for measured faults,
 * then runs one block of checks per chosen symptom, each reading the report and tests for
 * thresholds. If symptoms were given but nothing at level 2 or higher was found, a generic "no
 * clear cause" note is added. The list is then sorted by Level, highest first. Symptoms pairs each
 * key Build looks for with its customer-facing label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuateRix
{
    public class Advice
    {
        /// <summary>
        /// Build also uses -1 for "this test hasn't been run yet" prompts, which places them below
        /// even level 0 after sorting.
        /// </summary>
        public int Level;      // 0 정보, 1 확인 권장, 2 조치 권장, 3 위험
        public string Title;
        public string Why;     // 왜 그렇게 보는지 (한 줄)
        public string Todo;    // 해볼 수 있는 방법 (한 줄)
        public Advice(int level, string title, string why, string todo)
        { Level = level; Title = title; Why = why; Todo = todo; }
    }

    /// <summary>
    /// Stateless helpers; every result is computed fresh from the arguments passed to Build.
    /// </summary>
    public static class Advisor
    {
        // 고객이 고르는 증상 목록
        public static readonly string[][] Symptoms = new string[][]
        {
            new[]{"slow", "느리고 버벅여요"},
            new[]{"boot", "켜지는 데 오래 걸려요"},
            new[]{"game", "게임이 끊기거나 프레임이 낮아요"},
            new[]{"crash", "블루스크린·갑자기 꺼짐·재부팅"},
            new[]{"heat", "소음이 크거나 뜨거워요"},
            new[]{"net", "인터넷이 끊기거나 느려요"},
            new[]{"update", "윈도우 업데이트가 안 돼요"},
            new[]{"device", "프린터·소리·USB가 안 돼요"},
        };

        /// <summary>
        /// Maps a symptom key to its label by exact, case-sensitive match on the first element.
        /// </summary>
        public static string SymptomName(string key)
        {
            var m = Symptoms.FirstOrDefault(x => x[0] == key);
            // An unknown key is returned unchanged rather than null, so callers can always print
            // the result.
            return m != null ? m[1] : key;
        }

        // 고객이 고른 증상(symptoms)과 측정값으로 조언을 만든다.
        public static List<Advice> Build(PcReport r, TestResults t, IEnumerable<string> symptoms)
        {
            var list = new List<Advice>();
            // A null symptom list counts as no symptoms, and duplicate keys collapse so each
            // symptom block runs at most once.
            var sym = new HashSet<string>(symptoms ?? Enumerable.Empty<string>());
            // Without a report nothing is advised, not even the test-result checks.
            if (r == null) return list;

            // Only the first disk and volume flagged as system are used; either may be null and
            // every later use checks for that.
            var sysDisk = r.Disks.FirstOrDefault(d => d.IsSystem);
            var sysVol = r.Volumes.FirstOrDefault(v => v.IsSystem);
            // Null when the last boot time is unknown, which makes the later ">= 7" comparison
            // false.
            var uptimeDays = r.LastBoot.HasValue ? (DateTime.Now - r.LastBoot.Value).TotalDays : (double?)null;
            // Case-insensitive substring search over the device error texts, used by the network
            // check.
            Func<string, bool> devHas = k => r.DeviceErrors.Any(x => x.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);

            // === 항상 먼저 본다: 측정으로 드러난 문제 ===
            if (t.Mem != null && t.Mem.Errors > 0)
                list.Add(new Advice(3, "메모리(RAM) 불량 가능성",
                    "메모리 검사에서 오류 " + t.Mem.Errors.ToString("N0") + "건이 나왔어요.",
                    "메모리를 한 개씩 꽂아 다시 검사하면 어느 메모리가 문제인지 찾을 수 있어요. 원격지원이나 방문 점검을 권해요."));
            if (t.Cpu != null && t.Cpu.Errors > 0)
                list.Add(new Advice(3, "CPU·전원이 불안정해요",
                    "CPU 부하 중 계산 오류 " + t.Cpu.Errors.ToString("N0") + "건이 나왔어요.",
                    "오버클럭(XMP 포함)을 쓰고 있다면 끄고 다시 테스트해 보세요. 그래도 나오면 파워·메인보드 점검이 필요해요."));
            // Read errors give level 3, slow sectors alone give level 2. With Errors 2 and
            // VerySlow 5 the reason joins both parts with a comma; with only one nonzero, no comma
            // is added.
            foreach (var d in t.Disks.Where(x => x.Errors > 0 || x.VerySlow > 0))
                list.Add(new Advice(d.Errors > 0 ? 3 : 2, "저장장치 " + d.Model + (d.Errors > 0 ? " 읽기 오류" : " 느린 구간"),
                    (d.Errors > 0 ? "읽지 못한 구간 " + d.Errors + "칸" : "") + (d.Errors > 0 && d.VerySlow > 0 ? ", " : "") + (d.VerySlow > 0 ? "매우 느린 구간 " + d.VerySlow + "칸" : "") + "이 있어요.",
                    "중요한 파일을 먼저 백업하세요. 오류가 있는 디스크는 교체를 권해요."));
            // An unknown MaxTemp is shown as 0 °C.
            if (t.Cpu != null && t.Cpu.Stop == "heat")
                list.Add(new Advice(3, "CPU 과열", "부하 테스트 중 온도가 " + Math.Round(t.Cpu.MaxTemp ?? 0) + "°C까지 올라 자동으로 멈췄어요.", "쿨러 먼지 청소와 서멀 그리스 교체가 필요해요. 노트북은 받침대로 바닥을 띄워 보세요."));
            if (t.Gpu != null && t.Gpu.Stop == "heat")
                list.Add(new Advice(3, "그래픽카드 과열", "3D 부하 중 그래픽 온도가 " + Math.Round(t.Gpu.MaxTemp ?? 0) + "°C까지 올라 자동으로 멈췄어요.", "그래픽카드 팬과 방열판 청소가 필요해요. 팬이 돌지 않으면 수리가 필요해요."));

            // === 고객이 고른 증상 ===
            if (sym.Contains("slow") || sym.Contains("boot"))
            {
                // Exact, case-sensitive match on the media string "HDD".
                if (sysDisk != null && sysDisk.Media == "HDD")
                    list.Add(new Advice(2, "윈도우가 하드디스크(HDD)에 있어요", "윈도우가 설치된 디스크가 HDD예요.", "SSD로 바꾸면 켜지는 속도와 프로그램 실행이 몇 배 빨라져요. 가장 효과가 큰 방법이에요."));
                // Fires below 15 GB free or below 10% free. For example, 18 GB free of 200 GB
                // gives 0.09 and triggers. Math.Max keeps the divisor at 1 or more when the size
                // is zero or tiny.
                if (sysVol != null && (sysVol.FreeGB < 15 || sysVol.FreeGB / Math.Max(1, sysVol.SizeGB) < 0.10))
                    list.Add(new Advice(2, "C 드라이브 공간 부족", Math.Round(sysVol.FreeGB) + "GB만 남았어요.", "다운로드 폴더와 필요 없는 프로그램을 정리하세요. 15GB 이상 비워 두는 것이 좋아요."));
                // An unknown total counts as 99 GB, so only a known small total triggers: 7.4
                // does, 7.9 doesn't. The empty-slot hint needs a known slot count above the number
                // of installed modules.
                if ((r.RamUsedPct.GetValueOrDefault() >= 85) || ((r.RamTotalGB ?? 99) < 7.5))
                    list.Add(new Advice(2, "메모리 부족", "메모리 " + Fmt(r.RamTotalGB) + "GB 중 " + (r.RamUsedPct ?? 0) + "%를 쓰고 있어요.", "크롬 탭과 켜 둔 프로그램을 줄여 보세요. 자주 그렇다면 메모리 증설을 권해요" + (r.RamSlots.HasValue && r.Ram.Count < r.RamSlots ? " (빈 슬롯이 있어요)" : "") + "."));
                if (r.StartupCount > 12)
                    list.Add(new Advice(1, "시작 프로그램이 많아요", "켤 때 같이 실행되는 프로그램이 " + r.StartupCount + "개예요.", "작업 관리자 > 시작 앱에서 쓰지 않는 프로그램을 '사용 안 함'으로 바꾸세요."));
                // A null uptime compares as false, so this is skipped when the boot time is
                // unknown.
                if (uptimeDays >= 7)
                    list.Add(new Advice(1, "오래 켜 둔 상태", Math.Floor(uptimeDays.Value) + "일 동안 재시작하지 않았어요.", "재시작만 해도 느려진 것이 풀리는 경우가 많아요."));
                if (r.CpuLoad.GetValueOrDefault() >= 60)
                    list.Add(new Advice(1, "가만히 있어도 CPU를 많이 써요", "점검할 때 CPU 사용률이 " + r.CpuLoad + "%였어요.", "작업 관리자에서 CPU를 많이 쓰는 프로그램을 확인하세요. 모르는 프로그램이면 악성코드일 수 있어요."));
                if (t.Cpu != null && t.Cpu.ClockDrop)
                    list.Add(new Advice(2, "부하가 걸리면 CPU 속도가 떨어져요", "부하 테스트 중 클럭이 처음보다 25% 넘게 떨어졌어요.", "발열이나 전원 설정 때문일 수 있어요. 쿨러 청소와 전원 옵션(고성능)을 확인하세요."));
                if (sysDisk != null && sysDisk.WearPct.GetValueOrDefault() >= 70)
                    list.Add(new Advice(2, "SSD 수명이 얼마 남지 않았어요", "수명을 " + sysDisk.WearPct + "% 썼어요.", "백업 후 교체를 준비하세요."));
                // An empty disk-test list is taken to mean no disk test was run.
                if (t.Disks.Count == 0)
                    list.Add(new Advice(-1, "디스크 속도를 아직 안 쟀어요", "디스크가 느리면 전체가 느려져요.", "'메모리·디스크' 탭에서 빠른 속도 검사를 해 보세요."));
            }

            if (sym.Contains("game"))
            {
                // Matches the Windows fallback adapter by its English or Korean name; a null name
                // is treated as empty.
                if (r.Gpus.Any(g => (g.Name ?? "").IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0 || (g.Name ?? "").IndexOf("기본 디스플레이", StringComparison.OrdinalIgnoreCase) >= 0))
                    list.Add(new Advice(3, "그래픽 드라이버가 없어요", "윈도우 기본 화면 드라이버로 동작 중이에요.", "그래픽카드 제조사(NVIDIA·AMD·인텔) 드라이버를 설치해야 게임이 제대로 돌아가요."));
                var oldGpu = r.Gpus.Where(g => g.DriverDate.HasValue && (DateTime.Now - g.DriverDate.Value).TotalDays > 365).ToList();
                // Only the first GPU with a driver older than a year is named, even if several are
                // old.
                if (oldGpu.Count > 0) list.Add(new Advice(1, "그래픽 드라이버가 오래됐어요", oldGpu[0].Name + " 드라이버 날짜 " + oldGpu[0].DriverDate.Value.ToString("yyyy-MM-dd"), "최신 드라이버로 업데이트하면 프레임이 좋아지는 경우가 많아요."));
                // Requires a positive average. With an average of 60 FPS, a minimum of 25 is below
                // 30 and triggers.
                if (t.Gpu != null && t.Gpu.AvgFps > 0 && t.Gpu.MinFps < t.Gpu.AvgFps * 0.5)
                    list.Add(new Advice(2, "그래픽 프레임이 고르지 않아요", "3D 테스트 평균 " + Math.Round(t.Gpu.AvgFps) + "FPS, 최저 " + Math.Round(t.Gpu.MinFps) + "FPS예요.", "발열이나 백그라운드 프로그램 때문일 수 있어요. 온도와 작업 관리자를 함께 확인하세요."));
                if ((r.RamTotalGB ?? 99) < 15) list.Add(new Advice(1, "게임용으로 메모리가 적어요", "메모리가 " + Fmt(r.RamTotalGB) + "GB예요.", "요즘 게임은 16GB 이상을 권해요."));
                if (t.Gpu == null) list.Add(new Advice(-1, "3D 테스트를 아직 안 했어요", "그래픽 성능과 발열을 함께 봐야 원인을 좁힐 수 있어요.", "'CPU·그래픽 부하' 탭에서 3D 부하 테스트를 해 보세요."));
            }

            if (sym.Contains("crash"))
            {
                // Three or more crashes in 30 days raise this from level 2 to level 3.
                if ((r.Bsod30 ?? 0) > 0) list.Add(new Advice(r.Bsod30 >= 3 ? 3 : 2, "최근 블루스크린 기록", "최근 30일 동안 " + r.Bsod30 + "번 있었어요.", "메모리 검사와 디스크 표면 검사로 하드웨어 문제인지 먼저 확인하세요. 원격지원에서 원인 코드를 봐 드려요."));
                if ((r.PowerLoss30 ?? 0) > 0) list.Add(new Advice(2, "갑자기 꺼진 기록", "최근 30일 동안 " + r.PowerLoss30 + "번 있었어요.", "전원을 길게 눌러 끈 경우도 포함돼요. 저절로 꺼진다면 파워·발열을 의심해요."));
                if (t.Mem == null) list.Add(new Advice(-1, "메모리 검사를 아직 안 했어요", "블루스크린의 흔한 원인이 메모리예요.", "'메모리·디스크' 탭에서 메모리 검사를 해 보세요."));
                if (t.Cpu == null) list.Add(new Advice(-1, "부하 테스트를 아직 안 했어요", "부하를 줄 때만 꺼진다면 파워·발열 문제예요.", "'CPU·그래픽 부하' 탭에서 5분 부하 테스트를 해 보세요."));
            }

            if (sym.Contains("heat"))
            {
                if ((r.TempC ?? 0) >= 80) list.Add(new Advice(2, "평소 온도가 높아요", "메인보드 온도 " + r.TempC + "°C", "쿨러 먼지 청소를 권해요."));
                if (t.Cpu != null && (t.Cpu.MaxTemp ?? 0) >= 85) list.Add(new Advice(2, "부하 때 CPU 쪽 온도가 높아요", "최고 " + Math.Round(t.Cpu.MaxTemp.Value) + "°C", "쿨러 청소와 서멀 그리스 교체를 권해요."));
                if (t.Gpu != null && (t.Gpu.MaxTemp ?? 0) >= 83) list.Add(new Advice(2, "부하 때 그래픽 온도가 높아요", "최고 " + Math.Round(t.Gpu.MaxTemp.Value) + "°C", "그래픽카드 팬과 케이스 바람길을 확인하세요."));
                // The hint appears only when neither the report nor a CPU test gives any
                // temperature.
                if (r.TempC == null && (t.Cpu == null || t.Cpu.MaxTemp == null)) list.Add(new Advice(-1, "이 PC는 온도를 알려 주지 않아요", "윈도우에 온도 센서 값이 없어요.", "부하 테스트에서 'CPU 속도 유지'를 보면 발열로 느려지는지 알 수 있어요."));
                if (r.IsLaptop == true) list.Add(new Advice(1, "노트북 바닥", "노트북은 바닥 통풍구가 막히기 쉬워요.", "이불·무릎 위보다 딱딱한 책상에서, 받침대를 쓰면 온도가 내려가요."));
            }

            if (sym.Contains("net"))
            {
                if (t.Net == null) list.Add(new Advice(-1, "인터넷 속도를 아직 안 쟀어요", "응답 속도와 흔들림을 봐야 끊김 원인을 알 수 있어요.", "'인터넷 속도' 탭에서 측정해 보세요."));
                else
                {
                    // A missing ping or jitter counts as 0, so it raises no warning.
                    if (t.Net.Ping.GetValueOrDefault() > 80) list.Add(new Advice(2, "응답 속도가 느려요", "핑 " + t.Net.Ping + "ms", "와이파이라면 공유기 가까이에서, 가능하면 랜선으로 다시 재 보세요."));
                    if (t.Net.Jitter.GetValueOrDefault() > 30) list.Add(new Advice(2, "연결이 흔들려요", "흔들림(지터) " + t.Net.Jitter + "ms", "게임·영상통화가 끊기는 원인이에요. 공유기 재시작과 유선 연결을 권해요."));
                    if (t.Net.Down < 30) list.Add(new Advice(2, "내려받기가 느려요", t.Net.Down + "Mbps", "가입한 인터넷 속도와 비교해 보세요. 많이 낮으면 통신사 점검을 요청하세요."));
                    // Lifted comparisons are false when ping or jitter is null, so "normal" is
                    // only given when all three values exist and pass.
                    if (t.Net.Ping <= 80 && t.Net.Jitter <= 30 && t.Net.Down >= 30) list.Add(new Advice(0, "지금 측정한 인터넷은 정상이에요", "핑 " + t.Net.Ping + "ms, 내려받기 " + t.Net.Down + "Mbps", "가끔만 끊긴다면 끊길 때 다시 재 보세요. 랜카드 드라이버와 절전 설정도 확인할 수 있어요."));
                }
                // Any device error mentioning one of these network words adds a single entry.
                if (devHas("network") || devHas("네트워크") || devHas("ethernet") || devHas("wi-fi") || devHas("wireless")) list.Add(new Advice(2, "네트워크 장치 오류", "랜카드·와이파이 장치에 오류가 있어요.", "네트워크 드라이버를 다시 설치하세요."));
            }

            if (sym.Contains("update"))
            {
                if (r.LastUpdate.HasValue && (DateTime.Now - r.LastUpdate.Value).TotalDays > 60) list.Add(new Advice(2, "업데이트가 오래 멈춰 있어요", "마지막 업데이트 " + r.LastUpdate.Value.ToString("yyyy-MM-dd"), "설정 > Windows 업데이트에서 오류 코드를 확인하세요. 원격지원에서 업데이트 캐시를 정리해 드릴 수 있어요."));
                if (sysVol != null && sysVol.FreeGB < 20) list.Add(new Advice(2, "업데이트할 공간이 부족해요", "C 드라이브에 " + Math.Round(sysVol.FreeGB) + "GB 남았어요.", "큰 업데이트는 20GB 이상 비어 있어야 해요."));
                // Any OS name containing "Windows 10" counts unless it also says LTSC.
                if ((r.OsName ?? "").Contains("Windows 10") && !(r.OsName ?? "").Contains("LTSC")) list.Add(new Advice(1, "윈도우 10 지원 종료", "윈도우 10은 2025년 10월 14일에 무료 보안 업데이트가 끝났어요.", "윈도우 11로 바꾸는 것을 권해요."));
                if (r.Activated == false) list.Add(new Advice(2, "정품 인증이 안 돼 있어요", "정품 인증이 꺼져 있어요.", "일부 업데이트와 설정이 제한될 수 있어요."));
            }

            if (sym.Contains("device"))
            {
                // Only the first four error texts are listed.
                if (r.DeviceErrors.Count > 0) list.Add(new Advice(2, "오류가 있는 장치", string.Join(", ", r.DeviceErrors.Take(4)), "장치 관리자에서 해당 장치 드라이버를 다시 설치하세요. 원격지원으로 바로 잡아 드릴 수 있어요."));
                else list.Add(new Advice(1, "장치 관리자에는 오류가 없어요", "윈도우가 오류로 표시한 장치가 없어요.", "프린터는 연결 방식(USB·와이파이)과 기본 프린터 설정, 소리는 출력 장치 선택을 먼저 확인하세요."));
            }

            // === 아무 문제도 안 잡혔지만 증상은 있을 때 ===
            if (sym.Count > 0 && !list.Any(a => a.Level >= 2))
                list.Add(new Advice(1, "측정값에서는 뚜렷한 원인이 보이지 않아요", "윈도우가 알려 준 값과 테스트 결과로는 큰 문제가 없어요.", "증상이 계속되면 원격지원으로 직접 확인해 드릴게요."));

            // Sorting is stable, so entries of equal Level keep the order they were added in, with
            // measured faults ahead of symptom findings.
            return list.OrderByDescending(a => a.Level).ToList();
        }

        /// <summary>
        /// Rounds to one decimal and drops a trailing zero: 15.94 gives "15.9", 16.0 gives "16".
        /// Null gives "?".
        /// </summary>
        private static string Fmt(double? v) { return v.HasValue ? Math.Round(v.Value, 1).ToString("0.#") : "?"; }
    }
}
