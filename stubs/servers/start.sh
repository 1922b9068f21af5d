#!/usr/bin/env bash
# Starts bms_servers.py, the stand-in for the program's HTTPS servers (cloud ingest, licence
# activation, internal UUID API, firmware OTA, update feed), on 127.0.0.1:443 in the background.
# Maps the program's host names to 127.0.0.1 in /etc/hosts and trusts a self-signed certificate
# for them (machine store). Needs root. `start.sh stop` stops it.
# Folder: $BMS_STANDIN_DIR (default /tmp/bms-stand-ins): ingest/ registrations/ ota/ feed/ tls/ server.log
set -euo pipefail
DIR="${BMS_STANDIN_DIR:-/tmp/bms-stand-ins}"
PORT="${BMS_STANDIN_PORT:-443}"
HOSTS="dashboard-dev.example provisioning.example ota.example updates.example"
HERE="$(cd "$(dirname "$0")" && pwd)"

if [ -f "$DIR/server.pid" ] && kill -0 "$(cat "$DIR/server.pid")" 2>/dev/null; then
  if [ "${1:-}" = stop ]; then kill "$(cat "$DIR/server.pid")"; rm -f "$DIR/server.pid"; echo "stopped"; exit 0; fi
  echo "already running (pid $(cat "$DIR/server.pid"))"; exit 0
fi
[ "${1:-}" = stop ] && { echo "not running"; exit 0; }

mkdir -p "$DIR"/{ingest,registrations,ota,feed,tls}
command -v openssl >/dev/null || { apt-get update -qq && apt-get install -y -qq openssl ca-certificates; }
if [ ! -f "$DIR/tls/cert.pem" ]; then
  san="IP:127.0.0.1,DNS:localhost$(printf ',DNS:%s' $HOSTS)"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BMS server stand-ins" \
    -addext "subjectAltName=$san" -keyout "$DIR/tls/key.pem" -out "$DIR/tls/cert.pem" 2>/dev/null
fi
if ! cmp -s "$DIR/tls/cert.pem" /usr/local/share/ca-certificates/bms-stand-ins.crt; then
  cp "$DIR/tls/cert.pem" /usr/local/share/ca-certificates/bms-stand-ins.crt
  update-ca-certificates >/dev/null
fi
grep -q "bms-stand-ins" /etc/hosts || echo "127.0.0.1 $HOSTS # bms-stand-ins" >> /etc/hosts
# An empty Velopack feed (no release: "no update") unless one is there already.
[ -n "$(ls "$DIR/feed")" ] || echo '{"Assets":[]}' > "$DIR/feed/releases.linux.json"

BMS_STANDIN_DIR="$DIR" BMS_STANDIN_PORT="$PORT" nohup python3 "$HERE/bms_servers.py" >> "$DIR/server.log" 2>&1 &
echo $! > "$DIR/server.pid"
for _ in $(seq 50); do
  curl -sk -o /dev/null "https://127.0.0.1:$PORT/" && { echo "BMS server stand-ins on https://127.0.0.1:$PORT (pid $!), folder $DIR"; exit 0; }
  sleep 0.1
done
echo "server did not start; see $DIR/server.log" >&2; exit 1
