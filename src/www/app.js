// The call log page: settings from /api/config, rows from /api/calls, live rows from the websocket.
var COLUMNS = [
	["Time", function (c) { return new Date(c.StartTime).toLocaleTimeString(); }],
	["Date", function (c) { return new Date(c.StartTime).toLocaleDateString(); }],
	["Target", function (c) { return c.Target; }],
	["Target Label", function (c) { return c.TargetLabel; }],
	["Source", function (c) { return c.Source; }],
	["Source Label", function (c) { return c.SourceLabel; }],
	["Length", function (c) { return c.CallLength; }],
	["Voice Type", function (c) { return c.VoiceType; }],
	["Call Type", function (c) { return c.CallType; }],
	["Site", function (c) { return c.Site; }],
	["System ID", function (c) { return c.SystemID; }],
	["System Type", function (c) { return c.SystemType; }],
	["Audio Start", function (c) { return c.AudioStartPos; }],
	["LCN", function (c) { return c.LCN; }],
	["Receiver", function (c) { return c.Receiver; }],
	["Filename", function (c) { return c.Filename; }],
	["Site Label", function (c) { return c.SiteLabel; }],
	["Frequency", function (c) { return c.Frequency; }],
	["Target Tag", function (c) { return c.TargetTag; }],
	["Source Tag", function (c) { return c.SourceTag; }],
	["System Label", function (c) { return c.SystemLabel; }]
];
var PAGE = 100;
var cfg = null;
var start = 0;
var total = 0;
var favorites = [];

function $(id) { return document.getElementById(id); }

function cell(tag, text, cls) {
	var e = document.createElement(tag);
	e.textContent = text == null ? "" : text;
	if (cls) { e.className = cls; }
	return e;
}

function filters() {
	var q = { tg: $("tg").value, src: $("src").value, sys: $("sys").value, site: $("site").value, text: $("text").value, from: "", to: "" };
	if ($("from").value) { q.from = new Date($("from").value).toISOString(); }
	if ($("to").value) { q.to = new Date($("to").value).toISOString(); }
	return q;
}

function filtered() {
	var q = filters();
	return q.tg || q.src || q.sys || q.site || q.text || q.from || q.to;
}

function row(c) {
	var tr = document.createElement("tr");
	tr.dataset.id = c.CallID;
	tr.call = c;
	var pick = document.createElement("td");
	var box = document.createElement("input");
	box.type = "checkbox";
	pick.appendChild(box);
	tr.appendChild(pick);
	var play = document.createElement("td");
	var button = cell("button", "\u25B6");
	button.type = "button";
	button.onclick = function () { playCall(tr); };
	play.appendChild(button);
	tr.appendChild(play);
	for (var i = 0; i < COLUMNS.length; i++) {
		tr.appendChild(cell("td", COLUMNS[i][1](c), cfg.columns[i]));
	}
	tr.appendChild(cell("td", c.CallText, "text"));
	return tr;
}

function search(from) {
	start = Math.max(0, from);
	var q = filters();
	q.start = start;
	q.length = PAGE;
	var qs = Object.keys(q).map(function (k) { return k + "=" + encodeURIComponent(q[k]); }).join("&");
	fetch("/api/calls?" + qs).then(function (r) { return r.json(); }).then(function (page) {
		total = page.total;
		var body = $("calls");
		body.innerHTML = "";
		page.data.forEach(function (c) { body.appendChild(row(c)); });
		$("range").textContent = total == 0 ? "0" : (start + 1) + "-" + (start + page.data.length) + " of " + total;
	});
}

function playCall(tr) {
	var c = tr.call;
	if (!c.AudioFilename) { return; }
	var prior = document.querySelector("tr.playing");
	if (prior) { prior.className = ""; }
	tr.className = "playing";
	var player = $("player");
	// A call inside a shared file plays from its start position for its length.
	player.src = c.AudioStartPos > 0 ? c.AudioFilename + "#t=" + c.AudioStartPos + "," + (c.AudioStartPos + c.CallLength) : c.AudioFilename;
	player.play();
	var parts = [];
	if (cfg.nowplaying.tag && c.TargetTag) { parts.push(c.TargetTag); }
	if (cfg.nowplaying.target) { parts.push(c.Target + (c.TargetLabel ? " " + c.TargetLabel : "")); }
	if (cfg.nowplaying.datetime) { parts.push(new Date(c.StartTime).toLocaleString()); }
	if (cfg.nowplaying.source && c.Source) { parts.push(c.Source + (c.SourceLabel ? " " + c.SourceLabel : "")); }
	$("nowplaying").textContent = parts.join(" - ");
}

