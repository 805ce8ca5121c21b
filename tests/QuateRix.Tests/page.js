// window.external stand-in for the page in headless Chromium, and the steps PageTests runs on it.
// PageTests puts the Bridge's own answers in "answers" and the memory test's real progress
// messages in "memTicks"; what the page shows after each step goes back in one POST to /done.
window.external = {
    calls: [],
    MemInfo: function () { return answers.MemInfo; },
    Disks: function () { return answers.Disks; },
    Advise: function (csv) { this.calls.push('Advise ' + csv); return '<p>원인 후보</p>'; },
    GpuDone: function (j) { this.calls.push('GpuDone ' + j); }
};
window.onerror = function (m) { external.calls.push('error ' + m); };
window.addEventListener('load', function () {
    var seen = {};
    function see(k, id, attr) { var e = $(id); seen[k] = e ? (attr ? e[attr] : e.textContent) : null; }

    tab('disk');
    seen.tabs = [$('p-disk').className, $('p-diag').className];
    see('disks', 'diskSel', 'length');
    setStep(1, 4);
    see('scanPct', 'scanPct'); see('step0', 's0', 'className'); see('step1', 's1', 'className');
    diagHtml(answers.Diag);
    var box = $('sym').getElementsByTagName('input')[0];
    box.click();
    findCause();
    see('advice', 'advice');
    mon({ cpu: 37, temp: 82, ram: 61, ramUsed: 4.9, ramTotal: 8 });
    see('chipCpu', 'm-cpu'); see('chipTemp', 'c-temp', 'className');

    for (var i = 0; i < memTicks.length; i++) onMem(memTicks[i]);
    see('memBar', 'memBar', 'style'); seen.memBar = seen.memBar.width; see('memDone', 'memDone');
    onMem({ state: 'end', text: '오류 없이 끝났어요.', level: 'ok' });
    see('memMsg', 'memMsg'); see('memOptions', 'memSize', 'length');
    onCpu({ state: 'bench', text: '한 코어 점수를 재는 중이에요…', pct: 40 });
    see('cpuMsg', 'cpuMsg');
    onCpu({ state: 'end', text: '점수를 쟀어요.', level: 'ok', single: 812, multi: 5120 });
    see('cpuSingle', 'cpuSingle');
    onDisk({ state: 'speed', pct: 50, seq: 512.4 });
    see('diskSeq', 'dSeq');
    onDisk({ state: 'surface', cells: [[0, 0], [1, 4]], pct: 40, speed: 120, eta: 75, slow: 0, veryslow: 0, errors: 1 });
    see('diskSurface', 'diskMsg', 'className');
    onDisk({ state: 'end', text: '표면 검사가 끝났어요.', level: 'bad' });
    see('diskEnd', 'diskMsg');
    onNet({ state: 'down', mbps: 93.4, pct: 30, ping: 12.3, jitter: 1.5, server: '127.0.0.1' });
    see('netPing', 'nPing'); see('netMsg', 'netMsg');
    onNet({ state: 'end', text: '내려받기 93.4 Mbps예요.', level: 'ok', down: 93.4 });
    see('netDown', 'nDown');
    saveFail('저장하지 못했어요.');
    see('saveMsg', 'saveMsg');

    tab('load');
    $('gpuLevel').value = '1'; $('gpuTime').value = '0';
    gpuStart();
    setTimeout(function () {
        // The graphics temperature reaches 88°C: the scene stops by heat and reports.
        mon({ gpu: 97, gpuTemp: 89 });
        see('gpuMsg', 'gpuMsg', 'className');
        seen.calls = external.calls;
        var x = new XMLHttpRequest();
        x.open('POST', '/done');
        x.send(JSON.stringify(seen));
    }, 2500);
});
