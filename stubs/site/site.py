#!/usr/bin/env python3
"""Stand-in for the game's website, for running and testing the launcher here (the real site can't be had).

Serves 127.0.0.1 only, from a data folder, and computes every answer from it:
  news.json, events.json, promo.json    news, events (?kind=events) and the promo ({} without the file)
  users.txt                             name|password a line; keys and one-use hashes are issued at random
  game-files/                           the game: manifest, chunk lists and Range downloads are made from it
  mirrors.txt                           the mirror list (404 without it)
  update/                               a launcher exe and version.txt for the version answer (404 without)
  reports.log, site.log, keys.json      written: reports, one line a request, the issued keys
Players online = sessions registered in the last 10 minutes.

    python3 site.py --data DIR [--port N] [--port-file F] [--cut-after BYTES]

--cut-after closes the first download of each file after that many bytes, as a broken connection does.
"""
import argparse, hashlib, json, os, secrets, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CHUNK = 4 << 20
LOCK = threading.Lock()
SESSIONS, CUT_DONE = [], set()
HASH_CACHE = {}


def file_hashes(path):
    """(sha256, chunk hashes) of a file, kept while its size and time stay the same."""
    st = os.stat(path)
    key = (path, st.st_size, st.st_mtime_ns)
    with LOCK:
        if key in HASH_CACHE:
            return HASH_CACHE[key]
    whole, chunks = hashlib.sha256(), []
    with open(path, "rb") as f:
        while block := f.read(CHUNK):
            whole.update(block)
            chunks.append(hashlib.sha256(block).hexdigest()[:32])
    value = (whole.hexdigest(), chunks)
    with LOCK:
        HASH_CACHE[key] = value
    return value


