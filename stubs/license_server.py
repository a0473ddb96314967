#!/usr/bin/env python3
"""Stand-in for the shop's licence server: listens on 127.0.0.1 and refuses every activation."""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        body = json.dumps({"ActivationKey": request.get("ActivationKey"), "IsActivated": False,
                           "Message": "Activation refused: this key is not valid."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Refuse).serve_forever()
