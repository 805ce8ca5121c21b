#!/usr/bin/env python3
"""Stand-in for the product's servers, for runs here: the save service and the speed-test server
in one small HTTP server on 127.0.0.1.

  python3 stubs/server.py [port] [folder]     (defaults 8765, /tmp/quaterix-saved)

Save service (QUATERIX_API = http://127.0.0.1:port/check/api.php):
  POST ?a=save     body {"consent": true, "report": {...}} is stored as folder/CODE.json and the
                   answer is {"code": "CODE"}; without consent or report, 400 {"message": ...}
  POST ?a=handoff  body {"code": "CODE"}: {"ok": true} for a stored code, else 404 {"message": ...}
Speed test (QUATERIX_SPEEDTEST = http://127.0.0.1:port/speed/):
  GET ping         a few bytes
  GET down?bytes=N N bytes
  POST up          reads the body and answers its length
"""
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

FOLDER = sys.argv[2] if len(sys.argv) > 2 else "/tmp/quaterix-saved"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self, status, body, kind="application/json; charset=utf-8"):
        if isinstance(body, dict):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_GET(self):
        url = urlparse(self.path)
        if url.path.endswith("/ping"):
            return self.answer(200, b"pong", "text/plain")
        if url.path.endswith("/down"):
            n = int(parse_qs(url.query).get("bytes", ["0"])[0])
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(n))
            self.end_headers()
            block = os.urandom(65536)
            try:
                while n > 0:
                    self.wfile.write(block[:min(n, len(block))])
                    n -= len(block)
            except (BrokenPipeError, ConnectionResetError):
                self.close_connection = True
            return
        self.answer(404, {"message": "없는 주소예요."})

    def do_POST(self):
        url = urlparse(self.path)
        if url.path.endswith("/up"):
            left, got = int(self.headers.get("Content-Length") or 0), 0
            while left > 0:
                chunk = self.rfile.read(min(left, 65536))
                if not chunk:
                    break
                left -= len(chunk)
                got += len(chunk)
            return self.answer(200, {"bytes": got})
        action = parse_qs(url.query).get("a", [""])[0]
        try:
            data = json.loads(self.body() or b"null")
        except ValueError:
            data = None
        if not isinstance(data, dict):
            return self.answer(400, {"message": "요청을 읽지 못했어요."})
        if action == "save":
            if data.get("consent") is not True or not isinstance(data.get("report"), dict):
                return self.answer(400, {"message": "동의와 점검 결과가 있어야 저장할 수 있어요."})
            code = "D" + secrets.token_hex(4).upper()
            with open(os.path.join(FOLDER, code + ".json"), "w", encoding="utf-8") as f:
                json.dump(data, f, ensure_ascii=False)
            return self.answer(200, {"code": code})
        if action == "handoff":
            code = str(data.get("code", ""))
            if code.isalnum() and os.path.exists(os.path.join(FOLDER, code + ".json")):
                return self.answer(200, {"ok": True})
            return self.answer(404, {"message": "없는 진단번호예요."})
        self.answer(404, {"message": "없는 주소예요."})


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler).serve_forever()
