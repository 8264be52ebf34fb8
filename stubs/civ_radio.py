#!/usr/bin/env python3
"""Stand-in for an Icom CI-V radio on a serial line (a pty end made by socat).

Answers the CI-V frames that Rig/CivProtocol.cs builds: frequency of the selected and the
unselected VFO (read and set), split, mode and data mode, PTT, meters, levels and toggles.
Every frame the radio accepts but has no value for gets FB; an unknown command gets FA.
Usage: civ_radio.py DEVICE [ADDRESS_HEX]
"""
import os
import sys
import termios
import tty

dev = sys.argv[1]
addr = int(sys.argv[2], 16) if len(sys.argv) > 2 else 0x94
fd = os.open(dev, os.O_RDWR | os.O_NOCTTY)
tty.setraw(fd)
termios.tcsetattr(fd, termios.TCSANOW, termios.tcgetattr(fd))

state = {"vfo": 14_074_000, "sub": 14_080_000, "split": 0, "mode": 1, "data": 0, "ptt": 0,
         "levels": {}, "toggles": {}}


def bcd_freq(hz):
    out = []
    for _ in range(5):
        lo = hz % 10; hz //= 10
        hi = hz % 10; hz //= 10
        out.append(hi << 4 | lo)
    return out


def freq_of(b):
    hz, mul = 0, 1
    for x in b[:5]:
        hz += (x & 0xF) * mul + (x >> 4) * mul * 10
        mul *= 100
    return hz


def reply(body):
    os.write(fd, bytes([0xFE, 0xFE, 0xE0, addr] + body + [0xFD]))


def handle(cmd):
    c = cmd[0]
    if c == 0x03:
        return reply([0x03] + bcd_freq(state["vfo"]))
    if c == 0x05 and len(cmd) >= 6:
        state["vfo"] = freq_of(cmd[1:6]); return reply([0xFB])
    if c == 0x25 and len(cmd) >= 2:
        key = "vfo" if cmd[1] == 0 else "sub"
        if len(cmd) >= 7:
            state[key] = freq_of(cmd[2:7]); return reply([0xFB])
        return reply([0x25, cmd[1]] + bcd_freq(state[key]))
    if c == 0x0F:
        if len(cmd) >= 2:
            state["split"] = cmd[1]; return reply([0xFB])
        return reply([0x0F, state["split"]])
    if c == 0x04:
        return reply([0x04, state["mode"], 0x01])
    if c == 0x06 and len(cmd) >= 2:
        state["mode"] = cmd[1]; return reply([0xFB])
    if c == 0x1A and len(cmd) >= 2 and cmd[1] == 0x06:
        if len(cmd) >= 3:
            state["data"] = cmd[2]; return reply([0xFB])
        return reply([0x1A, 0x06, state["data"], 0x01])
    if c == 0x1C and len(cmd) >= 2 and cmd[1] == 0x00:
        if len(cmd) >= 3:
            state["ptt"] = cmd[2]; return reply([0xFB])
        return reply([0x1C, 0x00, state["ptt"]])
    if c in (0x14, 0x15) and len(cmd) >= 2:
        if len(cmd) >= 4:
            state["levels"][cmd[1]] = cmd[2:4]; return reply([0xFB])
        return reply([c, cmd[1]] + list(state["levels"].get(cmd[1], [0x01, 0x28])))
    if c in (0x16, 0x1C) and len(cmd) >= 2:
        if len(cmd) >= 3:
            state["toggles"][(c, cmd[1])] = cmd[2]; return reply([0xFB])
        return reply([c, cmd[1], state["toggles"].get((c, cmd[1]), 0)])
    if c == 0x17:
        return reply([0xFB])
    return reply([0xFA])


buf = b""
while True:
    data = os.read(fd, 256)
    if not data:
        break
    buf += data
    while True:
        start = buf.find(b"\xFE\xFE")
        end = buf.find(b"\xFD", start + 2) if start >= 0 else -1
        if start < 0 or end < 0:
            break
        frame = list(buf[start + 2:end]); buf = buf[end + 1:]
        while frame and frame[0] == 0xFE:
            frame = frame[1:]
        if len(frame) >= 3 and frame[0] == addr and frame[1] == 0xE0:
            handle(frame[2:])
