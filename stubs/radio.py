#!/usr/bin/env python3
"""Stand-in for a transceiver on a serial CAT port.

Creates a pseudo-terminal, links it as /dev/ttyUSB0 (--path) and answers on it in the chosen
protocol (--protocol ICOM, KENWOOD, YAESU, YAESU5 or YAESU747; --civ sets the CI-V address, hex,
default 94): polling frequency and mode, and setting the frequency, as CatRadio sends them.
It holds a VFO (Hz and mode); set-frequency commands change it, and so do lines typed on standard
input: "f 7085000" (Hz) or "m CW". Each command received and each change is printed.
--cw-path /dev/ttyUSB1 opens a second pty for a separate CW keying port (its DTR/RTS are logged
by ttylines.so, not here).
"""
import argparse, os, select, signal, sys, tty

MODES = ["LSB", "USB", "CW", "CW-R", "AM", "FM", "RTTY", "RTTY-R"]
ICOM = {"LSB": 0, "USB": 1, "AM": 2, "CW": 3, "RTTY": 4, "FM": 5, "CW-R": 7, "RTTY-R": 8}
KENWOOD = {"LSB": "1", "USB": "2", "CW": "3", "FM": "4", "AM": "5", "RTTY": "6", "CW-R": "7", "RTTY-R": "9"}
YAESU5 = {"LSB": 0, "USB": 1, "CW": 2, "CW-R": 3, "AM": 4, "FM": 8}
YAESU747 = {"LSB": 0x10, "USB": 0x08, "CW": 0x04, "AM": 0x02, "FM": 0x01}


