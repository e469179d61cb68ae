"use strict";
// The phone page of PhoneHub: pair, wait for the PC to approve, then remote-control its player.
const $ = id => document.getElementById(id);
let view = "", deck = null, page = null, poller = 0, hold = 0, offline = false, queueKey = "", filesKey = "";

function say(text) { $("note").textContent = text || ""; $("note").hidden = !text; }
function clock(s) {
  s = Math.max(0, Math.floor(s || 0));
  const m = Math.floor(s / 60) % 60, h = Math.floor(s / 3600), ss = String(s % 60).padStart(2, "0");
  return h ? h + ":" + String(m).padStart(2, "0") + ":" + ss : m + ":" + ss;
}
function bytes(n) {
  return n >= 1073741824 ? (n / 1073741824).toFixed(1) + " GB" : (n / 1048576).toFixed(1) + " MB";
}

// Every API call carries X-AirView: 1; the HttpOnly cookie goes along same-origin by itself.
async function api(method, path, body, extra) {
  const r = await fetch(path, { method, headers: Object.assign({ "X-AirView": "1" }, extra), body: body && JSON.stringify(body) });
  let data = {};
  try { data = await r.json(); } catch (e) { }
  if (data.state) show(data);
  else if (data.error) say(data.error);
  return data;
}
function schedule() {
  clearTimeout(poller);
  if (view !== "guest") poller = setTimeout(poll, 1000);
}
async function poll() {
  clearTimeout(poller);
  try {
    // Without a chosen page the PC answers with the page that holds the playing item.
    await api("GET", "/airview/state", null, page == null ? {} : { "X-AirView-Page": String(page) });
    if (offline) { offline = false; say(""); }
  } catch (e) { offline = true; say("无法连接电脑，正在重试…"); schedule(); }
}

function show(d) {
  if (d.state === "guest" && (view === "waiting" || view === "connected")) say("连接已结束，请重新输入临时码。");
  if (d.state !== "connected") { page = null; queueKey = filesKey = ""; }
  view = d.state;
  for (const id of ["guest", "waiting", "connected"]) $(id).hidden = id !== view;
  if (view === "waiting") $("check").textContent = d.check;
  if (view === "connected") render(d);
  schedule();
}

function render(d) {
  $("name").textContent = d.name;
  deck = d.deck;
  $("deck").hidden = $("list").hidden = !deck;
  $("idle").hidden = !!deck;
  $("title").textContent = deck ? deck.title || "未命名" : "正在播放";
  if (deck) {
    $("toggle-icon").src = deck.paused ? "/icons/play_arrow.png" : "/icons/pause.png";
    $("toggle-text").textContent = deck.paused ? "播放" : "暂停";
    // A slider the user just moved keeps its value until the PC has caught up.
    if (Date.now() > hold) {
      $("seek").max = deck.duration; $("seek").value = deck.position; $("volume").value = deck.volume;
      $("pos").textContent = clock(deck.position); $("vol").textContent = deck.volume;
    }
    $("seek").disabled = !(deck.duration > 0);
    $("dur").textContent = clock(deck.duration);
    $("vol-icon").src = deck.volume > 0 ? "/lucide/volume_up.png" : "/lucide/volume_off.png";
    if (document.activeElement !== $("speed")) $("speed").value = String(deck.speed);
    const left = deck.deadline - Date.now();
    $("left").textContent = deck.deadline > 0 && left > 0 ? Math.ceil(left / 60000) + " 分钟后暂停" : "";
    renderQueue();
  }
  const key = JSON.stringify(d.files);
  if (key === filesKey) return;
  filesKey = key;
  const list = $("files");
  list.textContent = "";
  for (const f of d.files) {
    const li = document.createElement("li"), a = document.createElement("a"), info = document.createElement("span");
    a.href = "/airview/download/" + f.id;
    a.download = f.name;
    a.textContent = f.name;
    info.textContent = bytes(f.size) + " · " + ({ ready: "可下载", done: "已下载", failed: "下载失败，可重试" }[f.state] ||
      "正在下载 " + Math.floor(f.size ? f.bytes * 100 / f.size : 0) + "%");
    li.append(a, info);
    list.append(li);
  }
  if (!d.files.length) list.textContent = "电脑还没有发来文件。";
}

