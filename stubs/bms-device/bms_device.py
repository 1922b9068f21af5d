#!/usr/bin/env python3
"""Stand-in for the BMS device (the battery management board), on its serial port and on the CAN bus.

It has no answers of its own: all it sends comes from the scenario file named on its command line.
Standard library only.

    python3 bms_device.py SCENARIO [--tty /dev/ttyUSB0] [--port N]

UART (when the scenario has `uart` rules): opens a pseudo-terminal in raw mode and links it at
--tty (default /dev/ttyUSB0), so the program's port list shows it. For each complete request frame
`A5 cmd lenHi lenLo payload... B5 crc` (length big-endian, CRC-8 poly 0x07 init 0 over A5..B5) it
writes back the frames the scenario lists for that command byte, in order (nothing when none).
CAN (when the scenario has `can`, `uds` or `every` rules): listens on 127.0.0.1 at --port (default
env PCAN_STANDIN_PORT, else 47110) for the PCAN stand-ins' lines `CAN <id hex> <data hex>` and
`UDS <hex>`; sends the periodic frames to every connection; answers a CAN frame (matched on id, to
every connection) or a UDS request (matched on its leading bytes, longest match wins, to the
asking connection) with the lines listed for it. Everything received is logged on stdout.

Scenario: one rule a line; `#` starts a comment. BYTES is hex, spaced or not (`0A0B 0C`), and may
hold "quoted ASCII text". Several rules with the same trigger are sent in file order.
    uart CMD frame CMD BYTES     reply A5 CMD len(BYTES) BYTES B5 crc
    uart CMD status CMD ST       reply A5 CMD ST B5 crc (short status reply)
    uart CMD raw BYTES           reply BYTES exactly as written
    can ID CAN ID BYTES          on CAN frame ID, send this CAN line (or a `UDS BYTES` line)
    uds PREFIX UDS BYTES         on a UDS request starting with PREFIX (hex, no spaces), send this
                                 UDS line (or CAN)
    every MS CAN ID BYTES        send this CAN line every MS milliseconds
"""
import argparse
import os
import re
import selectors
import signal
import socket
import sys
import time
import tty

TOKEN = re.compile(r'"[^"]*"|\S+')


def crc8(data):
    crc = 0
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = ((crc << 1) ^ 0x07) & 0xFF if crc & 0x80 else (crc << 1) & 0xFF
    return crc


def parse_bytes(tokens):
    out = bytearray()
    for t in tokens:
        out += t[1:-1].encode('ascii') if t.startswith('"') else bytes.fromhex(t)
    return bytes(out)


def hexs(data):
    return data.hex(' ').upper()


def wire_line(tokens):
    """A reply written as `CAN ID BYTES` or `UDS BYTES`, in the stand-ins' wire form."""
    kind = tokens[0].upper()
    if kind == 'CAN':
        return 'CAN %X %s' % (int(tokens[1], 16), parse_bytes(tokens[2:]).hex().upper())
    if kind == 'UDS':
        return 'UDS ' + parse_bytes(tokens[1:]).hex().upper()
    raise ValueError('reply must be a CAN or UDS line')


def load(path):
    uart, can, uds, every = {}, {}, {}, []
    with open(path) as f:
        for n, line in enumerate(f, 1):
            tokens = []
            for t in TOKEN.findall(line):
                if t.startswith('#'):
                    break
                tokens.append(t)
            if not tokens:
                continue
            try:
                rule = tokens[0].lower()
                if rule == 'uart':
                    form, rest = tokens[2].lower(), tokens[3:]
                    if form == 'frame':
                        p = parse_bytes(rest[1:])
                        body = bytes([0xA5, int(rest[0], 16), len(p) >> 8, len(p) & 0xFF]) + p + b'\xB5'
                    elif form == 'status':
                        body = bytes([0xA5, int(rest[0], 16), int(rest[1], 16), 0xB5])
                    elif form == 'raw':
                        reply = parse_bytes(rest)
                    else:
                        raise ValueError('uart form must be frame, status or raw')
                    if form != 'raw':
                        reply = body + bytes([crc8(body)])
                    uart.setdefault(int(tokens[1], 16), []).append(reply)
                elif rule == 'can':
                    can.setdefault(int(tokens[1], 16), []).append(wire_line(tokens[2:]))
                elif rule == 'uds':
                    uds.setdefault(bytes.fromhex(tokens[1]), []).append(wire_line(tokens[2:]))
                elif rule == 'every':
                    every.append([int(tokens[1]) / 1000.0, wire_line(tokens[2:]), 0.0])
                else:
                    raise ValueError('unknown rule ' + tokens[0])
            except (ValueError, IndexError) as e:
                sys.exit('%s:%d: %s' % (path, n, e))
    return uart, can, uds, every


