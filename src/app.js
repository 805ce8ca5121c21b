/*
 * Page script (ES5, for Internet Explorer 11's engine). The C# side calls setStep, diagHtml, mon,
 * onCpu, onMem, onDisk, onNet, saveFail and toast with JSON text; the markup calls tab, cpuStart,
 * cpuBench, gpuStart, gpuEnd, memStart, diskStart, netStart, symToggle and findCause, which hand
 * the work to window.external (MainForm.Bridge). The 3D load test is drawn here in gpuCanvas and
 * ends in external.GpuDone.
 */
var $ = function (id) { return document.getElementById(id); };
function txt(id, v) { var e = $(id); if (e) e.innerHTML = v; }
function esc(s) { return String(s == null ? '' : s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;'); }
function num(v, d) { return v == null ? '-' : (d ? Math.round(v * Math.pow(10, d)) / Math.pow(10, d) : Math.round(v)); }
function parse(j) { return typeof j === 'string' ? JSON.parse(j) : j; }
function bar(id, pct) { var e = $(id); if (e) e.style.width = Math.max(0, Math.min(100, pct)) + '%'; }
function msg(id, text, level) { var e = $(id); if (!e) return; e.innerHTML = esc(text); e.className = 'msg' + (level ? ' ' + level : ''); }
function dis(ids, off) { for (var i = 0; i < ids.length; i++) { var e = $(ids[i]); if (e) e.disabled = off; } }
function mmss(s) { s = Math.max(0, Math.round(s)); return Math.floor(s / 60) + ':' + (s % 60 < 10 ? '0' : '') + (s % 60); }
function ctx2d(id) {
    var c = $(id); if (!c || !c.getContext) return null;
    var w = c.clientWidth || (c.parentNode && c.parentNode.clientWidth) || 600;
    if (c.width !== w) c.width = w;
    return c.getContext('2d');
}

// ---------- 탭 ----------
function tab(name) {
    var a = $('tabs').getElementsByTagName('a');
    for (var i = 0; i < a.length; i++) a[i].className = a[i].getAttribute('data-t') === name ? 'on' : '';
    var p = document.getElementsByTagName('section');
    for (var j = 0; j < p.length; j++) p[j].className = p[j].id === 'p-' + name ? 'pane on' : 'pane';
    if (name === 'disk') { fillMem(); fillDisks(); drawGrid(); }
    if (name === 'load') drawChart();
    if (name === 'net') drawNet();
}

// ---------- 전체 점검 ----------
function setStep(i, total) {
    for (var k = 0; k < total; k++) { var li = $('s' + k); if (li) li.className = k < i ? 'done' : k === i ? 'now' : ''; }
    var pct = Math.round(i * 100 / Math.max(1, total));
    txt('scanPct', pct + '%'); bar('scanBar', pct);
}
function diagHtml(html) { $('diag').innerHTML = html; }
function symToggle(el) { el.parentNode.className = el.checked ? 'on' : ''; }
function findCause() {
    var inp = $('sym').getElementsByTagName('input'), on = [];
    for (var i = 0; i < inp.length; i++) if (inp[i].checked) on.push(inp[i].value);
    $('advice').innerHTML = external.Advise(on.join(','));
}
function saveFail(m) {
    var e = $('saveMsg'); if (e) { e.innerHTML = m; e.style.display = 'block'; }
    var b = $('saveBtn'); if (b) { b.innerHTML = '동의하고 결과 저장'; b.disabled = !($('agree') && $('agree').checked); }
}
var toastTimer;
function toast(m) {
    var t = $('toast');
    if (!t) { t = document.createElement('div'); t.id = 'toast'; document.body.appendChild(t); }
    t.innerHTML = esc(m); t.style.display = 'block';
    clearTimeout(toastTimer); toastTimer = setTimeout(function () { t.style.display = 'none'; }, 3000);
}

// ---------- 실시간 값 ----------
var hist = [], last = {};
function mon(j) {
    var m = parse(j); last = m;
    txt('m-cpu', m.cpu == null ? '-' : num(m.cpu) + '%');
    txt('m-clock', m.clock == null ? '-' : num(m.clock / 1000, 2) + 'GHz');
    txt('m-temp', m.temp == null ? '-' : num(m.temp) + '°C');
    txt('m-gpu', (m.gpu == null ? '-' : num(m.gpu) + '%') + (m.gpuTemp == null ? '' : ' · ' + num(m.gpuTemp) + '°C'));
    txt('m-ram', m.ram == null ? '-' : m.ram + '%' + (m.ramUsed == null ? '' : ' (' + m.ramUsed + '/' + m.ramTotal + 'GB)'));
    $('c-temp').className = 'chip' + (m.temp >= 80 ? ' hot' : '');
    hist.push(m); if (hist.length > 120) hist.shift();
    drawChart();
    if (gpu) {
        if (m.gpuTemp != null) gpu.maxTemp = Math.max(gpu.maxTemp || 0, m.gpuTemp);
        if (m.gpu != null) gpu.maxLoad = Math.max(gpu.maxLoad || 0, m.gpu);
        txt('gpuMaxT', gpu.maxTemp == null ? '-' : num(gpu.maxTemp) + '°C');
        if (m.gpuTemp >= 88) gpuEnd('heat');
    }
}
function lines(id, series, max) {
    var g = ctx2d(id); if (!g) return;
    var W = g.canvas.width, H = g.canvas.height;
    g.clearRect(0, 0, W, H);
    g.strokeStyle = 'rgba(255,255,255,.12)';
    for (var y = 0; y <= 4; y++) { g.beginPath(); g.moveTo(0, H * y / 4); g.lineTo(W, H * y / 4); g.stroke(); }
    for (var s = 0; s < series.length; s++) {
        var pts = series[s].pts; g.strokeStyle = series[s].color; g.lineWidth = 2; g.beginPath();
        var started = false;
        for (var i = 0; i < pts.length; i++) {
            if (pts[i] == null) { started = false; continue; }
            var x = pts.length < 2 ? W : i * W / (pts.length - 1), yy = H - Math.min(1, pts[i] / max) * (H - 4) - 2;
            if (started) g.lineTo(x, yy); else { g.moveTo(x, yy); started = true; }
        }
        g.stroke();
    }
}
function drawChart() {
    var keys = [['cpu', '#5b6cf9'], ['clockPct', '#9b8cf0'], ['temp', '#e07b39'], ['gpu', '#2fb57c'], ['gpuTemp', '#d92d20']], series = [];
    for (var k = 0; k < keys.length; k++) {
        var pts = [];
        for (var i = 0; i < hist.length; i++) {
            var h = hist[i];
            pts.push(keys[k][0] === 'clockPct' ? (h.clock != null && h.maxClock > 0 ? h.clock * 100 / h.maxClock : null) : h[keys[k][0]]);
        }
        series.push({ pts: pts, color: keys[k][1] });
    }
    lines('chart', series, 120);
}

// ---------- CPU ----------
function cpuButtons(running, stress) { dis(['cpuGo', 'cpuBench', 'cpuTime'], running); dis(['cpuStop'], !(running && stress)); }
function cpuStart() { cpuButtons(true, true); msg('cpuMsg', '부하를 거는 중이에요…'); bar('cpuBar', 0); external.CpuStart($('cpuTime').value); }
function cpuBench() { cpuButtons(true, false); msg('cpuMsg', '성능 점수를 재는 중이에요…'); bar('cpuBar', 0); external.CpuBench(); }
function onCpu(j) {
    var d = parse(j);
    if (d.state === 'bench') { msg('cpuMsg', d.text); bar('cpuBar', d.pct); }
    else if (d.state === 'run') {
        txt('cpuTimeV', mmss(d.elapsed) + (d.total ? ' / ' + mmss(d.total) : ''));
        bar('cpuBar', d.total ? d.elapsed * 100 / d.total : 100);
        txt('cpuErr', d.errors + '건');
        txt('cpuMax', d.maxTemp == null ? '-' : num(d.maxTemp) + '°C');
        txt('cpuKeep', d.speed + '%' + (d.clockDrop ? ' (속도 떨어짐)' : ''));
        msg('cpuMsg', '부하를 거는 중이에요…', d.errors > 0 ? 'bad' : d.clockDrop ? 'warn' : '');
    } else if (d.state === 'end') {
        if (d.single != null) { txt('cpuSingle', d.single); txt('cpuMulti', d.multi); }
        bar('cpuBar', 100); msg('cpuMsg', d.text, d.level); cpuButtons(false);
    }
}

// ---------- 그래픽 3D ----------
var gpu = null;
function renderer() {
    try {
        var gl = document.createElement('canvas').getContext('webgl') || document.createElement('canvas').getContext('experimental-webgl');
        var ext = gl && gl.getExtension('WEBGL_debug_renderer_info');
        if (gl) return String(ext ? gl.getParameter(ext.UNMASKED_RENDERER_WEBGL) : gl.getParameter(gl.RENDERER));
    } catch (e) { }
    return 'Canvas 2D';
}
var raf = window.requestAnimationFrame || function (f) { return setTimeout(function () { f(new Date().getTime()); }, 16); };
function gpuStart() {
    if (gpu) return;
    $('gpuBox').style.display = 'block';
    var c = $('gpuCanvas'); c.width = c.clientWidth || 800; c.height = Math.round(c.width * 0.45);
    var level = parseInt($('gpuLevel').value, 10) || 2;
    gpu = { level: level, secs: parseInt($('gpuTime').value, 10) || 0, t0: new Date().getTime(), frames: 0, secFrames: 0, secT: 0, fps: [], min: null,
        maxTemp: null, maxLoad: null, cubes: [50, 250, 900][level - 1] || 250, angle: 0 };
    gpu.secT = gpu.t0;
    dis(['gpuGo', 'gpuLevel', 'gpuTime'], true); dis(['gpuStop'], false);
    msg('gpuMsg', '3D 장면을 그리는 중이에요…'); bar('gpuBar', 0);
    raf(gpuFrame);
}
function gpuFrame() {
    if (!gpu) return;
    var g = $('gpuCanvas').getContext('2d'), W = g.canvas.width, H = g.canvas.height, now = new Date().getTime();
    g.fillStyle = '#f3f0ff'; g.fillRect(0, 0, W, H);
    gpu.angle += 0.02;
    // Cubes on a ring, each rotated and projected by hand; faces are sorted far to near.
    var faces = [[0, 1, 3, 2], [4, 5, 7, 6], [0, 1, 5, 4], [2, 3, 7, 6], [0, 2, 6, 4], [1, 3, 7, 5]], polys = [];
    for (var n = 0; n < gpu.cubes; n++) {
        var a = gpu.angle * (1 + n % 5 * 0.1) + n, ring = n * 2.399, r = 2 + (n % 17) * 0.35;
        var cx = Math.cos(ring + gpu.angle * 0.3) * r, cz = 9 + Math.sin(ring + gpu.angle * 0.3) * r, cy = ((n * 37) % 11 - 5) * 0.35;
        var ca = Math.cos(a), sa = Math.sin(a), cb = Math.cos(a * 0.7), sb = Math.sin(a * 0.7), p = [];
        for (var v = 0; v < 8; v++) {
            var x = v & 1 ? 0.3 : -0.3, y = v & 2 ? 0.3 : -0.3, z = v & 4 ? 0.3 : -0.3;
            var x1 = x * ca - z * sa, z1 = x * sa + z * ca, y1 = y * cb - z1 * sb, z2 = y * sb + z1 * cb;
            var zz = z2 + cz, f = H / zz;
            p.push([W / 2 + (x1 + cx) * f, H / 2 + (y1 + cy) * f, zz]);
        }
        for (var k = 0; k < 6; k++) {
            var q = faces[k];
            polys.push({ z: (p[q[0]][2] + p[q[1]][2] + p[q[2]][2] + p[q[3]][2]) / 4, p: [p[q[0]], p[q[1]], p[q[2]], p[q[3]]], h: (n * 23 + k * 40) % 360 });
        }
    }
    polys.sort(function (x, y) { return y.z - x.z; });
    for (var i = 0; i < polys.length; i++) {
        var o = polys[i];
        g.fillStyle = 'hsla(' + o.h + ',70%,' + Math.round(75 - o.z * 2) + '%,0.85)';
        g.beginPath(); g.moveTo(o.p[0][0], o.p[0][1]);
        for (var m = 1; m < 4; m++) g.lineTo(o.p[m][0], o.p[m][1]);
        g.closePath(); g.fill();
    }
    gpu.frames++; gpu.secFrames++;
    if (now - gpu.secT >= 1000) {
        var fps = gpu.secFrames * 1000 / (now - gpu.secT);
        gpu.fps.push(fps); gpu.secFrames = 0; gpu.secT = now;
        // The first second includes start-up, so the minimum starts from the second one.
        if (gpu.fps.length > 1) gpu.min = gpu.min == null ? fps : Math.min(gpu.min, fps);
        var el = (now - gpu.t0) / 1000;
        txt('gpuFps', num(fps)); txt('gpuTimeV', mmss(el) + (gpu.secs ? ' / ' + mmss(gpu.secs) : ''));
        txt('gpuScore', Math.round(gpu.frames / el * gpu.level * 10));
        bar('gpuBar', gpu.secs ? el * 100 / gpu.secs : 100);
        if (gpu.secs && el >= gpu.secs) { gpuEnd('done'); return; }
    }
    raf(gpuFrame);
}
function gpuEnd(stop) {
    if (!gpu) return;
    var s = gpu; gpu = null;
    var secs = (new Date().getTime() - s.t0) / 1000, avg = secs > 0 ? s.frames / secs : 0;
    var min = s.min == null ? (s.fps.length ? s.fps[0] : avg) : s.min;
    dis(['gpuGo', 'gpuLevel', 'gpuTime'], false); dis(['gpuStop'], true); bar('gpuBar', 100);
    msg('gpuMsg', (stop === 'heat' ? '그래픽 온도가 88°C에 닿아 멈췄어요. ' : stop === 'user' ? '중간에 멈췄어요. ' : '') +
        '평균 ' + num(avg) + ' FPS, 최저 ' + num(min) + ' FPS예요.', stop === 'heat' ? 'bad' : min > 0 && min < avg * 0.5 ? 'warn' : 'ok');
    external.GpuDone(JSON.stringify({ avg: Math.round(avg * 10) / 10, min: Math.round(min * 10) / 10, seconds: Math.round(secs), level: s.level,
        maxTemp: s.maxTemp, maxLoad: s.maxLoad, renderer: renderer(), stop: stop }));
}

// ---------- 메모리 ----------
function fillMem() {
    var sel = $('memSize'); if (!sel) return;
    var m = parse(external.MemInfo()), keep = sel.value, sizes = [256, 512, 1024, 2048, 4096, 8192, 16384, 32768];
    txt('memFree', '지금 비어 있는 메모리 ' + num(m.free / 1024, 1) + 'GB / 전체 ' + num(m.total / 1024, 1) + 'GB · 한 번에 최대 ' + num(m.max / 1024, 1) + 'GB까지 검사할 수 있어요.');
    sel.innerHTML = '';
    for (var i = 0; i < sizes.length && sizes[i] <= m.max; i++) {
        var o = document.createElement('option'); o.value = sizes[i]; o.text = sizes[i] >= 1024 ? sizes[i] / 1024 + 'GB' : sizes[i] + 'MB';
        sel.appendChild(o);
    }
    if (m.max >= 256 && sizes.indexOf(m.max) < 0) { var x = document.createElement('option'); x.value = m.max; x.text = '최대 ' + num(m.max / 1024, 1) + 'GB'; sel.appendChild(x); }
    sel.value = keep || (m.max >= 1024 ? '1024' : sel.options.length ? sel.options[0].value : '');
    if (!sel.value && sel.options.length) sel.selectedIndex = 0;
    dis(['memGo'], sel.options.length === 0 || memRunning);
}
var memRunning = false;
function memStart() {
    memRunning = true; dis(['memGo', 'memSize', 'memPass'], true); dis(['memStop'], false);
    msg('memMsg', '메모리를 검사하는 중이에요…'); bar('memBar', 0);
    external.MemStart($('memSize').value, $('memPass').value);
}
function onMem(j) {
    var d = parse(j);
    if (d.errors != null) txt('memErr', d.errors + '건');
    if (d.write != null || d.read != null) txt('memSpeed', num(d.write) + ' / ' + num(d.read));
    if (d.state === 'run') {
        bar('memBar', d.pct); txt('memDone', (d.done >= 1024 ? num(d.done / 1024, 1) + 'GB' : d.done + 'MB') + ' (' + d.pass + '/' + d.passes + '회)');
        msg('memMsg', '메모리를 검사하는 중이에요… ' + d.pct + '%', d.errors > 0 ? 'bad' : '');
    } else if (d.state === 'end') {
        memRunning = false; bar('memBar', 100); msg('memMsg', d.text, d.level);
        dis(['memGo', 'memSize', 'memPass'], false); dis(['memStop'], true); fillMem();
    }
}

// ---------- 디스크 ----------
var grid = [], diskRunning = false;
function fillDisks() {
    var sel = $('diskSel'); if (!sel || sel.options.length) return;
    var list = parse(external.Disks());
    for (var i = 0; i < list.length; i++) {
        var d = list[i], o = document.createElement('option'); o.value = d.index;
        o.text = '디스크 ' + d.index + ' · ' + d.model + ' · ' + (d.media || '') + ' ' + (d.bus || '') + ' · ' + d.size + 'GB' + (d.system ? ' · 윈도우 설치됨' : '');
        sel.appendChild(o);
    }
    dis(['diskSpeed', 'diskSample', 'diskFull'], list.length === 0 || diskRunning);
    if (!list.length) msg('diskMsg', '디스크 목록을 읽지 못했어요.', 'warn');
}
var gridColors = ['#8fdcb8', '#b7c6ff', '#ffd27a', '#ff9466', '#e5484d'];
function drawGrid() {
    var g = ctx2d('diskGrid'); if (!g) return;
    var W = g.canvas.width, H = g.canvas.height, cw = W / 40, ch = H / 10;
    g.clearRect(0, 0, W, H);
    for (var i = 0; i < 400; i++) {
        g.fillStyle = grid[i] == null ? '#eeeeea' : gridColors[grid[i]];
        g.fillRect((i % 40) * cw + 1, Math.floor(i / 40) * ch + 1, cw - 2, ch - 2);
    }
}
function diskStart(mode) {
    var sel = $('diskSel'); if (!sel || sel.value === '') return;
    diskRunning = true; dis(['diskSpeed', 'diskSample', 'diskFull', 'diskSel'], true); dis(['diskStop'], false);
    if (mode !== 'speed') { grid = []; drawGrid(); }
    bar('diskBar', 0); msg('diskMsg', mode === 'speed' ? '속도를 재는 중이에요…' : '표면을 검사하는 중이에요…');
    external.DiskStart(sel.value, mode);
}
function onDisk(j) {
    var d = parse(j);
    if (d.state === 'speed') {
        bar('diskBar', d.pct);
        if (d.seq != null) txt('dSeq', num(d.seq) + ' MB/s');
        if (d.iops != null) txt('dIops', num(d.iops));
        if (d.lat != null) txt('dLat', d.lat + 'ms');
    } else if (d.state === 'surface') {
        for (var i = 0; i < d.cells.length; i++) grid[d.cells[i][0]] = d.cells[i][1];
        drawGrid(); bar('diskBar', d.pct);
        msg('diskMsg', '표면 검사 ' + d.pct + '% · ' + d.speed + ' MB/s · 남은 시간 약 ' + mmss(d.eta) + ' · 느림 ' + d.slow + ' · 매우 느림 ' + d.veryslow + ' · 오류 ' + d.errors,
            d.errors > 0 ? 'bad' : d.veryslow > 0 ? 'warn' : '');
    } else if (d.state === 'fail') msg('diskMsg', d.message, 'bad');
    else if (d.state === 'end') {
        diskRunning = false;
        if (d.text != null) { bar('diskBar', 100); msg('diskMsg', d.text, d.level); }
        dis(['diskSpeed', 'diskSample', 'diskFull', 'diskSel'], false); dis(['diskStop'], true);
    }
}

// ---------- 인터넷 ----------
var net = { now: 0, down: [], up: [] };
function drawNet() {
    var g = ctx2d('gauge');
    if (g) {
        var W = g.canvas.width, H = g.canvas.height, cx = W / 2, cy = H - 30, r = Math.min(W / 2, H) - 40;
        var scale = [100, 500, 1000, 2500, 10000], max = scale[0];
        for (var i = 0; i < scale.length && net.now > max; i++) max = scale[i];
        g.clearRect(0, 0, W, H); g.lineWidth = 18; g.lineCap = 'round';
        g.strokeStyle = '#eceaf6'; g.beginPath(); g.arc(cx, cy, r, Math.PI, 2 * Math.PI); g.stroke();
        g.strokeStyle = '#5b6cf9'; g.beginPath(); g.arc(cx, cy, r, Math.PI, Math.PI * (1 + Math.min(1, net.now / max))); g.stroke();
        g.fillStyle = '#1d1d1f'; g.textAlign = 'center'; g.font = 'bold 34px sans-serif';
        g.fillText(num(net.now, 1), cx, cy - 20); g.font = '13px sans-serif'; g.fillText('Mbps (최대 ' + max + ')', cx, cy + 4);
    }
    var all = net.down.concat(net.up), top = 10;
    for (var k = 0; k < all.length; k++) top = Math.max(top, all[k] || 0);
    lines('netChart', [{ pts: net.down, color: '#5b6cf9' }, { pts: net.up, color: '#2fb57c' }], top * 1.1);
}
function netStart() {
    net = { now: 0, down: [], up: [] };
    dis(['netGo'], true); dis(['netStop'], false); msg('netMsg', '응답 속도를 재는 중이에요…');
    txt('nDown', '-'); txt('nUp', '-'); txt('nPing', '-'); txt('nJit', '-'); drawNet();
    external.NetStart();
}
function onNet(j) {
    var d = parse(j);
    if (d.server != null) txt('nSrv', esc(d.server));
    if (d.ping != null) txt('nPing', num(d.ping) + 'ms');
    if (d.jitter != null) txt('nJit', num(d.jitter, 1) + 'ms');
    if (d.down != null && d.state !== 'end') txt('nDown', num(d.down, 1) + ' Mbps');
    if (d.up != null && d.state !== 'end') txt('nUp', num(d.up, 1) + ' Mbps');
    if (d.state === 'down' || d.state === 'up') {
        net.now = d.mbps; net[d.state].push(d.mbps);
        if (d.state === 'down') net.up.push(null); else net.down.push(null);
        msg('netMsg', (d.state === 'down' ? '내려받는 속도를 재는 중이에요… ' : '올리는 속도를 재는 중이에요… ') + d.pct + '%');
    } else if (d.state === 'end') {
        net.now = d.down || 0;
        if (d.down) txt('nDown', num(d.down, 1) + ' Mbps');
        msg('netMsg', d.text != null ? d.text : '측정 서버에 연결하지 못했어요. 인터넷 연결을 확인해 주세요.', d.text != null ? d.level : 'bad');
        dis(['netGo'], false); dis(['netStop'], true);
    }
    drawNet();
}
