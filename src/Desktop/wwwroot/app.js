// Screen of the Desktop program. The token comes from the URL fragment that the launcher opens
// (tools/open-screen.sh); every /api call carries it, every POST also X-Hikari-Local: 1.
"use strict";

const token = location.hash.length > 1 ? location.hash.substring(1) : (sessionStorage.getItem("hikari-token") || "");
if (token) sessionStorage.setItem("hikari-token", token);

const $ = id => document.getElementById(id);
const presentations = [["Notify", "通知"], ["Anonymous", "非通知"], ["Payphone", "公衆電話"], ["Unavailable", "表示圏外"]];
let stopped = false;
let lastCalls = "";
let settingsShown = false;

function showError(text) {
	$("error").textContent = text;
	$("error").hidden = !text;
}

// Sends one request; a refused one throws with the server's {Error} text when it has one.
async function api(method, path, body) {
	const headers = { "Authorization": "Bearer " + token };
	if (method !== "GET") headers["X-Hikari-Local"] = "1";
	if (body !== undefined && !(body instanceof FormData)) {
		headers["Content-Type"] = "application/json";
		body = JSON.stringify(body);
	}
	let response;
	try { response = await fetch(path, { method, headers, body, cache: "no-store" }); }
	catch (e) { throw new Error("画面用サーバーに接続できません。シミュレーターが起動しているか確認してください。"); }
	if (!response.ok) {
		let message = "";
		try { message = (await response.json()).Error || ""; } catch (e) { }
		if (response.status === 401) stopped = true;
		if (!message) message = response.status === 403 ? "操作が拒否されました（403）。起動メニューから開き直してください。" : "操作に失敗しました（" + response.status + "）。";
		throw new Error(message);
	}
	return response;
}

// Runs a control's request and shows what went wrong, then refreshes the state.
async function act(method, path, body) {
	try {
		const response = await api(method, path, body);
		showError("");
		await refresh();
		return response;
	} catch (e) {
		showError(e.message);
		return null;
	}
}

function text(id, value) { $(id).textContent = value; }
function fillIfEmpty(id, value) { if (!$(id).value && value) $(id).value = value; }

function render(state) {
	text("session-phase", state.Session.Phase);
	text("session-message", state.Session.Message);
	text("registered", state.Registered ? "登録済み" : "未登録");
	text("registered-number", state.RegisteredNumber || "-");
	text("running", state.Running ? "待受中" : "停止中");
	text("network", (state.NetworkRunning ? "動作中" : "停止中") + (state.NetworkBusy ? "（処理中）" : ""));
	text("scenario-current", state.Scenario);
	const select = $("scenario");
	if (select.options.length === 0) {
		for (const name of state.Scenarios) select.add(new Option(name, name));
		select.value = state.Scenario;
	}

	const calls = JSON.stringify(state.Calls);
	if (calls !== lastCalls) {
		lastCalls = calls;
		const list = $("calls");
		list.replaceChildren();
		for (const call of state.Calls) {
			const item = document.createElement("li");
			item.append(call.Display + " ");
			for (const [label, path] of [["応答", "/api/answer"], ["保留", "/api/hold"], ["切断", "/api/hangup"]]) {
				const button = document.createElement("button");
				button.textContent = label;
				button.addEventListener("click", () => act("POST", path, { Id: call.Id }));
				item.append(button, " ");
			}
			list.append(item);
		}
		$("no-calls").hidden = state.Calls.length > 0;
	}

	text("fax-document", state.FaxDocumentName ? state.FaxDocumentName + "（" + state.FaxPages + "ページ）" : "なし");
	text("fax-status", (state.FaxPreparing ? "原稿を変換中です。" : "") + (state.FaxSending ? "FAX送信中です。" : ""));

	const capacity = state.CapacityTest;
	text("capacity-message", capacity.Message + (capacity.Running ? "（測定中）" : ""));
	const legs = $("capacity-calls");
	legs.replaceChildren();
	for (const leg of (capacity.Progress ? capacity.Progress.Calls : [])) {
		const item = document.createElement("li");
		item.textContent = leg.Number + "本目: " + leg.State + (leg.SipStatus ? " (" + leg.SipStatus + ")" : "") + (leg.Detail ? " " + leg.Detail : "");
		legs.append(item);
	}
	const result = capacity.Result;
	text("capacity-result", result ? "結果: " + result.Outcome + " 受理 " + result.Accepted + "本 / 発信 " + result.Attempts + "本" +
		(capacity.ReportFile ? " 記録: logs/" + capacity.ReportFile : "") : "");

	const config = state.Config;
	for (const prefix of ["call", "capacity", "fax"]) {
		fillIfEmpty(prefix + "-destination", config.DhcpContractedNumber);
		fillIfEmpty(prefix + "-caller", config.SimulatorContractedNumber);
	}
	if (!settingsShown) showSettings(config);

	const logs = $("logs");
	const atEnd = logs.scrollTop + logs.clientHeight >= logs.scrollHeight - 4;
	logs.textContent = state.Logs.join("\n");
	if (atEnd) logs.scrollTop = logs.scrollHeight;
}