def log(*parts):
    print(time.strftime('%H:%M:%S'), *parts, flush=True)


class Device:
    def __init__(self, scenario, tty_path, port):
        self.uart, self.can, self.uds, self.every = load(scenario)
        self.sel = selectors.DefaultSelector()
        self.conns = {}
        self.link = None
        if self.uart:
            self.master, self.slave = os.openpty()  # the slave stays open here, so reads never hit EIO
            tty.setraw(self.slave)
            if os.path.islink(tty_path):
                os.unlink(tty_path)
            elif os.path.exists(tty_path):
                sys.exit('%s exists and is no link: give another --tty' % tty_path)
            os.symlink(os.ttyname(self.slave), tty_path)
            self.link, self.rx = tty_path, bytearray()
            self.sel.register(self.master, selectors.EVENT_READ, self.on_uart)
            log('uart: %s -> %s' % (tty_path, os.ttyname(self.slave)))
        if self.can or self.uds or self.every:
            self.server = socket.create_server(('127.0.0.1', port))
            self.sel.register(self.server, selectors.EVENT_READ, self.on_accept)
            log('can: listening on 127.0.0.1:%d, %d periodic frames (sent unlogged)' % (port, len(self.every)))

    def on_uart(self, fd):
        self.rx += os.read(fd, 4096)
        while True:
            start = self.rx.find(0xA5)
            if start < 0:
                self.rx.clear()
                return
            del self.rx[:start]
            if len(self.rx) < 4:
                return
            total = 4 + (self.rx[2] << 8 | self.rx[3]) + 2
            if len(self.rx) < total:
                return
            frame = bytes(self.rx[:total])
            if frame[-2] != 0xB5 or frame[-1] != crc8(frame[:-1]):
                log('uart rx bad frame, byte dropped:', hexs(frame))
                del self.rx[:1]
                continue
            del self.rx[:total]
            log('uart rx cmd %02X payload [%s]' % (frame[1], hexs(frame[4:-2])))
            for reply in self.uart.get(frame[1], []):
                os.write(self.master, reply)
                log('uart tx', hexs(reply))

    def on_accept(self, server):
        conn, addr = server.accept()
        conn.setblocking(False)
        self.conns[conn] = b''
        self.sel.register(conn, selectors.EVENT_READ, self.on_line)
        log('can: connection from %s:%d' % addr)

    def send(self, conns, line, quiet=False):
        for c in list(conns):
            try:
                c.sendall((line + '\n').encode())
            except OSError:
                self.drop(c)
        if not quiet:
            log('can tx', line)

    def drop(self, conn):
        if conn in self.conns:
            self.sel.unregister(conn)
            del self.conns[conn]
            conn.close()
            log('can: connection closed')

    def on_line(self, conn):
        try:
            data = conn.recv(4096)
        except OSError:
            data = b''
        if not data:
            self.drop(conn)
            return
        *lines, self.conns[conn] = (self.conns[conn] + data).split(b'\n')
        for raw in lines:
            line = raw.decode(errors='replace').strip()
            if not line:
                continue
            log('can rx', line)
            tokens = line.split()
            try:
                if tokens[0].upper() == 'CAN':
                    for reply in self.can.get(int(tokens[1], 16), []):
                        self.send(self.conns, reply)
                elif tokens[0].upper() == 'UDS':
                    req = bytes.fromhex(''.join(tokens[1:]))
                    hits = [p for p in self.uds if req.startswith(p)]
                    for reply in self.uds[max(hits, key=len)] if hits else []:
                        self.send([conn], reply)
            except (ValueError, IndexError):
                log('can: unreadable line ignored')

    def run(self):
        while True:
            now = time.monotonic()
            for rule in self.every:
                if now >= rule[2]:
                    rule[2] = now + rule[0]
                    if self.conns:
                        self.send(self.conns, rule[1], quiet=True)
            due = min((r[2] for r in self.every), default=now + 1.0)
            for key, _ in self.sel.select(max(0.0, due - time.monotonic())):
                key.data(key.fileobj)

    def close(self):
        if self.link and os.path.islink(self.link):
            os.unlink(self.link)


def main():
    ap = argparse.ArgumentParser(description='BMS device stand-in driven by a scenario file.')
    ap.add_argument('scenario')
    ap.add_argument('--tty', default='/dev/ttyUSB0', help='where to link the pseudo-terminal')
    ap.add_argument('--port', type=int, default=int(os.environ.get('PCAN_STANDIN_PORT', '47110')))
    args = ap.parse_args()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    device = Device(args.scenario, args.tty, args.port)
    try:
        device.run()
    except KeyboardInterrupt:
        pass
    finally:
        device.close()


if __name__ == '__main__':
    main()
