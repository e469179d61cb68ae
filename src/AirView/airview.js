'use strict';
// The desktop page: sends string commands to the program and shows what it publishes.
// Without chrome.webview (a plain browser) commands go nowhere.
const $ = id => document.getElementById(id);
const wv = window.chrome && window.chrome.webview;
const send = text => { if (wv) wv.postMessage(text); };
const act = (prefix, action, more) => send(prefix + ':' + JSON.stringify(Object.assign({ action }, more)));
const H = {};

function el(tag, text, cls) {
  const e = document.createElement(tag);
  if (text != null) e.textContent = text;
  if (cls) e.className = cls;
  return e;
}
function button(text, click, disabled) {
  const b = el('button', text);
  b.onclick = click;
  b.disabled = !!disabled;
  return b;
}
function bytes(n) {
  const units = ['B', 'KB', 'MB', 'GB', 'TB'];
  let i = 0;
  while (n >= 1024 && i < 4) { n /= 1024; i++; }
  return (i ? n.toFixed(1) : n) + ' ' + units[i];
}
function clock(s) {
  s = Math.floor(s || 0);
  const m = Math.floor(s / 60) % 60, h = Math.floor(s / 3600), ss = String(s % 60).padStart(2, '0');
  return (h ? h + ':' + String(m).padStart(2, '0') : m) + ':' + ss;
}
const text = (id, value) => { $(id).textContent = value == null || value === '' ? '—' : value; };
const on = (id, click) => { $(id).onclick = click; };
const enable = (map) => { for (const id in map) $(id).disabled = !map[id]; };

let toastTimer;
function toast(message) {
  if (!message) return;
  $('toast-text').textContent = message;
  $('toast').hidden = false;
  clearTimeout(toastTimer);
  toastTimer = setTimeout(() => { $('toast').hidden = true; }, 8000);
}
on('toast-close', () => { $('toast').hidden = true; });

// Sections: location.hash picks one, so --screenshot routes open on it.
const sections = ['player', 'receiver', 'phone', 'dlna', 'settings'];
function route() {
  const name = location.hash.slice(1);
  const shown = sections.includes(name) ? name : 'player';
  for (const s of sections) $(s).hidden = s !== shown;
  for (const a of document.querySelectorAll('nav a')) a.classList.toggle('on', a.hash === '#' + shown);
}
addEventListener('hashchange', route);
route();

// Window: the title bar drags the window; the buttons send their command.
for (const b of document.querySelectorAll('[data-win]')) b.onclick = () => send(b.dataset.win);
$('bar').addEventListener('mousedown', e => {
  if (e.button === 0 && !e.target.closest('button, a, nav')) send('drag');
});
function windowState(s) {
  for (const k of ['maximized', 'pinned', 'fullscreen', 'mini']) $('w-' + k).classList.toggle('on', !!s[k]);
  $('w-maximized').textContent = s.maximized ? '❐' : '□';
  $('w-maximized').title = s.maximized ? '还原' : '最大化';
  document.body.classList.toggle('mini', !!s.mini);
}

// Saved settings (receiver, names) live in localStorage.
let store = {};
try { store = JSON.parse(localStorage.getItem('airview') || '{}') || {}; } catch (e) { store = {}; }
function save() { try { localStorage.setItem('airview', JSON.stringify(store)); } catch (e) { /* storage off */ } }

// ---- Player ----
const video = $('video');
let items = [], currentId = null, title = '', deadline = 0, stopped = true, awake = false;
let revision = '', queueKey = null, revisions = 0, sentRevision = null, lastReport = 0;
let phonePaired = false, dlnaActive = false;

