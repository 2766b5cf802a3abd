#!/usr/bin/env python3
"""Stand-in for the Spars cosmetics backend (API v1), in memory, on 127.0.0.1.

Usage: python3 stubs/spars-backend.py PORT
"""
import json
import secrets
import signal
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

# Every cosmetic the server knows; new players own the first three.
CATALOGUE = {
    "capa-aurora": {"id": "capa-aurora", "type": "cape", "name": "Capa Aurora"},
    "alas-fenix": {"id": "alas-fenix", "type": "wings", "name": "Alas de Fénix"},
    "sombrero-copa": {"id": "sombrero-copa", "type": "hat", "name": "Sombrero de Copa"},
    "capa-dragon": {"id": "capa-dragon", "type": "cape", "name": "Capa del Dragón"},
}
STARTER_SET = ["capa-aurora", "alas-fenix", "sombrero-copa"]
MAX_BODY = 1024 * 1024

lock = threading.Lock()
players = {}  # installationId -> {"owned": [ids], "equipped": {type: id}}
tokens = {}  # token -> installationId
diagnostics_count = 0


class ApiError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


def equipped_list(player):
    return [{"type": t, "cosmeticId": c} for t, c in sorted(player["equipped"].items())]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "SparsBackendStandIn/1"

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def do_PUT(self):
        self.dispatch("PUT")

    def do_DELETE(self):
        self.dispatch("DELETE")

    def do_PATCH(self):
        self.dispatch("PATCH")

    def dispatch(self, method):
        try:
            # The body is always read first so a kept-alive connection stays in sync.
            raw = self.read_body()
            path = urlsplit(self.path).path
            if path == "/api/v1/dev/sessions":
                self.allow(method, "POST")
                self.send_json(200, self.create_session(self.parse_json(raw)))
            elif path == "/api/v1/sync":
                self.allow(method, "GET")
                self.send_json(200, self.sync(self.authorize()))
            elif path.startswith("/api/v1/cosmetics/equipped/") and path.count("/") == 5:
                self.allow(method, "PUT")
                kind = unquote(path.rsplit("/", 1)[1])
                player = self.authorize()
                self.send_json(200, self.equip(player, kind, self.parse_json(raw)))
            elif path == "/api/v1/diagnostics":
                self.allow(method, "POST")
                self.send_json(200, self.diagnostics(self.parse_json(raw)))
            else:
                raise ApiError(404, "not_found", "Ruta desconocida: " + path)
        except ApiError as error:
            self.send_json(error.status, {"code": error.code, "message": error.message})

    # --- request helpers -------------------------------------------------

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            # HttpClient sends JsonContent chunked, since its length is not known up front.
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
                if len(body) > MAX_BODY:
                    self.close_connection = True
                    raise ApiError(413, "too_large", "El cuerpo de la petición es demasiado grande.")
        length = int(self.headers.get("Content-Length") or 0)
        if length > MAX_BODY:
            self.close_connection = True
            raise ApiError(413, "too_large", "El cuerpo de la petición es demasiado grande.")
        return self.rfile.read(length) if length > 0 else b""

    def parse_json(self, raw):
        try:
            value = json.loads(raw.decode("utf-8"))
        except (UnicodeDecodeError, ValueError):
            raise ApiError(400, "invalid_json", "El cuerpo no es JSON válido.")
        if not isinstance(value, dict):
            raise ApiError(400, "invalid_json", "Se esperaba un objeto JSON.")
        return value

    def allow(self, method, expected):
        if method != expected:
            raise ApiError(405, "method_not_allowed", "Método no permitido: " + method)

    def authorize(self):
        header = self.headers.get("Authorization", "")
        scheme, _, token = header.partition(" ")
        with lock:
            installation = tokens.get(token.strip()) if scheme.lower() == "bearer" else None
            if installation is None:
                raise ApiError(401, "unauthorized", "Token ausente o desconocido.")
            return players[installation]

    def send_json(self, status, value):
        body = json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        if status == 401:
            self.send_header("WWW-Authenticate", "Bearer")
        self.end_headers()
        self.wfile.write(body)

    # --- endpoints -------------------------------------------------------

    def create_session(self, body):
        try:
            installation = str(uuid.UUID(str(body.get("installationId"))))
        except ValueError:
            raise ApiError(400, "invalid_request", "installationId debe ser un GUID.")
        name = body.get("displayName")
        if not isinstance(name, str) or not name.strip():
            raise ApiError(400, "invalid_request", "displayName es obligatorio.")
        token = secrets.token_urlsafe(24)
        with lock:
            players.setdefault(installation, {"owned": list(STARTER_SET), "equipped": {}})
            tokens[token] = installation
        print("[session] %s (%s)" % (name, installation), flush=True)
        return {"token": token}

    def sync(self, player):
        with lock:
            return {
                "cosmetics": [CATALOGUE[c] for c in player["owned"]],
                "equipped": equipped_list(player),
            }

    def equip(self, player, kind, body):
        cosmetic_id = body.get("cosmeticId")
        if not isinstance(cosmetic_id, str) or not cosmetic_id:
            raise ApiError(400, "invalid_request", "cosmeticId es obligatorio.")
        cosmetic = CATALOGUE.get(cosmetic_id)
        if cosmetic is None:
            raise ApiError(404, "cosmetic_not_found", "El cosmético no existe: " + cosmetic_id)
        with lock:
            if cosmetic_id not in player["owned"]:
                raise ApiError(404, "cosmetic_not_owned", "No posees el cosmético: " + cosmetic_id)
            if cosmetic["type"] != kind:
                raise ApiError(400, "type_mismatch",
                               "El cosmético %s es de tipo %s, no %s." % (cosmetic_id, cosmetic["type"], kind))
            player["equipped"][kind] = cosmetic_id
            return equipped_list(player)

    def diagnostics(self, body):
        global diagnostics_count
        event, exit_code, version, lines = (body.get(k) for k in ("event", "exitCode", "launcherVersion", "lines"))
        if (not isinstance(event, str) or not isinstance(exit_code, int) or isinstance(exit_code, bool)
                or not isinstance(version, str) or not isinstance(lines, list)
                or not all(isinstance(line, str) for line in lines)):
            raise ApiError(400, "invalid_request",
                           "Se esperaba {event, exitCode, launcherVersion, lines[]}.")
        with lock:
            diagnostics_count += 1
            count = diagnostics_count
            report = ["[diagnostics #%d] event=%s exitCode=%d launcherVersion=%s lines=%d"
                      % (count, event, exit_code, version, len(lines))]
            report += ["    | " + line for line in lines]
            print("\n".join(report), flush=True)
        return {"received": count}


def main():
    if len(sys.argv) != 2 or not sys.argv[1].isdigit() or int(sys.argv[1]) > 65535:
        print("usage: python3 spars-backend.py PORT", file=sys.stderr)
        return 64
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("Spars backend stand-in listening on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        print("Spars backend stand-in stopped.", flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
