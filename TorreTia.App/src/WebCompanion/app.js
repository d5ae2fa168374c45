// The web companion page: reads the desktop snapshot and sends the user's actions to the
// loopback service, with the token the desktop shows as a Bearer header.
"use strict";
const $ = id => document.getElementById(id);
let token = sessionStorage.getItem("torretiaToken") || "";
let snapshot = null;
let selected = null; // { network, buffer }
let history = [];
let historyOffset = 0;

function headers(json) {
  const h = { "Authorization": "Bearer " + token };
  if (json) h["Content-Type"] = "application/json";
  return h;
}

async function post(path, body) {
  const res = await fetch(path, { method: "POST", headers: headers(true), body: JSON.stringify(body) });
  $("status").textContent = path + ": " + res.status;
  return res;
}

async function refresh() {
  if (!token) return;
  const res = await fetch("/api/snapshot", { headers: headers(false) });
  if (!res.ok) { $("status").textContent = "snapshot: " + res.status; return; }
  snapshot = await res.json();
  render();
}

function currentNetwork() {
  return snapshot && selected ? snapshot.networks.find(n => n.id === selected.network) : null;
}

function render() {
  const list = $("buffers");
  list.textContent = "";
  for (const net of snapshot.networks) {
    const head = document.createElement("li");
    head.textContent = net.label + " (" + net.state + ", " + net.nick + (net.away ? ", away" : "") + ")";
    list.appendChild(head);
    for (const buf of net.buffers) {
      const item = document.createElement("li");
      item.textContent = "\u00a0\u00a0" + buf.name + (buf.unread ? " [" + buf.unread + "]" : "");
      if (selected && selected.network === net.id && selected.buffer === buf.name) item.className = "active";
      item.onclick = () => { selected = { network: net.id, buffer: buf.name }; history = []; historyOffset = 0; render(); };
      list.appendChild(item);
    }
  }
  const net = currentNetwork();
  const buf = net ? net.buffers.find(b => b.name === selected.buffer) : null;
  $("title").textContent = buf ? net.label + " / " + buf.name + (buf.topic ? " \u2014 " + buf.topic : "") : "";
  const box = $("messages");
  box.textContent = "";
  for (const m of history.concat(buf ? buf.messages : [])) {
    const line = document.createElement("div");
    line.textContent = new Date(m.time).toLocaleTimeString() + " <" + (m.sender || "") + "> " + m.text;
    box.appendChild(line);
  }
  box.scrollTop = box.scrollHeight;
}

function need(fn) {
  return () => { if (selected) fn(); else $("status").textContent = "Choose a conversation first."; };
}

$("token").value = token;
$("tokenForm").onsubmit = e => {
  e.preventDefault();
  token = $("token").value.trim();
  sessionStorage.setItem("torretiaToken", token);
  refresh();
};
$("sendForm").onsubmit = e => {
  e.preventDefault();
  need(async () => {
    const res = await post("/api/send", { network: selected.network, buffer: selected.buffer, text: $("text").value, requestId: crypto.randomUUID() });
    if (res.ok) { $("text").value = ""; refresh(); }
  })();
};
$("markRead").onclick = need(() => post("/api/mark-read", { network: selected.network, buffer: selected.buffer }).then(refresh));
$("older").onclick = need(async () => {
  const q = new URLSearchParams({ network: selected.network, buffer: selected.buffer, offset: String(historyOffset) });
  const res = await fetch("/api/history?" + q, { headers: headers(false) });
  if (!res.ok) { $("status").textContent = "history: " + res.status; return; }
  const page = await res.json();
  history = page.messages.concat(history);
  historyOffset = page.nextOffset;
  $("status").textContent = page.note || (page.hasMore ? "" : "No older messages.");
  render();
});
$("changeNick").onclick = need(() => post("/api/nick", { network: selected.network, nick: $("nick").value }).then(refresh));
$("openQuery").onclick = need(() => post("/api/query", { network: selected.network, nick: $("nick").value }).then(refresh));
$("join").onclick = need(() => post("/api/channel", { network: selected.network, channel: $("channel").value, action: "join" }).then(refresh));
$("part").onclick = need(() => post("/api/channel", { network: selected.network, channel: $("channel").value, action: "part" }).then(refresh));
$("away").onclick = need(() => post("/api/away", { network: selected.network, reason: $("reason").value || (snapshot && snapshot.defaultAwayMessage) || "Away" }).then(refresh));
$("back").onclick = need(() => post("/api/back", { network: selected.network }).then(refresh));
setInterval(refresh, 3000);
refresh();