function index() { return items.findIndex(i => i.id === currentId); }
function load(url, name, id) {
  currentId = id || null;
  title = name || '';
  stopped = true;
  video.src = url;
  $('now').textContent = title || '未在播放';
  renderLibrary();
}
function resume() { video.play().catch(() => {}); }
function play(i) {
  const item = items[i];
  if (!item) return;
  load(item.url, item.name, item.id);
  resume();
}
function step(delta) { const i = index(); play(i < 0 ? 0 : i + delta); }
function keepAwake(value) {
  if (value !== awake) { awake = value; send(value ? 'playing' : 'resting'); }
}
// Reports the player to the paired phone (phone:deck) and to DLNA controllers (dlna:status).
// The queue goes along only when its revision is new to the phone.
function report() {
  lastReport = Date.now();
  const duration = isFinite(video.duration) ? video.duration : 0;
  const position = video.currentTime || 0, volume = Math.round(video.volume * 100);
  if (phonePaired) {
    act('phone', 'deck', { deck: {
      title, revision, queue: sentRevision === revision ? null : items.map(i => i.name),
      index: index(), volume, position, duration, speed: video.playbackRate, paused: video.paused, deadline
    } });
    sentRevision = revision;
  }
  if (dlnaActive) {
    act('dlna', 'status', {
      state: !video.currentSrc ? 'NO_MEDIA_PRESENT' : stopped ? 'STOPPED' : video.paused ? 'PAUSED_PLAYBACK' : 'PLAYING',
      position, duration, volume, muted: video.muted
    });
  }
}
video.addEventListener('playing', () => { stopped = false; keepAwake(true); });
for (const type of ['pause', 'ended', 'emptied', 'error']) video.addEventListener(type, () => keepAwake(false));
video.addEventListener('ended', () => { const i = index(); if (i >= 0) play(i + 1); });
for (const type of ['play', 'pause', 'playing', 'volumechange', 'ratechange', 'loadedmetadata', 'seeked', 'emptied', 'ended']) {
  video.addEventListener(type, report);
}
video.addEventListener('timeupdate', () => { if (Date.now() - lastReport >= 1000) report(); });
on('prev', () => step(-1));
on('next', () => step(1));
// The sleep timer pauses at its deadline.
setInterval(() => {
  if (deadline && Date.now() >= deadline) { deadline = 0; video.pause(); report(); }
  $('timer').textContent = deadline ? '定时暂停 ' + clock((deadline - Date.now()) / 1000) : '';
}, 1000);

function renderLibrary() {
  const list = $('lib');
  list.textContent = '';
  items.forEach((item, i) => {
    const li = el('li', null, item.id === currentId ? 'on' : '');
    const name = el('span', item.name, 'grow ellipsis');
    name.title = item.name;
    name.ondblclick = () => play(i);
    li.append(name, el('span', bytes(item.size), 'muted'),
      button('播放', () => play(i)), button('移除', () => act('library', 'remove', { id: item.id })));
    list.append(li);
  });
  $('lib-empty').hidden = items.length > 0;
}
H.library = v => {
  items = v.items || [];
  const key = items.map(i => i.id).join('\n');
  // A new revision for every queue change, so a phone's "play" of an old index is ignored.
  if (key !== queueKey) { queueKey = key; revision = Date.now().toString(36) + '.' + ++revisions; }
  renderLibrary();
  report();
};
on('lib-pick', () => act('library', 'pick'));

// ---- Receiver ----
const receiverDefaults = { name: 'AirView 悦投', policy: 'first', software: false, preventSleep: true, autoFull: true, display: '' };
function receiverSettings() {
  return { name: $('r-name').value.trim(), policy: $('r-policy').value, software: $('r-software').checked,
    preventSleep: $('r-sleep').checked, autoFull: $('r-full').checked, display: $('r-display').value };
}
function saved() { return Object.assign({}, receiverDefaults, store.receiver); }
(() => {
  const s = saved();
  $('r-name').value = s.name; $('r-policy').value = s.policy; $('r-software').checked = s.software;
  $('r-sleep').checked = s.preventSleep; $('r-full').checked = s.autoFull;
})();
let air = { state: 'idle' }, lastPin = '';
const running = () => !['idle', 'error'].includes(air.state);
for (const id of ['r-name', 'r-policy', 'r-software', 'r-sleep', 'r-full', 'r-display']) {
  $(id).addEventListener('change', () => {
    const s = receiverSettings();
    const moved = s.display !== saved().display || s.autoFull !== saved().autoFull;
    store.receiver = s;
    save();
    if (moved && running()) act('receiver', 'layout', { display: s.display, autoFull: s.autoFull });
  });
}
on('r-start', () => act('receiver', 'start', receiverSettings()));
on('r-stop', () => act('receiver', 'stop'));
on('r-restart', () => act('receiver', 'restart', receiverSettings()));
on('r-show', () => act('receiver', 'show'));
on('r-hide', () => act('receiver', 'hide'));
on('r-firewall', () => act('receiver', 'firewall'));
H.receive = () => act('receiver', 'start', saved());

