#!/usr/bin/env python3
# Stand-in for PanYan's product server (licence and update), for running and testing on this machine.
# Being a licence server's stand-in it always refuses: every report says the trial has expired,
# and no activation code is valid. With --update FILE VER it offers FILE as version VER.
# Usage: python3 stubs/licserver.py PORT [--update FILE VER]
import hashlib, json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port = int(sys.argv[1])
update = sys.argv[sys.argv.index("--update") + 1:][:2] if "--update" in sys.argv else None


class H(BaseHTTPRequestHandler):
    def answer(self, body, kind="application/json; charset=utf-8"):
        if isinstance(body, dict):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        self.log_message("%s %s", self.path, data)
        if self.path == "/api/report":
            self.answer({"lic": "expired", "kind": "trial", "expire": "", "days_left": 0})
        elif self.path == "/api/activate":
            self.answer({"ok": 0, "msg": "激活码无效"})
        else:
            self.send_error(404)

    def do_GET(self):
        if self.path == "/api/version":
            if not update:
                return self.answer({})
            with open(update[0], "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            self.answer({"ver": update[1], "sha256": sha})
        elif self.path == "/api/download" and update:
            with open(update[0], "rb") as f:
                self.answer(f.read(), "application/octet-stream")
        else:
            self.send_error(404)


HTTPServer(("127.0.0.1", port), H).serve_forever()