function showSettings(config) {
	const copy = Object.assign({}, config);
	delete copy.EffectiveSipServerAddress;
	$("settings").value = JSON.stringify(copy, null, 2);
	settingsShown = true;
}

function settings() {
	try { return JSON.parse($("settings").value); }
	catch (e) { throw new Error("設定のJSONを確認してください: " + e.message); }
}

async function refresh() {
	if (stopped) return;
	try {
		const response = await api("GET", "/api/state");
		render(await response.json());
	} catch (e) {
		showError(e.message);
	}
}

function dial(prefix) {
	return { Destination: $(prefix + "-destination").value.trim(), Caller: $(prefix + "-caller").value.trim(), Presentation: $(prefix + "-presentation").value };
}

async function listReceived() {
	try {
		const names = await (await api("GET", "/api/fax/received")).json();
		const list = $("fax-received");
		list.replaceChildren();
		for (const name of names) {
			const item = document.createElement("li");
			const button = document.createElement("button");
			button.textContent = "保存";
			button.addEventListener("click", () => download(name));
			item.append(name + " ", button);
			list.append(item);
		}
		if (names.length === 0) list.append("受信FAXはありません。");
	} catch (e) {
		showError(e.message);
	}
}

async function download(name) {
	try {
		const blob = await (await api("GET", "/api/fax/received/" + encodeURIComponent(name))).blob();
		const link = document.createElement("a");
		link.href = URL.createObjectURL(blob);
		link.download = name;
		link.click();
		setTimeout(() => URL.revokeObjectURL(link.href), 10000);
	} catch (e) {
		showError(e.message);
	}
}

function on(id, handler) { $(id).addEventListener("click", handler); }

document.addEventListener("DOMContentLoaded", () => {
	for (const select of document.querySelectorAll("select.presentation"))
		for (const [value, label] of presentations) select.add(new Option(label, value));

	on("session-start", () => { try { act("POST", "/api/session/start", settings()); } catch (e) { showError(e.message); } });
	on("session-stop", () => act("POST", "/api/session/stop"));
	on("scenario-set", () => act("POST", "/api/scenario", { Name: $("scenario").value }));
	on("call-start", () => act("POST", "/api/call", dial("call")));
	on("capacity-start", () => {
		const input = dial("capacity");
		input.MaxCalls = parseInt($("capacity-max").value, 10);
		input.HoldSeconds = parseInt($("capacity-hold").value, 10);
		input.IgnoreContractLimit = $("capacity-ignore").checked;
		act("POST", "/api/capacity/start", input);
	});
	on("capacity-stop", () => act("POST", "/api/capacity/stop"));
	on("fax-upload", () => {
		const file = $("fax-file").files[0];
		if (!file) { showError("FAX原稿を選択してください。"); return; }
		const form = new FormData();
		form.append("document", file);
		act("POST", "/api/fax/document", form);
	});
	on("fax-clear", () => act("POST", "/api/fax/clear"));
	on("fax-send", () => act("POST", "/api/fax/send", dial("fax")));
	on("fax-received-refresh", listReceived);
	on("sip-start", () => act("POST", "/api/start"));
	on("sip-stop", () => act("POST", "/api/stop"));
	on("network-plan", async () => {
		const response = await act("GET", "/api/network/plan");
		if (response) text("network-plan-text", JSON.stringify(await response.json(), null, 2));
	});
	for (const operation of ["apply", "start", "stop", "revert"])
		on("network-" + operation, () => act("POST", "/api/network/" + operation));
	on("settings-load", async () => {
		try { showSettings((await (await api("GET", "/api/state")).json()).Config); showError(""); } catch (e) { showError(e.message); }
	});
	on("settings-save", () => { try { act("POST", "/api/settings", settings()); } catch (e) { showError(e.message); } });

	refresh();
	listReceived();
	setInterval(refresh, 1000);
});