const AIR = { idle: '未开启', starting: '正在启动', ready: '等待连接', connecting: '正在连接', streaming: '正在投屏', stopping: '正在停止', error: '出错' };
const FIREWALL = { unknown: '未确认', checking: '正在检查…', allowed: '已允许', needed: '需要允许' };
H.airplay = v => {
  // Senders register only while the receiver runs, and removal waits for its stop: a new state,
  // or a PIN shown or answered, asks for the paired list again.
  const changed = v.state !== air.state || !v.pin !== !air.pin;
  air = v;
  $('r-state').textContent = AIR[v.state] || v.state;
  $('r-state').className = 'badge ' + v.state;
  $('r-msg').textContent = v.message;
  $('r-pin').textContent = v.pin;
  $('r-pinbox').hidden = !v.pin;
  // A new PIN must be read at once, so its section comes forward.
  if (v.pin && v.pin !== lastPin) location.hash = '#receiver';
  lastPin = v.pin;
  text('r-shown', v.name);
  text('r-addr', v.address);
  text('r-device', v.device);
  text('r-media', [v.video ? '视频' + (v.width ? ' ' + v.width + '×' + v.height : '') : '', v.audio ? '音频' : '',
    v.privacy ? '镜像已隐藏' : ''].filter(Boolean).join(' · '));
  text('r-fw', FIREWALL[v.firewall] || v.firewall);
  $('r-fwmsg').textContent = v.firewallMessage;
  enable({ 'r-start': !running(), 'r-stop': running() && v.state !== 'stopping', 'r-restart': running() && v.state !== 'stopping',
    'r-show': v.video, 'r-hide': v.video && !v.privacy, 'r-firewall': v.address && v.firewall !== 'checking' });
  $('paired-note').textContent = running() ? '停止接收后才能移除设备。' : '';
  if (changed) send('paired:sync');
};
H.paired = v => {
  const list = $('paired');
  list.textContent = '';
  for (const d of v.devices || []) {
    const li = el('li');
    li.append(el('span', d.name, 'grow ellipsis'), el('span', d.id.slice(0, 8) + '…', 'muted'),
      button('移除', () => act('paired', 'remove', { id: d.id }), !v.stopped));
    list.append(li);
  }
  if (!list.children.length) list.append(el('li', '还没有已配对设备', 'muted'));
};

