#!/usr/bin/env python3
"""Stand-in for the Galvator web servers https://galvator.example and
https://game-site.example, which these machines cannot reach. One HTTPS server
on 127.0.0.1:443 serves what the launcher asks of them:
  /launcher/manifest.php   the manifest of CLIENT_FOLDER, computed at each request
  /launcher/files/<path>   the files of CLIENT_FOLDER
  /news/                   a page of news cards built from news.json beside this file
Usage: server.py CLIENT_FOLDER CERT_FILE KEY_FILE"""
import hashlib
import json
import os
import ssl
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.realpath(sys.argv[1])
NEWS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "news.json")
FILES = "/launcher/files/"
CARD = """<div class="card bg-dark">
  <a href="https://game-portal.example/news/view/{id}"><img src="{image}" alt=""></a>
  <div class="card-body">
    <time datetime="{date}">{date}</time>
    <div class="article-content">{summary}</div>
  </div>
</div>
"""


def manifest():
    files = []
    for folder, _, names in sorted(os.walk(ROOT)):
        for name in sorted(names):
            full = os.path.join(folder, name)
            with open(full, "rb") as f:
                data = f.read()
            path = os.path.relpath(full, ROOT).replace(os.sep, "/")
            files.append({"path": path, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)})
    version = hashlib.sha256(json.dumps(files).encode()).hexdigest()[:12]
    return {"version": version, "filesBaseUrl": "https://galvator.example" + FILES, "files": files}


def news_page():
    with open(NEWS, encoding="utf-8") as f:
        items = json.load(f)
    return "<html><body>\n" + "".join(CARD.format(**item) for item in items) + "</body></html>\n"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path == "/launcher/manifest.php":
            self.reply(json.dumps(manifest()).encode(), "application/json")
        elif path == "/news/":
            self.reply(news_page().encode(), "text/html; charset=utf-8")
        elif path.startswith(FILES):
            full = os.path.realpath(os.path.join(ROOT, urllib.parse.unquote(path[len(FILES):])))
            if full.startswith(ROOT + os.sep) and os.path.isfile(full):
                with open(full, "rb") as f:
                    self.reply(f.read(), "application/octet-stream")
            else:
                self.send_error(404)
        else:
            self.send_error(404)

    def reply(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[2], sys.argv[3])
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"game server stand-in: https://127.0.0.1:443 serving {ROOT}", flush=True)
server.serve_forever()
