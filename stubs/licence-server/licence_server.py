#!/usr/bin/env python3
"""Stand-in for the BrivoVia licence server, for running the program and the tests on this machine.

It answers the three calls that HttpLicenseServer makes and ALWAYS refuses a licence:
  POST api/licenses/challenge -> 200 {"challengeId": <uuid>, "nonce": <base64 of 32 fresh random bytes>}
  POST api/licenses/activate  -> 404 {"error": "license_not_found", "message": ...}
  POST api/licenses/validate  -> 404 {"error": "device_not_found", "message": ...}
It holds no licences, no devices and no signing key, so it never sends a licence document.

Usage: python3 stubs/licence-server/licence_server.py PORT   (listens on 127.0.0.1; PORT 0 picks a
free port). The first line on stdout is the base address, e.g. http://127.0.0.1:5080/
"""
import base64
import json
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = {
    "/api/licenses/activate": ("license_not_found", "Lisans bulunamadı."),
    "/api/licenses/validate": ("device_not_found", "Bu bilgisayarın kaydı bulunamadı. Lisansı yeniden etkinleştirin."),
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.read_body()
        path = self.path.split("?", 1)[0]
        if path == "/api/licenses/challenge":
            nonce = base64.b64encode(os.urandom(32)).decode("ascii")
            self.reply(200, {"challengeId": str(uuid.uuid4()), "nonce": nonce})
        elif path in REFUSALS:
            error, message = REFUSALS[path]
            self.reply(404, {"error": error, "message": message})
        else:
            self.reply(404, {"error": "not_found", "message": "Bilinmeyen adres."})

    def read_body(self):
        # The request body (activation or validation proof) is read and not kept; HttpClient sends
        # JSON bodies chunked.
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                self.rfile.read(size + 2)
                if size == 0:
                    break
        else:
            self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write("licence-server: " + (format % args) + "\n")


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: licence_server.py PORT")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"http://127.0.0.1:{server.server_address[1]}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