class Site(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    data = "."
    cut_after = 0

    def log_message(self, fmt, *args):
        with LOCK, open(os.path.join(self.data, "site.log"), "a") as log:
            log.write(time.strftime("%H:%M:%S ") + (fmt % args) + " " + self.headers.get("Range", "") + getattr(self, "note", "") + "\n")

    def send(self, status, body, ctype="application/json", headers=()):
        if not isinstance(body, bytes):
            body = (json.dumps(body) if ctype == "application/json" else body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def path_in(self, folder, rel):
        root = os.path.realpath(os.path.join(self.data, folder))
        full = os.path.realpath(os.path.join(root, rel))
        return full if full.startswith(root + os.sep) and os.path.isfile(full) else None

    def read_json(self, name, default):
        path = os.path.join(self.data, name)
        if not os.path.exists(path):
            return default
        with open(path, encoding="utf-8") as f:
            return json.load(f)

    def game_files(self):
        root = os.path.join(self.data, "game-files")
        for folder, _, names in sorted(os.walk(root)):
            for name in sorted(names):
                yield os.path.relpath(os.path.join(folder, name), root).replace(os.sep, "/")

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        query = urllib.parse.parse_qs(url.query)
        if path == "/sources/public/api-status.php":
            with LOCK:
                SESSIONS[:] = [t for t in SESSIONS if t > time.time() - 600]
                players = len(SESSIONS)
            return self.send(200, {"online": True, "players": players})
        if path == "/sources/public/api-news.php":
            kind = query.get("kind", ["news"])[0]
            return self.send(200, self.read_json("events.json" if kind == "events" else "news.json", []))
        if path == "/sources/public/api-promo.php":
            return self.send(200, self.read_json("promo.json", {}))
        if path == "/launcher/version.json":
            return self.version()
        if path == "/launcher/manifest.txt":
            lines = ["# path|size|sha256"]
            for rel in self.game_files():
                full = os.path.join(self.data, "game-files", rel)
                lines.append(f"{rel}|{os.path.getsize(full)}|{file_hashes(full)[0]}")
            return self.send(200, "\n".join(lines) + "\n", "text/plain")
        if path == "/launcher/mirrors.txt":
            mirrors = os.path.join(self.data, "mirrors.txt")
            if not os.path.exists(mirrors):
                return self.send(404, "no mirrors", "text/plain")
            with open(mirrors, "rb") as f:
                return self.send(200, f.read(), "text/plain")
        if path.startswith("/launcher/chunks/") and path.endswith(".txt"):
            full = self.path_in("game-files", path[len("/launcher/chunks/"):-4])
            if not full:
                return self.send(404, "no such file", "text/plain")
            sha, chunks = file_hashes(full)
            return self.send(200, "\n".join([sha, str(os.path.getsize(full)), str(CHUNK), *chunks]) + "\n", "text/plain")
        for prefix in ("/launcher/files/", "/launcher/direct/"):
            if path.startswith(prefix):
                return self.file(self.path_in("game-files", path[len(prefix):]))
        if path.startswith("/launcher/update/"):
            return self.file(self.path_in("update", path[len("/launcher/update/"):]))
        self.send(404, "not found", "text/plain")

    def version(self):
        folder = os.path.join(self.data, "update")
        exes = [n for n in sorted(os.listdir(folder)) if n.endswith(".exe")] if os.path.isdir(folder) else []
        if not exes or not os.path.exists(os.path.join(folder, "version.txt")):
            return self.send(404, "no update", "text/plain")
        with open(os.path.join(folder, "version.txt")) as f:
            version = f.read().strip()
        base = f"http://{self.headers.get('Host')}"
        return self.send(200, {"version": version, "url": f"{base}/launcher/update/{urllib.parse.quote(exes[0])}",
                               "sha256": file_hashes(os.path.join(folder, exes[0]))[0]})

    def file(self, full):
        if not full:
            return self.send(404, "no such file", "text/plain")
        size = os.path.getsize(full)
        start, end, status = 0, size - 1, 200
        rng = self.headers.get("Range", "")
        if rng.startswith("bytes="):
            first, _, last = rng[6:].partition("-")
            start, end = int(first or 0), min(int(last) if last else size - 1, size - 1)
            if start >= size:
                return self.send(416, b"", "application/octet-stream", [("Content-Range", f"bytes */{size}")])
            status = 206
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        if status == 206:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.send_header("Connection", "close")
        self.end_headers()
        with LOCK:
            cut = self.cut_after and full not in CUT_DONE
            CUT_DONE.add(full)
        left = min(end - start + 1, self.cut_after) if cut else end - start + 1
        with open(full, "rb") as f:
            f.seek(start)
            while left > 0:
                block = f.read(min(1 << 16, left))
                if not block:
                    break
                self.wfile.write(block)
                left -= len(block)
        self.close_connection = True

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urllib.parse.urlsplit(self.path).path
        if path == "/sources/public/register-session.php":
            with LOCK:
                SESSIONS.append(time.time())
            return self.send(200, {"ok": True})
        if path == "/sources/public/api-launcher-report.php":
            with LOCK, open(os.path.join(self.data, "reports.log"), "ab") as log:
                log.write(body.replace(b"\n", b" ") + b"\n")
            return self.send(200, {"ok": True})
        if path == "/sources/public/api-launcher-auth.php":
            form = {k: v[0] for k, v in urllib.parse.parse_qs(body.decode(), keep_blank_values=True).items()}
            self.note = "action=" + form.get("action", "")
            return self.send(200, self.auth(form))
        self.send(404, "not found", "text/plain")

    def auth(self, form):
        action = form.get("action")
        with LOCK:
            keys = self.read_json("keys.json", {})
            if action == "add":
                users = {}
                with open(os.path.join(self.data, "users.txt"), encoding="utf-8") as f:
                    for line in f:
                        name, _, password = line.strip().partition("|")
                        if name:
                            users[name.lower()] = (name, password)
                user = users.get(form.get("user", "").lower())
                if not user or user[1] != form.get("pass"):
                    return {"ok": False, "message": "Wrong username or password."}
                key = secrets.token_hex(16)
                keys[key] = {"name": user[0], "device": form.get("device", "")}
                answer = {"ok": True, "name": user[0], "key": key}
            elif form.get("key") not in keys:
                return {"ok": False, "stale": True, "message": "This saved login was removed. Add the account again."}
            elif action == "login":
                return {"ok": True, "user": keys[form["key"]]["name"], "hash": secrets.token_hex(16)}
            elif action == "weblogin":
                return {"ok": True, "token": secrets.token_hex(16)}
            elif action == "forget":
                del keys[form["key"]]
                answer = {"ok": True}
            else:
                return {"ok": False, "message": "Unknown action."}
            with open(os.path.join(self.data, "keys.json"), "w") as f:
                json.dump(keys, f)
            return answer


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the game's website.")
    parser.add_argument("--data", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--port-file")
    parser.add_argument("--cut-after", type=int, default=0)
    args = parser.parse_args()
    Site.data, Site.cut_after = os.path.abspath(args.data), args.cut_after
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Site)
    port = server.server_address[1]
    print(f"listening on http://127.0.0.1:{port}", flush=True)
    if args.port_file:
        with open(args.port_file, "w") as f:
            f.write(str(port))
    server.serve_forever()


if __name__ == "__main__":
    main()