// ---- Phone ----
const JOB = { ready: '等待手机下载', running: '传输中', done: '已完成', failed: '失败', cancelled: '已取消' };
$('p-name').value = store.phoneName || 'AirView 悦投';
$('p-name').addEventListener('change', () => { store.phoneName = $('p-name').value.trim(); save(); });
let phone = {};
on('p-start', () => act('phone', 'start', { name: $('p-name').value.trim() }));
on('p-stop', () => act('phone', 'stop'));
on('p-refresh', () => act('phone', 'refresh'));
on('p-approve', () => phone.pending && act('phone', 'approve', { id: phone.pending.id }));
on('p-reject', () => phone.pending && act('phone', 'reject', { id: phone.pending.id }));
on('p-disconnect', () => act('phone', 'disconnect'));
on('p-pick', () => act('phone', 'pick'));
on('p-folder', () => act('phone', 'folder'));
on('p-clear', () => act('phone', 'clear'));
function phoneNotice(message) {
  const li = el('li', new Date().toLocaleTimeString('zh-CN') + '  ' + message);
  $('p-notices').prepend(li);
  while ($('p-notices').children.length > 5) $('p-notices').lastChild.remove();
  toast(message);
}
function phoneState(v) {
  const newPending = v.pending && (!phone.pending || phone.pending.id !== v.pending.id);
  phone = v;
  $('p-state').textContent = !v.active ? '未开启' : v.paired ? '已连接' : v.pending ? '等待确认' : '等待手机连接';
  $('p-state').className = 'badge ' + (v.paired ? 'streaming' : v.active ? 'ready' : '');
  $('p-msg').textContent = v.message;
  text('p-shown', v.name);
  text('p-url', v.url);
  text('p-code', v.code);
  text('p-invite', v.invite ? v.url + '#' + v.invite : '');
  text('p-expires', v.expires ? new Date(v.expires).toLocaleTimeString('zh-CN') : '');
  $('p-pending').hidden = !v.pending;
  $('p-check').textContent = v.pending ? v.pending.check : '';
  if (newPending) location.hash = '#phone';
  $('p-peerbox').hidden = !v.peer;
  $('p-peer').textContent = (v.peer || '') + (v.paired ? '' : '（待确认）');
  enable({ 'p-start': !v.active, 'p-stop': v.active, 'p-refresh': v.active && v.code, 'p-pick': v.paired });
  const list = $('p-jobs');
  list.textContent = '';
  for (const j of v.jobs || []) {
    const li = el('li');
    li.append(el('span', (j.outgoing ? '发送 ' : '接收 ') + j.name, 'grow ellipsis'),
      el('span', (JOB[j.state] || j.state) + ' ' + (j.state === 'running' ? bytes(j.bytes) + ' / ' : '') + bytes(j.size), 'muted'));
    if (j.state === 'ready' || j.state === 'running') li.append(button('取消', () => act('phone', 'cancel', { id: j.id })));
    list.append(li);
  }
  if (!list.children.length) list.append(el('li', '暂无传输', 'muted'));
  // A newly paired phone needs the whole queue again.
  if (!!v.paired !== phonePaired) { phonePaired = !!v.paired; sentRevision = null; if (phonePaired) report(); }
}
// Applies a phone's control; "play" counts only for the queue revision the phone was shown.
function control(c) {
  const x = c.value;
  switch (c.action) {
    case 'toggle': if (!video.paused) video.pause(); else if (video.currentSrc) resume(); else play(0); break;
    case 'previous': step(-1); break;
    case 'next': step(1); break;
    case 'back': video.currentTime = Math.max(0, video.currentTime - 10); break;
    case 'forward': video.currentTime += 10; break;
    case 'seek': video.currentTime = x; break;
    case 'volume': video.volume = x / 100; video.muted = false; break;
    case 'speed': video.playbackRate = x; break;
    case 'timer': deadline = x ? Date.now() + x * 60000 : 0; break;
    case 'play': if (c.revision === revision) play(x); break;
  }
  report();
}
H.phone = v => {
  if (v.kind === 'state') phoneState(v);
  else if (v.kind === 'control') control(v);
  else if (v.kind === 'link') { load(v.url, v.url); resume(); location.hash = '#player'; }
  else if (v.kind === 'received') { act('library', 'add', { path: v.path }); phoneNotice('已收到：' + v.path); }
  else if (v.kind === 'notice') phoneNotice(v.text);
};

// ---- DLNA ----
$('d-name').value = store.dlnaName || 'AirView 悦投';
$('d-name').addEventListener('change', () => { store.dlnaName = $('d-name').value.trim(); save(); });
on('d-start', () => act('dlna', 'start', { name: $('d-name').value.trim() }));
on('d-stop', () => act('dlna', 'stop'));
H.dlna = v => {
  switch (v.kind) {
    case 'state':
      $('d-state').textContent = v.active ? '已开启' : '未开启';
      $('d-state').className = 'badge ' + (v.active ? 'ready' : '');
      $('d-msg').textContent = v.message;
      text('d-shown', v.name);
      text('d-addr', v.address);
      enable({ 'd-start': !v.active, 'd-stop': v.active });
      if (!!v.active !== dlnaActive) { dlnaActive = !!v.active; report(); }
      return;
    case 'load': load(v.url, v.title || 'DLNA 投屏'); location.hash = '#player'; break;
    case 'play': resume(); break;
    case 'pause': video.pause(); break;
    case 'stop': video.pause(); video.currentTime = 0; stopped = true; break;
    case 'seek': video.currentTime = v.position; break;
    case 'volume': video.volume = v.value / 100; break;
    case 'mute': video.muted = !!v.value; break;
  }
  report();
};