function renderQueue() {
  // A chosen page that no longer exists falls back on the PC; follow what it sent.
  if (page != null) page = deck.page;
  const key = deck.revision + "/" + deck.page + "/" + deck.index + "/" + deck.count;
  if (key === queueKey) return;
  queueKey = key;
  const list = $("queue"), revision = deck.revision;
  list.textContent = "";
  list.start = deck.offset + 1;
  deck.queue.forEach((item, i) => {
    const n = deck.offset + i, li = document.createElement("li"), b = document.createElement("button");
    b.textContent = item;
    if (n === deck.index) b.className = "on";
    // The revision ties the index to the queue this page was shown.
    b.onclick = () => { page = null; control({ action: "play", value: n, revision }); };
    li.append(b);
    list.append(li);
  });
  const on = list.querySelector(".on");
  if (on) list.scrollTop = on.parentNode.offsetTop - 100;
  if (!deck.count) list.textContent = "播放列表为空。";
  $("count").textContent = deck.count ? "共 " + deck.count + " 项" : "";
  $("pager").hidden = deck.pages < 2;
  $("page").textContent = deck.page + 1 + " / " + deck.pages;
  $("up").disabled = deck.page < 1;
  $("down").disabled = deck.page >= deck.pages - 1;
}

async function control(body) {
  try {
    const d = await api("POST", "/airview/control", body);
    if (d.ok) { say(""); setTimeout(poll, 400); }
    return d;
  } catch (e) { say("无法连接电脑，请重试。"); return {}; }
}
async function pair(code) {
  say("");
  try { await api("POST", "/airview/pair", { code }); }
  catch (e) { say("无法连接电脑，请确认手机和电脑在同一网络。"); }
}
async function leave() {
  try { await api("POST", "/airview/leave"); say("已断开连接。"); }
  catch (e) { say("无法连接电脑，请重试。"); }
}

$("pair").onsubmit = e => {
  e.preventDefault();
  const code = $("code").value.replace(/\D/g, "");
  if (code.length !== 6) say("请输入六位临时码。"); else pair(code);
};
$("cancel").onclick = $("leave").onclick = leave;
document.querySelectorAll("[data-act]").forEach(b => { b.onclick = () => control({ action: b.dataset.act, value: 0 }); });
$("seek").oninput = () => { hold = Date.now() + 1500; $("pos").textContent = clock($("seek").value); };
$("seek").onchange = () => { hold = Date.now() + 1500; control({ action: "seek", value: Math.min(+$("seek").value, deck.duration) }); };
$("volume").oninput = () => { hold = Date.now() + 1500; $("vol").textContent = $("volume").value; };
$("volume").onchange = () => { hold = Date.now() + 1500; control({ action: "volume", value: Math.round($("volume").value) }); };
$("speed").onchange = () => control({ action: "speed", value: +$("speed").value });
$("timer").onchange = () => {
  if ($("timer").value !== "") control({ action: "timer", value: +$("timer").value });
  $("timer").value = "";
};
$("up").onclick = () => { page = Math.max(0, deck.page - 1); poll(); };
$("down").onclick = () => { page = deck.page + 1; poll(); };
$("link").onsubmit = async e => {
  e.preventDefault();
  const url = $("url").value.trim();
  if (!url) return;
  const d = await control({ action: "link", url });
  if (d.ok) { $("url").value = ""; say("链接已发送到电脑。"); }
};

// XMLHttpRequest rather than fetch, for upload progress; the browser sets Content-Length.
$("file").onchange = () => {
  const f = $("file").files[0], bar = $("bar"), x = new XMLHttpRequest();
  if (!f) return;
  const done = text => { $("sent").textContent = text; bar.hidden = true; $("file").disabled = false; $("file").value = ""; };
  x.open("POST", "/airview/upload");
  x.setRequestHeader("X-AirView", "1");
  x.setRequestHeader("X-File-Name", encodeURIComponent(f.name));
  x.upload.onprogress = e => {
    if (!e.lengthComputable) return;
    bar.value = e.loaded * 100 / e.total;
    $("sent").textContent = "正在发送 " + f.name + "：" + bytes(e.loaded) + " / " + bytes(e.total);
  };
  x.onload = () => {
    let d = {};
    try { d = JSON.parse(x.responseText); } catch (e) { }
    if (d.state) { done(""); show(d); } else done(d.ok ? "已发送到电脑：" + d.name : d.error || "发送失败，请重试。");
  };
  x.onerror = () => done("发送中断，请重试。");
  bar.value = 0;
  bar.hidden = false;
  $("file").disabled = true;
  $("sent").textContent = "正在发送 " + f.name;
  x.send(f);
};

// A "#<invite>" in the address pairs at once; it is dropped from the address so it is used once.
(async () => {
  const invite = location.hash.slice(1);
  if (invite) history.replaceState(null, "", location.pathname);
  try {
    const d = await api("GET", "/airview/state");
    if (d.state === "guest" && invite) pair(invite);
  } catch (e) { say("无法连接电脑，正在重试…"); offline = true; view = ""; schedule(); }
})();