def bcd_le(v, n):
    out = []
    for _ in range(n):
        two = v % 100
        out.append((two // 10) << 4 | two % 10)
        v //= 100
    return bytes(out)


def bcd_be(v, n):
    return bytes(reversed(bcd_le(v, n)))


def from_bcd(b):
    v = 0
    for c in b:
        v = v * 100 + (c >> 4) * 10 + (c & 15)
    return v


class Radio:
    def __init__(self, proto, civ):
        self.proto, self.civ = proto, civ
        self.hz, self.mode = 7085000, "LSB"
        self.buf = b""

    def set_hz(self, hz):
        self.hz = hz
        print("VFO -> %d Hz %s" % (self.hz, self.mode), flush=True)

    def feed(self, data):
        """Takes bytes from the logger; returns the reply bytes."""
        self.buf += data
        out = b""
        if self.proto == "ICOM":
            while True:
                s = self.buf.find(b"\xfe\xfe")
                e = self.buf.find(b"\xfd", s + 2) if s >= 0 else -1
                if s < 0:
                    self.buf = b""
                    break
                if e < 0:
                    self.buf = self.buf[s:]
                    break
                frame, self.buf = self.buf[s:e + 1], self.buf[e + 1:]
                out += self.icom(frame)
        elif self.proto in ("KENWOOD", "YAESU"):
            while b";" in self.buf:
                cmd, self.buf = self.buf.split(b";", 1)
                out += self.ascii(cmd.decode("ascii", "replace").strip())
        else:
            while len(self.buf) >= 5:
                frame, self.buf = self.buf[:5], self.buf[5:]
                out += self.yaesu_bin(frame)
        return out

    def icom(self, f):
        print("rx", f.hex(" "), flush=True)
        while len(f) > 2 and f[2] == 0xFE:
            f = f[1:]
        if len(f) < 6 or f[2] != self.civ:
            return b""
        head = bytes([0xFE, 0xFE, f[3], self.civ])
        cmd, data = f[4], f[5:-1]
        if cmd == 0x03:
            return head + b"\x03" + bcd_le(self.hz, 5) + b"\xfd"
        if cmd == 0x04:
            return head + bytes([0x04, ICOM.get(self.mode, 1), 0x01, 0xFD])
        if cmd == 0x05 and len(data) == 5:
            self.set_hz(from_bcd(reversed(data)))
            return head + b"\xfb\xfd"
        return head + b"\xfa\xfd"

    def ascii(self, cmd):
        print("rx", cmd + ";", flush=True)
        yaesu = self.proto == "YAESU"
        if cmd == "FA":
            return ("FA%09d;" % self.hz if yaesu else "FA%011d;" % self.hz).encode()
        if cmd.startswith("FA") and cmd[2:].isdigit():
            self.set_hz(int(cmd[2:]))
            return b""
        if yaesu and cmd == "MD0":
            return ("MD0%s;" % KENWOOD.get(self.mode, "2")).encode()
        if not yaesu and cmd == "MD":
            return ("MD%s;" % KENWOOD.get(self.mode, "2")).encode()
        return b"?;"

    def yaesu_bin(self, f):
        print("rx", f.hex(" "), flush=True)
        if self.proto == "YAESU5":
            if f[4] == 0x03:
                return bcd_be(self.hz // 10, 4) + bytes([YAESU5.get(self.mode, 1)])
            if f[4] == 0x01:
                self.set_hz(from_bcd(f[:4]) * 10)
            return b""
        if f[4] == 0x10:
            st = bytearray(345)
            st[1:6] = bcd_be(self.hz, 5)
            st[24] = YAESU747.get(self.mode, 0x08)
            return bytes(st)
        if f[4] == 0x0A:
            self.set_hz(from_bcd(reversed(f[:4])) * 10)
        return b""


def make_pty(link):
    master, slave = os.openpty()
    tty.setraw(slave)
    name = os.ttyname(slave)
    if os.path.islink(link) or os.path.exists(link):
        os.remove(link)
    os.symlink(name, link)
    print("pty %s -> %s" % (link, name), flush=True)
    return master, slave


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--protocol", default="ICOM", type=str.upper,
                    choices=["ICOM", "KENWOOD", "YAESU", "YAESU5", "YAESU747"])
    ap.add_argument("--civ", default="94", help="CI-V address of the radio, hex")
    ap.add_argument("--path", default="/dev/ttyUSB0")
    ap.add_argument("--cw-path", default="", help="second pty for a CW keying port, e.g. /dev/ttyUSB1")
    a = ap.parse_args()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))   # so that the links are removed
    radio = Radio(a.protocol, int(a.civ, 16))
    master, _slave = make_pty(a.path)
    links = [a.path]
    watch = [master, sys.stdin]
    cw = None
    pending = b""
    if a.cw_path:
        cw, _cws = make_pty(a.cw_path)
        links.append(a.cw_path)
        watch.append(cw)
    print("radio %s ready, VFO %d Hz %s" % (a.protocol, radio.hz, radio.mode), flush=True)
    try:
        while True:
            r, _, _ = select.select(watch, [], [])
            if master in r:
                reply = radio.feed(os.read(master, 4096))
                if reply:
                    os.write(master, reply)
            if cw is not None and cw in r:
                os.read(cw, 4096)
            if sys.stdin in r:
                data = os.read(sys.stdin.fileno(), 4096)
                if not data:
                    watch.remove(sys.stdin)
                    continue
                # every complete line that has arrived; a partial one waits for the rest
                *lines, pending = (pending + data).split(b"\n")
                for line in lines:
                    p = line.decode(errors="replace").split()
                    if len(p) == 2 and p[0] == "f" and p[1].isdigit():
                        radio.set_hz(int(p[1]))
                    elif len(p) == 2 and p[0] == "m" and p[1].upper() in MODES:
                        radio.mode = p[1].upper()
                        print("VFO -> %d Hz %s" % (radio.hz, radio.mode), flush=True)
                    elif p:
                        print("commands: f <Hz> | m <" + "|".join(MODES) + ">", flush=True)
    except KeyboardInterrupt:
        pass
    finally:
        for link in links:
            if os.path.islink(link):
                os.remove(link)


if __name__ == "__main__":
    main()
