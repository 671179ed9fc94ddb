#!/usr/bin/env python3
"""Stand-in for Spotify's accounts service (accounts.spotify.com) and Web API (api.spotify.com/v1).

Serves both over HTTPS on 127.0.0.1:443 (stubs/setup points the names here and has Mono trust its
throwaway CA). The sign-in approves at once; PKCE codes, tokens and one player (tracks, position,
playing, devices, liked tracks) are real state that the calls change.
Usage: server.py CERT KEY [PORT]
"""
import base64, hashlib, json, secrets, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

L = threading.Lock()
codes = {}      # code -> (client_id, redirect_uri, challenge)
clients = set() # client ids that started a sign-in
tokens = {}     # access token -> expiry
refresh = {}    # refresh token -> client id

def track(n, name, artist, album):
    return {"uri": "spotify:track:%022d" % n, "name": name, "duration_ms": 180000 + n * 1000,
            "artists": [{"name": artist}],
            "album": {"name": album, "images": [{"url": "https://i.scdn.co/image/%d-640" % n, "width": 640, "height": 640},
                                                 {"url": "https://i.scdn.co/image/%d-64" % n, "width": 64, "height": 64}]}}

TRACKS = [track(1, "Morning Light", "The Tiles", "Desk Songs"), track(2, "Glass Rooms", "The Tiles", "Desk Songs"),
          track(3, "Night Bus", "Low Hours", "Routes"), track(4, "Paper Moon", "Low Hours", "Routes")]
DEVICES = [{"id": "kitchen0speaker", "name": "Kitchen speaker", "type": "Speaker"},
           {"id": "phone0device0one", "name": "My phone", "type": "Smartphone"},
           {"id": "living0room0tv", "name": "Living room TV", "type": "TV"}]
player = {"index": 0, "pos": 0.0, "at": time.time(), "playing": True, "device": None, "liked": set()}   # nothing plays until a device is chosen

def position():
    p = player["pos"] + ((time.time() - player["at"]) * 1000 if player["playing"] else 0)
    return int(min(p, TRACKS[player["index"]]["duration_ms"]))

def seek(ms, playing=None):
    player["pos"], player["at"] = float(ms), time.time()
    if playing is not None:
        player["playing"] = playing

def b64url(b):
    return base64.urlsafe_b64encode(b).decode().rstrip("=")

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def reply(self, code, body=None, headers=()):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n).decode() if n else ""

    def route(self, method):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        with L:
            if u.path == "/authorize" and method == "GET":
                return self.authorize(q)
            if u.path == "/api/token" and method == "POST":
                return self.token({k: v[0] for k, v in parse_qs(self.body()).items()})
            if u.path.startswith("/v1/"):
                auth = self.headers.get("Authorization", "")
                if tokens.get(auth[7:], 0) < time.time():
                    return self.reply(401, {"error": {"status": 401, "message": "Invalid access token"}})
                return self.api(method, u.path[3:], q)
        self.reply(404, {"error": {"status": 404, "message": "Not found"}})

    def authorize(self, q):
        code = secrets.token_urlsafe(24)
        clients.add(q.get("client_id", ""))
        codes[code] = (q.get("client_id", ""), q.get("redirect_uri", ""), q.get("code_challenge", ""))
        loc = q.get("redirect_uri", "") + "?" + urlencode({"code": code, "state": q.get("state", "")})
        self.reply(302, None, [("Location", loc)])

    def token(self, f):
        cid = f.get("client_id", "")
        if cid not in clients:
            return self.reply(400, {"error": "invalid_client", "error_description": "Invalid client"})
        if f.get("grant_type") == "authorization_code":
            c = codes.pop(f.get("code", ""), None)
            ok = c is not None and c[0] == cid and c[1] == f.get("redirect_uri") and \
                b64url(hashlib.sha256(f.get("code_verifier", "").encode()).digest()) == c[2]
        elif f.get("grant_type") == "refresh_token":
            ok = refresh.get(f.get("refresh_token", "")) == cid
        else:
            ok = False
        if not ok:
            return self.reply(400, {"error": "invalid_grant", "error_description": "Invalid authorization code"})
        access, rt = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
        tokens[access] = time.time() + 3600
        refresh.pop(f.get("refresh_token", ""), None)
        refresh[rt] = cid
        self.reply(200, {"access_token": access, "token_type": "Bearer", "expires_in": 3600, "refresh_token": rt,
                         "scope": "user-read-playback-state user-modify-playback-state"})

    def devices(self):
        return [dict(d, is_active=d["id"] == player["device"]) for d in DEVICES]

    def api(self, method, path, q):
        if method == "GET" and path == "/me/player/devices":
            return self.reply(200, {"devices": self.devices()})
        if method == "PUT" and path == "/me/player":
            ids = (json.loads(self.body() or "{}").get("device_ids") or [""])
            if ids[0] not in [d["id"] for d in DEVICES]:
                return self.reply(404, {"error": {"status": 404, "message": "Device not found"}})
            player["device"] = ids[0]
            seek(position(), True)
            return self.reply(204)
        if method in ("PUT", "DELETE") and path == "/me/library":
            uris = set(filter(None, q.get("uris", "").split(",")))
            player["liked"] = player["liked"] | uris if method == "PUT" else player["liked"] - uris
            return self.reply(200)
        if method == "GET" and path == "/me/library/contains":
            return self.reply(200, [u in player["liked"] for u in q.get("uris", "").split(",")])
        if player["device"] is None:
            if method == "GET" and path == "/me/player":
                return self.reply(204)
            return self.reply(404, {"error": {"status": 404, "message": "Player command failed: No active device found",
                                              "reason": "NO_ACTIVE_DEVICE"}})
        n = len(TRACKS)
        if method == "GET" and path == "/me/player":
            dev = [d for d in self.devices() if d["is_active"]][0]
            return self.reply(200, {"device": dev, "is_playing": player["playing"], "progress_ms": position(),
                                    "currently_playing_type": "track", "item": TRACKS[player["index"]]})
        if method == "GET" and path == "/me/player/queue":
            return self.reply(200, {"currently_playing": TRACKS[player["index"]],
                                    "queue": [TRACKS[(player["index"] + i) % n] for i in range(1, n)]})
        if method == "PUT" and path in ("/me/player/play", "/me/player/pause"):
            seek(position(), path.endswith("play"))
            return self.reply(204)
        if method == "POST" and path in ("/me/player/next", "/me/player/previous"):
            player["index"] = (player["index"] + (1 if path.endswith("next") else -1)) % n
            seek(0)
            return self.reply(204)
        if method == "PUT" and path == "/me/player/seek":
            seek(max(0, int(q.get("position_ms", "0"))))
            return self.reply(204)
        self.reply(404, {"error": {"status": 404, "message": "Service not found"}})

    def do_GET(self):
        self.route("GET")

    def do_PUT(self):
        self.route("PUT")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")

if __name__ == "__main__":
    srv = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(sys.argv[1], sys.argv[2])
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
    srv.serve_forever()
