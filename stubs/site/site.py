#!/usr/bin/env python3
"""Stand-in for the official site (a server that can't be had here), on 127.0.0.1 only.

Serves a folder as it lies: store/catalog.json with the plugin packages it names, host/host.json
with the host packages. Each plugin package it serves is counted under the catalog id whose url
names it, and /store/downloads answers with those counts as JSON ({"id": n}).

    python3 stubs/site/site.py --port 8765 --root DIR
"""
import argparse, http.server, json, os, posixpath, threading, urllib.parse

COUNTS_PATH = "/store/downloads"


def make_handler(root, counts, lock):
    class Handler(http.server.SimpleHTTPRequestHandler):
        def __init__(self, *args, **kwargs):
            super().__init__(*args, directory=root, **kwargs)

        def do_GET(self):
            path = urllib.parse.urlparse(self.path).path
            if path == COUNTS_PATH:
                with lock:
                    body = json.dumps(counts).encode()
                self.send_response(200)
                self.send_header("Content-Type", "application/json")
                self.send_header("Content-Length", str(len(body)))
                self.end_headers()
                self.wfile.write(body)
                return
            package_id = self.catalog_id(path)
            super().do_GET()
            if package_id is not None and os.path.isfile(self.translate_path(path)):
                with lock:
                    counts[package_id] = counts.get(package_id, 0) + 1

        def catalog_id(self, path):
            """The id of the catalog entry whose url, resolved against the catalog's, is this path."""
            catalog_file = os.path.join(root, "store", "catalog.json")
            if not os.path.isfile(catalog_file):
                return None
            with open(catalog_file, encoding="utf-8-sig") as f:
                items = json.load(f)
            for item in items:
                url = urllib.parse.urljoin("/store/catalog.json", item.get("url", ""))
                if posixpath.normpath(urllib.parse.urlparse(url).path) == posixpath.normpath(path):
                    return item.get("id")
            return None

    return Handler


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--root", required=True)
    a = ap.parse_args()
    handler = make_handler(os.path.abspath(a.root), {}, threading.Lock())
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler)
    print(f"site stand-in on http://127.0.0.1:{a.port}/ serving {os.path.abspath(a.root)}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
