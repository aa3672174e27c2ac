#!/usr/bin/env python3
"""Stand-in for the logging and callsign lookup server.

HTTP on 127.0.0.1 (port from the first argument, default 8765), serving from data files in this
folder (or --data DIR), read again at every request so that edits count at once:
  callsigns.tsv  call, name, city, province, locator, epoch of the last change (tab-separated)
  accounts.tsv   callsign, password
Answers what the logger sends: HEAD/GET / (online check), lookup.php?callsign=X,
auth.php?action=login (POST JSON), auth.php?action=me and callsign_export.php?since=N
(gzipped when since=0; at most 3 full downloads per account per day).
"""
import argparse, datetime, gzip, json, os, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

FULL_PER_DAY = 3
tokens = {}          # token -> callsign
full_downloads = {}  # (callsign, date) -> count
lock = threading.Lock()
data_dir = os.path.dirname(os.path.abspath(__file__))


def rows(name):
    path = os.path.join(data_dir, name)
    if not os.path.exists(path):
        return []
    with open(path, encoding="utf-8") as f:
        return [l.rstrip("\n").split("\t") for l in f if l.strip() and not l.startswith("#")]


def records():
    out = {}
    for r in rows("callsigns.tsv"):
        r += [""] * (6 - len(r))
        out[r[0].upper()] = {"call": r[0].upper(), "name": r[1], "city": r[2], "province": r[3],
                             "locator": r[4].upper(), "epoch": int(r[5] or 0)}
    return out


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        print("server: " + fmt % args, flush=True)

    def send(self, code, body, ctype="application/json; charset=utf-8", extra=None):
        if isinstance(body, (dict, list)):
            body = json.dumps(body)
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def query(self):
        u = urlparse(self.path)
        return u, {k: v[0] for k, v in parse_qs(u.query).items()}

    def user(self):
        auth = self.headers.get("Authorization", "")
        tok = auth[7:].strip() if auth.startswith("Bearer ") else ""
        with lock:
            return tokens.get(tok)

    def do_HEAD(self):
        self.send(200, "")

    def do_GET(self):
        u, q = self.query()
        page = u.path.rsplit("/", 1)[-1]
        if page == "":
            self.send(200, "stub server", "text/plain")
        elif page == "lookup.php":
            r = records().get(q.get("callsign", "").strip().upper())
            if r is None:
                self.send(200, {"found": False})
            else:
                self.send(200, {"callsign": r["call"], "name": r["name"], "city": r["city"],
                                "province": r["province"], "country": "Indonesia", "locator": r["locator"]})
        elif page == "auth.php" and q.get("action") == "me":
            who = self.user()
            if who is None:
                self.send(401, {"ok": False, "error": "Token tidak dikenal"})
            else:
                self.send(200, {"ok": True, "data": {"callsign": who}})
        elif page == "callsign_export.php":
            self.export(q)
        else:
            self.send(404, {"ok": False, "error": "Tidak ada: " + u.path})

    def export(self, q):
        who = self.user()
        if who is None:
            self.send(401, {"ok": False, "error": "Belum login"})
            return
        try:
            since = int(q.get("since", "0"))
        except ValueError:
            since = 0
        if since == 0:
            key = (who, datetime.date.today())
            with lock:
                if full_downloads.get(key, 0) >= FULL_PER_DAY:
                    self.send(429, {"ok": False, "error": "Download semua sudah %d kali hari ini. Pakai Update Perubahan." % FULL_PER_DAY})
                    return
                full_downloads[key] = full_downloads.get(key, 0) + 1
        recs = [r for r in records().values() if r["epoch"] > since]
        lines = ["#WDLCALL\t1\t%d\t%d\tserver" % (int(time.time()), len(recs))]
        lines += ["\t".join([r["call"], r["name"], r["city"], r["province"], r["locator"]]) for r in recs]
        body = ("\n".join(lines) + "\n").encode("utf-8")
        if since == 0:
            self.send(200, gzip.compress(body), "application/gzip")
        else:
            self.send(200, body, "text/plain; charset=utf-8")

    def do_POST(self):
        u, q = self.query()
        n = int(self.headers.get("Content-Length", "0") or 0)
        raw = self.rfile.read(n) if n > 0 else b""
        if u.path.rsplit("/", 1)[-1] != "auth.php" or q.get("action") != "login":
            self.send(404, {"ok": False, "error": "Tidak ada: " + u.path})
            return
        try:
            req = json.loads(raw.decode("utf-8") or "{}")
        except ValueError:
            req = {}
        call = str(req.get("callsign", "")).strip().upper()
        pw = str(req.get("password", ""))
        if not any(a[0].upper() == call and len(a) > 1 and a[1] == pw for a in rows("accounts.tsv")):
            self.send(401, {"ok": False, "error": "Callsign atau password salah"})
            return
        tok = secrets.token_hex(16)
        with lock:
            tokens[tok] = call
        self.send(200, {"ok": True, "data": {"token": tok, "callsign": call}})


def main():
    global data_dir
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("port", nargs="?", type=int, default=8765)
    ap.add_argument("--data", default=data_dir, help="folder with callsigns.tsv and accounts.tsv")
    a = ap.parse_args()
    data_dir = a.data
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("server on http://127.0.0.1:%d/ data %s" % (a.port, data_dir), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
