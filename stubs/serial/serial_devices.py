#!/usr/bin/python3
"""Stand-in serial devices (not real hardware) for with-serial-devices.sh, each served on a
pseudo-terminal whose other end is linked as /dev/<name>.

Usage: serial_devices.py LINK KIND [LINK KIND ...], where KIND is "lift" (a lift controller that
echoes each line with the terminator it came with) or "control:MAC" (a control unit that answers
"getMac:" with MAC and echoes any other line).
"""
import os
import pty
import select
import sys
import tty

devices = {}
for link, kind in zip(sys.argv[1::2], sys.argv[2::2]):
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), link)
    # The slave stays open here too, so that the master never sees a hang-up between two opens.
    devices[master] = {"kind": kind, "pending": b"", "slave": slave}
print("ready", flush=True)

while True:
    ready, _, _ = select.select(list(devices), [], [])
    for master in ready:
        device = devices[master]
        device["pending"] += os.read(master, 4096)
        while True:
            ends = [i for i in (device["pending"].find(b"\r"), device["pending"].find(b"\n")) if i >= 0]
            if not ends:
                break
            end = min(ends)
            line, terminator = device["pending"][:end], device["pending"][end:end + 1]
            device["pending"] = device["pending"][end + 1:]
            reply = line
            if device["kind"].startswith("control:") and line == b"getMac:":
                reply = device["kind"][len("control:"):].encode()
            os.write(master, reply + terminator)
