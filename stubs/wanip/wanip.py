#!/usr/bin/env python3
# Stand-in for the WAN-IP web page the support utility reads (FrmMain.GetWanIP): answers every GET with an
# HTML page whose <title> is the caller's address. Listens on 127.0.0.1 at the port given as the argument.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = ("<html><head><title>%s</title></head><body>Your address is %s</body></html>"
                % (self.client_address[0], self.client_address[0])).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
