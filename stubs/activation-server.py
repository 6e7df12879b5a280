#!/usr/bin/env python3
"""Stand-in for the activation server, reached through http_proxy=http://127.0.0.1:PORT.

As a licence server's stand-in it always refuses: it answers every IsActive.asp request as a server
that knows no serial number (ISFOUND:FALSE) and prints the request it got.
Run: python3 stubs/activation-server.py PORT
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        print(self.requestline, body.decode('latin-1').strip(), sep='\n', flush=True)
        if 'IsActive.asp' not in self.path:
            self.send_error(404)
            return
        answer = b'<html><body>ISFOUND:FALSE<br></body></html>'
        self.send_response(200)
        self.send_header('Content-Type', 'text/html')
        self.send_header('Content-Length', str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