// ---- Settings ----
function options() {
  $('s-opv').textContent = $('s-opacity').value + '%';
  act('system', 'options', { closeToTray: $('s-tray').checked, miniOpacity: +$('s-opacity').value });
}
$('s-tray').addEventListener('change', options);
$('s-opacity').addEventListener('change', options);
$('s-opacity').addEventListener('input', () => { $('s-opv').textContent = $('s-opacity').value + '%'; });
H.system = v => {
  $('s-tray').checked = v.closeToTray;
  $('s-opacity').value = v.miniOpacity;
  $('s-opv').textContent = v.miniOpacity + '%';
  const select = $('r-display');
  while (select.options.length > 1) select.remove(1);
  for (const d of v.displays || []) {
    const o = el('option', d.name + (d.primary ? '（主显示器）' : ''));
    o.value = d.id;
    select.append(o);
  }
  select.value = saved().display;
  if (select.selectedIndex < 0) select.value = '';
};
on('lan-phone-b', () => send('lan:phone'));
on('lan-dlna-b', () => send('lan:dlna'));
H.lan = v => { $('lan-' + v.service).textContent = v.message || (v.allowed ? '已允许' : '未获允许'); };

const UPDATE = { idle: '未检查', checking: '正在检查…', available: '发现新版本', current: '已是最新版本', downloading: '正在下载',
  verifying: '正在校验', ready: '可以安装', installing: '正在安装', error: '出错' };
const RETRY = { check: '重新检查', download: '重新下载', install: '重新安装' };
let update = {};
on('u-check', () => act('update', 'check'));
on('u-download', () => act('update', 'download'));
on('u-cancel', () => act('update', 'cancel'));
on('u-install', () => act('update', 'install'));
on('u-retry', () => act('update', update.retry || 'check'));
on('u-save', () => act('update', 'configure', { source: $('u-source').value.trim(), auto: $('u-auto').checked }));
H.update = v => {
  update = v;
  $('u-state').textContent = UPDATE[v.state] || v.state;
  $('u-state').className = 'badge ' + (v.state === 'error' ? 'error' : v.state === 'available' || v.state === 'ready' ? 'ready' : '');
  $('u-msg').textContent = v.message;
  text('u-current', v.current);
  text('u-latest', v.latest ? v.latest + (v.size ? '（' + bytes(v.size) + '）' : '') : '');
  text('u-channel', v.channel);
  text('u-checked', v.checked);
  $('u-progress').hidden = v.state !== 'downloading';
  $('u-progress').value = v.size ? v.received / v.size : 0;
  $('u-notes').hidden = !v.notes;
  $('u-notes').textContent = v.notes;
  if (document.activeElement !== $('u-source')) $('u-source').value = v.source || '';
  $('u-auto').checked = !!v.auto;
  const busy = ['checking', 'downloading', 'verifying', 'installing'].includes(v.state);
  $('u-retry').textContent = RETRY[v.retry] || '重试';
  $('u-retry').hidden = v.state !== 'error';
  enable({ 'u-check': !busy, 'u-download': v.state === 'available', 'u-cancel': v.state === 'downloading',
    'u-install': v.state === 'ready', 'u-save': !busy });
};
H.notice = toast;

// Messages from the program: the window state has no type.
if (wv) {
  wv.addEventListener('message', e => {
    const m = e.data;
    if (!m || typeof m !== 'object') return;
    if (!('type' in m)) windowState(m);
    else if (H[m.type]) H[m.type](m.value);
  });
}
H.airplay(air);
H.paired({ devices: [] });
phoneState({ jobs: [] });
H.dlna({ kind: 'state' });
H.update({ state: 'idle', retry: 'check' });
H.library({ items: [] });
for (const command of ['system:sync', 'library:sync', 'paired:sync', 'receiver:sync', 'dlna:sync']) send(command);
act('phone', 'sync');
act('update', 'sync');
