// Page of the app: lists the documents the window sends and asks it, through native
// requests, to print, cancel or convert them. Every request goes to PrintActions.Handle,
// except convert_office_to_pdf with a localRef, which MainForm converts itself.
"use strict";
const host = window.chrome.webview;
const list = document.getElementById("documents");
const pending = new Map();
let nextId = 1;

function send(message) { host.postMessage(message); }

function request(body) {
  const id = nextId++;
  return new Promise(resolve => { pending.set(id, resolve); send({ kind: "native", id, request: body }); });
}

function value(id) { return document.getElementById(id).value; }

function printOptions(jobId) {
  const options = { action: "print_job", jobId, printerName: value("printer"), quality: value("quality"), copies: Number(value("copies")) || 1, marginMm: Number(value("margin")) || 0 };
  if (value("color")) options.color = value("color");
  if (value("duplex")) options.duplex = value("duplex");
  return options;
}

function addItem(item) {
  const row = document.createElement("li");
  const name = document.createElement("span");
  const status = document.createElement("span");
  name.textContent = item.fileName || "";
  row.append(name, " ", status);
  const button = (text, action) => { const b = document.createElement("button"); b.textContent = text; b.onclick = action; row.append(b); return b; };
  const show = (result, text) => { status.className = result.ok ? "" : "error"; status.textContent = result.ok ? text : (result.message || result.error || "Falhou."); };

  if (!item.ok) { show(item); list.append(row); return; }
  let spooled = null;
  const printable = jobId => {
    button("Imprimir", async () => {
      const result = await request(printOptions(jobId));
      if (result.ok) spooled = { printerName: result.printer, spoolerJobId: result.spoolerJobId };
      show(result, "Enviado (trabalho " + result.spoolerJobId + ")");
    });
    button("Cancelar", async () => {
      if (!spooled) return;
      show(await request(Object.assign({ action: "cancel_print_job" }, spooled)), "Cancelado");
    });
  };
  if (item.office) {
    const convert = button("Converter para PDF", async () => {
      const result = await request({ action: "convert_office_to_pdf", localRef: item.ref });
      show(result, "Convertido");
      if (result.ok) { convert.remove(); printable(result.jobId); }
    });
  } else {
    printable(item.jobId);
  }
  list.append(row);
}

host.addEventListener("message", event => {
  const message = event.data;
  if (message.event === "result") {
    const resolve = pending.get(message.id);
    pending.delete(message.id);
    if (resolve) resolve(message.result);
  } else if (message.event === "documents") {
    document.getElementById("empty").hidden = true;
    message.items.forEach(addItem);
  } else if (message.event === "empty") {
    document.getElementById("empty").hidden = list.children.length > 0;
  }
});

document.getElementById("add").onclick = () => send({ kind: "app", op: "pickFiles" });
document.getElementById("close").onclick = () => send({ kind: "app", op: "close" });
// WebView2 hands the dropped files with the message, so the window reads their real paths.
document.addEventListener("dragover", event => event.preventDefault());
document.addEventListener("drop", event => {
  event.preventDefault();
  host.postMessageWithAdditionalObjects({ kind: "app", op: "dropFiles" }, event.dataTransfer.files);
});
document.getElementById("options").onsubmit = event => event.preventDefault();

request({ action: "list_printers" }).then(result => {
  const select = document.getElementById("printer");
  (result.printers || []).forEach(printer => select.append(new Option(printer.name, printer.name)));
});
send({ kind: "app", op: "ready" });
