#!/usr/bin/env python3
"""Small replacement for the node server's console (the real one can't be had here).

Serves on 127.0.0.1:8090:
  /download/              a plain page that links to the core
  /download/sing-box.exe  the core file: the stand-in stubs/sing-box, or the file named as the first argument
                          (404 when that file does not exist)
  /public                 the public emergency nodes: base64 of stubs/public.txt, one link a line
Run: python3 stubs/console.py [core-file]
"""
import base64
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CORE = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "sing-box")


class Console(BaseHTTPRequestHandler):
    def do_GET(self):
        try:
            if self.path == "/download/sing-box.exe":
                with open(CORE, "rb") as f:
                    body, kind = f.read(), "application/octet-stream"
            elif self.path in ("/download", "/download/"):
                body, kind = b'<html><body><a href="sing-box.exe">sing-box.exe</a></body></html>', "text/html"
            elif self.path == "/public":
                with open(os.path.join(HERE, "public.txt"), "rb") as f:
                    body, kind = base64.b64encode(f.read()), "text/plain"
            else:
                raise FileNotFoundError(self.path)
        except FileNotFoundError:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", 8090), Console).serve_forever()
