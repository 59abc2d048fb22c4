#!/usr/bin/env python3
"""Stand-in for an EREL112 relay board (the device manager's EREL class), on TCP.

It keeps a relay bit mask (relay n = bit n-1) and answers the board's ASCII commands:
"V" -> 8 bytes of firmware text (zero padded), "R" -> one status byte (the mask),
"D<n>" / "O<n>" -> switches the relays of mask n on / off and answers the new status byte,
"M" -> all off. Every command and the relays after it are printed.
Usage: erel_board.py [--port 5000] [--relays 2] [--firmware 1.02]
"""
import argparse, re, socket

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=5000)
parser.add_argument("--relays", type=int, default=0b10, help="initial relay mask")
parser.add_argument("--firmware", default="1.02")
args = parser.parse_args()
relays = args.relays

def answer(command):
    global relays
    if command == "V":
        return args.firmware.encode("ascii")[:8].ljust(8, b"\0")
    if command == "R":
        return bytes([relays])
    if command == "M":
        relays = 0
    elif command[0] in "DO":
        mask = int(command[1:])
        relays = relays | mask if command[0] == "D" else relays & ~mask
    return bytes([relays])

server = socket.create_server(("127.0.0.1", args.port))
print(f"EREL112 board on 127.0.0.1:{args.port}, relays {relays:04b}", flush=True)
while True:
    connection, peer = server.accept()
    print(f"connected from {peer[0]}:{peer[1]}", flush=True)
    pending = ""
    while True:
        data = connection.recv(256)
        if not data:
            break
        pending += data.decode("ascii", "replace")
        for command in re.findall(r"\*\*|[DO]\d+|[VRM]", pending):
            reply = answer(command)
            connection.sendall(reply)
            print(f"<< {command!r} >> {reply.hex(' ')}  relays {relays:04b}"
                  f" (relay 1 {'on' if relays & 1 else 'off'}, relay 2 {'on' if relays & 2 else 'off'})", flush=True)
        pending = ""
    connection.close()
    print("disconnected", flush=True)
