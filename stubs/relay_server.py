#!/usr/bin/env python3
"""Stand-in for the Quametix maker's relay server (licence server, bug reports, statistics, AI relay).

Speaks the protocol of src/AiRelayClient.cs: TLS with its own self-signed certificate (made with the
`openssl` command at first start, kept in --dir), one JSON object per line - the request, then the answer.
  license / trial / plan / status / extension-*  -> refused, always (no licence, no trial, no key is ever made)
  feedback  -> {"ok":1,"ticket":"QX-..."}: the ticket number is made from what was received; the report
               is kept in <dir>/reports/<ticket>.json
  newsletter -> {"ok":1}: the address is added to <dir>/newsletter.txt; an address without "@" is refused
  stats     -> {"ok":1}
  ask       -> {"answer": a plain answer made from the prompt, "session": ...}; with "mcp":"tunnel" it first
               asks the client for its tool list through the tunnel ({"mcp_call":...} / {"mcp_result":...})

Start:  python3 stubs/relay_server.py --host 127.0.0.1 --port 8443 --dir /tmp/quametix-relay
Point Quametix at it in engine.ini (%ProgramData%\\Quametix, /usr/share/Quametix under Mono):
  RelayHost=127.0.0.1
  RelayPort=8443
"""
import argparse
import hashlib
import json
import os
import re
import socketserver
import ssl
import subprocess
import sys
import threading
import time

REFUSED = {
    "license": "This license key is not licensed (Quametix license server stand-in: every license is refused).",
    "trial": "No trial can be started for this computer (Quametix license server stand-in: every trial is refused).",
    "plan": "There is no subscription for this key (Quametix license server stand-in: every license request is refused).",
    "status": "This key is not known (Quametix license server stand-in: every license request is refused).",
}


def make_certificate(folder):
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    if not (os.path.exists(cert) and os.path.exists(key)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=Quametix relay stand-in", "-keyout", key, "-out", cert],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    with open(cert) as f:
        der = ssl.PEM_cert_to_DER_cert(f.read())
    return cert, key, hashlib.sha1(der).hexdigest().upper()


def plain_answer(prompt, tools_note):
    text = (prompt or "").replace("\r", "")
    m = re.search(r"QUESTION:\n(.*?)(?:\n\nCONTEXT FROM QUAMETIX|\Z)", text, re.S)
    question = (m.group(1) if m else text).strip()
    ctx = text[m.end():] if m else ""
    answer = "**Quametix AI relay stand-in** - no AI runs here; this is a plain answer made from what arrived.\n\n"
    answer += "You asked: *" + (question.splitlines()[0][:300] if question else "(nothing)") + "*\n\n"
    answer += "- Question: %d characters, %d line(s)\n" % (len(question), len(question.splitlines()))
    if ctx:
        answer += "- Context from Quametix: %d line(s)\n" % len(ctx.splitlines())
    answer += "- Whole prompt: %d characters\n" % len(text)
    if tools_note:
        answer += "- " + tools_note + "\n"
    return answer


class Handler(socketserver.StreamRequestHandler):
    def setup(self):
        self.request.do_handshake()   # here, in the connection's thread: a client that refuses the certificate ends only its own
        super().setup()

    def send(self, obj):
        self.wfile.write((json.dumps(obj) + "\n").encode("utf-8"))
        self.wfile.flush()

    def handle(self):
        try:
            line = self.rfile.readline()
            if not line:
                return
            req = json.loads(line.decode("utf-8"))
            cmd = str(req.get("cmd", ""))
            log("%s %s from %s (%s)" % (self.client_address[0], cmd, req.get("computer", "?"), req.get("fingerprint", "?")))
            if cmd in REFUSED:
                self.send({"ok": 0, "error": REFUSED[cmd]})
            elif cmd.startswith("extension"):
                self.send({"ok": 0, "error": REFUSED["plan"]})
            elif cmd == "feedback":
                ticket = "QX-" + hashlib.sha256(line).hexdigest()[:10].upper()
                folder = os.path.join(self.server.folder, "reports")
                os.makedirs(folder, exist_ok=True)
                with open(os.path.join(folder, ticket + ".json"), "w", encoding="utf-8") as f:
                    json.dump(req, f, indent=1)
                self.send({"ok": 1, "ticket": ticket})
            elif cmd == "newsletter":
                email = str(req.get("email", "")).strip()
                if "@" not in email:
                    self.send({"ok": 0, "error": "This is not an e-mail address: " + email})
                else:
                    with open(os.path.join(self.server.folder, "newsletter.txt"), "a", encoding="utf-8") as f:
                        f.write(email + "\n")
                    self.send({"ok": 1})
            elif cmd == "stats":
                self.send({"ok": 1})
            elif cmd == "ask":
                note = None
                if req.get("mcp") == "tunnel":
                    self.send({"mcp_call": json.dumps({"jsonrpc": "2.0", "id": 1, "method": "tools/list"})})
                    back = self.rfile.readline()
                    try:
                        result = json.loads(json.loads(back.decode("utf-8"))["mcp_result"])
                        tools = result.get("result", {}).get("tools", [])
                        note = "Through the MCP tunnel this computer offered %d Quametix tool(s)" % len(tools)
                    except Exception as e:
                        note = "The MCP tunnel answered, but not with a tool list (%s)" % e
                session = req.get("session") or hashlib.sha256(line).hexdigest()[:16]
                self.send({"answer": plain_answer(req.get("prompt", ""), note), "session": session})
            else:
                self.send({"ok": 0, "error": "unknown command: " + cmd})
        except Exception as e:
            log("request failed: %s" % e)
            try:
                self.send({"ok": 0, "error": "bad request: %s" % e})
            except Exception:
                pass


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def handle_error(self, request, client_address):
        log("connection from %s ended: %s" % (client_address[0], sys.exc_info()[1]))


def log(text):
    sys.stdout.write(time.strftime("%H:%M:%S ") + text + "\n")
    sys.stdout.flush()


def main():
    ap = argparse.ArgumentParser(description="Quametix relay server stand-in")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8443)
    ap.add_argument("--dir", default=os.path.join(os.environ.get("TMPDIR", "/tmp"), "quametix-relay"))
    a = ap.parse_args()
    os.makedirs(a.dir, exist_ok=True)
    cert, key, thumb = make_certificate(a.dir)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    srv = Server((a.host, a.port), Handler)
    srv.folder = a.dir
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    log("Quametix relay stand-in on %s:%d, certificate fingerprint %s, reports in %s"
        % (a.host, srv.server_address[1], thumb, os.path.join(a.dir, "reports")))
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
