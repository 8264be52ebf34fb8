#!/usr/bin/env python3
"""Stand-in for RotoStation, the rotator controller that Rotator/RotoStationLink talks to.

Listens for UDP on 127.0.0.1: <PST><AZIMUTH>n</AZIMUTH></PST> turns the antenna toward n at a
fixed rate, <PST><STOP>1</STOP></PST> stops it where it is, and <PST>AZ?</PST> is answered to
the sender with AZ:<heading>.
Usage: rotostation.py PORT [START_HEADING] [DEGREES_PER_SECOND]
"""
import re
import socket
import sys
import time

port = int(sys.argv[1])
heading = float(sys.argv[2]) if len(sys.argv) > 2 else 0.0
rate = float(sys.argv[3]) if len(sys.argv) > 3 else 60.0
target = heading
moved_at = time.monotonic()

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", port))
print("ready", flush=True)


def advance():
    """Moves the heading toward the target for the time passed since the last call."""
    global heading, moved_at
    now = time.monotonic()
    step = rate * (now - moved_at)
    moved_at = now
    if abs(target - heading) <= step:
        heading = target
    else:
        heading += step if target > heading else -step


while True:
    data, sender = sock.recvfrom(512)
    text = data.decode("ascii", "replace")
    advance()
    turn = re.search(r"<AZIMUTH>(-?\d+(?:\.\d+)?)</AZIMUTH>", text)
    if turn:
        target = float(turn.group(1)) % 360
    elif "<STOP>" in text:
        target = heading
    elif "AZ?" in text:
        sock.sendto(("AZ:%.0f" % heading).encode("ascii"), sender)
