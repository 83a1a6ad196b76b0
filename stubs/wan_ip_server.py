#!/usr/bin/env python3
"""Stand-in for the public WAN-IP service: HTTP on 127.0.0.1:PORT, each GET answered with the caller's address."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.client_address[0].encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass  # keep the program's console clear


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
