#!/usr/bin/env python3
"""Stand-in for a Gigatek DT105 cash drawer on a serial line (a socat pty end).

It answers the drawer's commands: "DG 2\\r" -> its firmware line ending in CR
("GIGATEK DT 0 DT105 FW 1.0\\r"), 07 -> opens the drawer and answers the state 10 0F (open).
The drawer reports 14 0F (closed) unasked when it is pushed shut: a line "close" on stdin, or
--close-after seconds after it was opened. Every byte exchanged is printed.
Usage: dt105.py PTY [--close-after SECONDS]
"""
import argparse, os, sys, threading, time, tty

parser = argparse.ArgumentParser()
parser.add_argument("pty")
parser.add_argument("--close-after", type=float)
args = parser.parse_args()

fd = os.open(args.pty, os.O_RDWR | os.O_NOCTTY)
tty.setraw(fd)
state = {"open": False, "opened": 0.0}
lock = threading.Lock()

def send(data, why):
    os.write(fd, data)
    print(f">> {data.hex(' ')}  ({why})", flush=True)

def shut(why):
    with lock:
        if state["open"]:
            state["open"] = False
            send(b"\x14\x0f", "drawer closed, " + why)

def operator():
    for line in sys.stdin:
        if line.strip() == "close":
            shut("pushed shut")

def timer():
    while True:
        time.sleep(0.2)
        if state["open"] and time.time() - state["opened"] >= args.close_after:
            shut(f"pushed shut after {args.close_after}s")

threading.Thread(target=operator, daemon=True).start()
if args.close_after is not None:
    threading.Thread(target=timer, daemon=True).start()

print(f"DT105 cash drawer on {args.pty}, closed", flush=True)
pending = b""
while True:
    try:
        pending += os.read(fd, 256)
    except OSError:
        sys.exit("line closed")
    while pending:
        if pending[0] == 0x07:
            pending = pending[1:]
            print("<< 07 (open)", flush=True)
            with lock:
                state["open"], state["opened"] = True, time.time()
                send(b"\x10\x0f", "drawer open")
        elif b"\r" in pending:
            command, pending = pending.split(b"\r", 1)
            print(f"<< {command!r}\\r", flush=True)
            if command == b"DG 2":
                send(b"GIGATEK DT 0 DT105 FW 1.0\r", "firmware")
        else:
            break
