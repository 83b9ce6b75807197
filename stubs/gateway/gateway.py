#!/usr/bin/env python3
"""Stand-in for the log gateway that LanteNex posts to, which these machines lack.

HTTPS on 127.0.0.1:8403 with the certificate and key named on the command line. POST /log_monitoring
appends the JSON body as one line to RECEIVED_FILE and answers 200; anything else 404.
Usage: python3 gateway.py RECEIVED_FILE CERT_FILE KEY_FILE
"""
import http.server
import ssl
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path != "/log_monitoring":
            return self.do_GET()
        with open(sys.argv[1], "ab") as f:
            f.write(body.replace(b"\n", b" ") + b"\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_GET(self):
        self.send_response(404)
        self.send_header("Content-Length", "0")
        self.end_headers()


def main():
    server = http.server.HTTPServer(("127.0.0.1", 8403), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[2], sys.argv[3])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("gateway listening on https://127.0.0.1:8403", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
