#!/usr/bin/env python3
"""Stand-in for the HTTPS servers the BMS desktop program talks to (we can't have the real ones).

One HTTPS process on 127.0.0.1 (port BMS_STANDIN_PORT, default 443) answers, by path:
  cloud ingest       POST /api/ingest/uart/realtime, /api/ingest/uart/debug  (UartCloudApiClient)
                     POST /api/customer/can/upload                           (CanCloudUploadService)
                     -> each JSON body stored as one file in <dir>/ingest/, answer 200 {"status":"OK"}
  licence activation POST /api/provisioning/verify, /api/provisioning/complete (ProvisioningService)
                     -> always refused: 403 {"status":"REJECTED"}
  internal UUID API  GET  /api/internal/product-types -> ["BMS-01" .. "BMS-0B"] (InternalApiService)
                     POST /api/internal/uuids         -> {"uuid": a new UUID}
                     POST /api/internal/devices       -> {"deviceId","endpoint","accessKey"}, recorded
                                                         as one file in <dir>/registrations/
  firmware OTA       GET  /api/firmware/latest?currentVersion=&deviceType=  (FirmwareOtaService)
                     -> newest <dir>/ota/[<TT>-]<version>.bin (TT = device type hex) if newer than
                        currentVersion: {"version","releaseNotes" (<same name>.txt),"downloadUrl"},
                        else {"version":"NO_UPDATE_NEEDED"}
                     GET  /firmware/<file>            -> the file from <dir>/ota/
  update feed        GET  any other path              -> the file of that name in <dir>/feed/
                        (Velopack web feed: releases.<channel>.json, then the .nupkg it names)
<dir> is BMS_STANDIN_DIR (default /tmp/bms-stand-ins); certificate in <dir>/tls/. start.sh runs it.
"""
import json
import os
import re
import ssl
import threading
import uuid
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

BASE = os.environ.get("BMS_STANDIN_DIR", "/tmp/bms-stand-ins")
PORT = int(os.environ.get("BMS_STANDIN_PORT", "443"))
CLOUD_ENDPOINT = "https://dashboard-dev.example"
PRODUCT_TYPES = [f"BMS-{code:02X}" for code in range(0x01, 0x0C)]
FIRMWARE_NAME = re.compile(r"^(?:([0-9A-Fa-f]{2})-)?v?(\d+(?:\.\d+)*)\.bin$")

lock = threading.Lock()
counter = [0]


def next_seq():
    with lock:
        counter[0] += 1
        return counter[0]


def version_key(text):
    return tuple(int(n) for n in re.findall(r"\d+", text or ""))


def store(folder, name, data):
    path = os.path.join(BASE, folder, name)
    with open(path, "wb") as f:
        f.write(data)
    return path


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def answer(self, status, body, content_type="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        headers = getattr(self, "headers", None)
        print(f"{datetime.now():%H:%M:%S} {headers.get('Host', '-') if headers else '-'} {fmt % args}", flush=True)

    def note(self, text):
        print(f"{datetime.now():%H:%M:%S}   {text}", flush=True)

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.read_body()
        if path in ("/api/ingest/uart/realtime", "/api/ingest/uart/debug", "/api/customer/can/upload"):
            kind = "can-upload" if "/can/" in path else "uart-" + path.rsplit("/", 1)[1]
            name = f"{datetime.now():%Y%m%d-%H%M%S}-{next_seq():05d}-{kind}.json"
            self.note(f"ingest stored {store('ingest', name, body)} ({len(body)} bytes)")
            self.answer(200, {"status": "OK"})
        elif path in ("/api/provisioning/verify", "/api/provisioning/complete"):
            self.note(f"provisioning refused: {body.decode(errors='replace')}")
            self.answer(403, {"status": "REJECTED"})
        elif path == "/api/internal/uuids":
            new_uuid = str(uuid.uuid4())
            self.note(f"uuid allocated {new_uuid}")
            self.answer(200, {"uuid": new_uuid})
        elif path == "/api/internal/devices":
            request = json.loads(body or b"{}")
            with lock:
                number = len(os.listdir(os.path.join(BASE, "registrations"))) + 1
                registration = {"deviceId": f"{request.get('sku', 'BMS-00')}-{number:07d}",
                                "endpoint": CLOUD_ENDPOINT, "accessKey": uuid.uuid4().hex}
                record = {"time": datetime.now().isoformat(), "request": request, "response": registration}
                path = store("registrations", f"{number:07d}.json", json.dumps(record, indent=2).encode())
            self.note(f"device registered {request.get('uuid')} -> {path}")
            self.answer(200, registration)
        else:
            self.answer(404, {"error": "not found"})

    def do_GET(self):
        url = urlsplit(self.path)
        path = unquote(url.path)
        if path == "/api/internal/product-types":
            self.answer(200, PRODUCT_TYPES)
        elif path == "/api/firmware/latest":
            query = parse_qs(url.query)
            current = query.get("currentVersion", [""])[0]
            device_type = query.get("deviceType", [""])[0].upper()
            newest = None
            for name in os.listdir(os.path.join(BASE, "ota")):
                match = FIRMWARE_NAME.match(name)
                if match and (match.group(1) or "").upper() in ("", device_type):
                    if newest is None or version_key(match.group(2)) > version_key(newest[1]):
                        newest = (name, match.group(2))
            if newest is None or version_key(newest[1]) <= version_key(current):
                self.note(f"ota: no newer firmware than {current!r} for type {device_type!r}")
                self.answer(200, {"version": "NO_UPDATE_NEEDED"})
                return
            notes_path = os.path.join(BASE, "ota", newest[0][:-4] + ".txt")
            notes = open(notes_path, encoding="utf-8").read() if os.path.exists(notes_path) else None
            self.note(f"ota: offering {newest[0]} over {current!r}")
            self.answer(200, {"version": newest[1], "releaseNotes": notes, "downloadUrl": f"firmware/{newest[0]}"})
        elif path.startswith("/firmware/"):
            self.send_file("ota", path)
        else:
            self.send_file("feed", path)

    def send_file(self, folder, path):
        file_path = os.path.join(BASE, folder, os.path.basename(path))
        if os.path.basename(path) and os.path.isfile(file_path):
            with open(file_path, "rb") as f:
                self.answer(200, f.read(), "application/json" if path.endswith(".json") else "application/octet-stream")
        else:
            self.answer(404, {"error": "not found"})


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # TLS handshake in the connection's own thread, so one stalled client holds up no other.
        super().finish_request(self.context.wrap_socket(request, server_side=True), client_address)


def main():
    for folder in ("ingest", "registrations", "ota", "feed"):
        os.makedirs(os.path.join(BASE, folder), exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(BASE, "tls", "cert.pem"), os.path.join(BASE, "tls", "key.pem"))
    server = Server(("127.0.0.1", PORT), Handler)
    server.context = context
    print(f"BMS server stand-ins on https://127.0.0.1:{PORT}, folder {BASE}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