function socket() {
	var secure = location.protocol == "https:";
	var ws = new WebSocket((secure ? "wss://" : "ws://") + location.hostname + ":" + (secure ? cfg.wssport : cfg.wsport) + "/calls?key=" + cfg.wskey);
	ws.onmessage = function (m) {
		var msg = JSON.parse(m.data);
		var body = $("calls");
		if (msg.type == "call") {
			// Live rows go on top of the first page of an unfiltered list.
			if (start == 0 && !filtered()) {
				body.insertBefore(row(msg.call), body.firstChild);
				while (body.rows.length > PAGE) { body.deleteRow(body.rows.length - 1); }
			}
		} else if (msg.type == "update") {
			var tr = body.querySelector('tr[data-id="' + msg.call.CallID + '"]');
			if (tr) {
				tr.call.CallText = msg.call.CallText;
				tr.lastChild.textContent = msg.call.CallText;
			}
		}
	};
	// A restarted program has a new websocket key: it is read again before reconnecting
	ws.onclose = function () {
		setTimeout(function () {
			fetch("/api/config").then(function (r) { return r.json(); }).then(function (c) { cfg.wskey = c.wskey; socket(); }).catch(ws.onclose);
		}, 5000);
	};
}

function inProgress() {
	fetch("/api/inprogress").then(function (r) { return r.json(); }).then(function (calls) {
		$("inprogress").textContent = calls.length == 0 ? "" : "Recording: " + calls.map(function (c) {
			return c.Target + (c.TargetLabel ? " " + c.TargetLabel : "") + " (" + Math.round(c.CallLength) + "s)";
		}).join(", ");
	}).catch(function () { });
}

function exportPicked() {
	var picked = [];
	document.querySelectorAll("#calls tr").forEach(function (tr) {
		if (tr.firstChild.firstChild.checked && tr.call.AudioFilename) { picked.push({ AudioFilename: tr.call.AudioFilename }); }
	});
	if (picked.length == 0) { return; }
	var name = prompt("Export file name", "export_" + new Date().toISOString().replace(/[^0-9]/g, "").substring(0, 14));
	if (!name) { return; }
	$("exportresult").textContent = "Exporting...";
	fetch("/api/export?name=" + encodeURIComponent(name), { method: "POST", body: JSON.stringify({ data: picked }) })
		.then(function (r) { return r.json(); })
		.then(function (result) {
			var out = $("exportresult");
			out.textContent = "";
			if (result.success == 0) { out.textContent = "Export failed"; return; }
			var a = cell("a", result.success == 2 ? "Export (some calls missing)" : "Export");
			a.href = result.exportpath.split("/").map(encodeURIComponent).join("/");
			out.appendChild(a);
		})
		.catch(function () { $("exportresult").textContent = "Export failed"; });
}

fetch("/api/config").then(function (r) { return r.json(); }).then(function (c) {
	cfg = c;
	PAGE = Math.min(PAGE, cfg.rowsmax);
	document.body.className = cfg.theme;
	var head = $("head");
	head.appendChild(cell("th", ""));
	head.appendChild(cell("th", ""));
	for (var i = 0; i < COLUMNS.length; i++) { head.appendChild(cell("th", COLUMNS[i][0], cfg.columns[i])); }
	head.appendChild(cell("th", "Text"));
	fetch("/api/favorites").then(function (r) { return r.json(); }).then(function (groups) {
		favorites = groups;
		groups.forEach(function (g, i) {
			var o = cell("option", g.Label);
			o.value = i;
			$("favorites").appendChild(o);
		});
	});
	$("favorites").onchange = function () {
		var g = favorites[this.value];
		$("tg").value = g ? g.Members.map(function (m) { return m.targetid; }).join(", ") : "";
		search(0);
	};
	$("search").onsubmit = function (e) { e.preventDefault(); search(0); };
	$("prev").onclick = function () { if (start > 0) { search(start - PAGE); } };
	$("next").onclick = function () { if (start + PAGE < total) { search(start + PAGE); } };
	$("export").onclick = exportPicked;
	search(0);
	socket();
	inProgress();
	setInterval(inProgress, 3000);
});
