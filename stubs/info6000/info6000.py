#!/usr/bin/env python3
"""Stand-in for an IDTronic Info6000 solarium terminal, which dials in to the device manager
(the manager's TcpServer on ServerPort accepts it by its IP address).

It connects (retrying until the manager listens), asks for its initialisation ("CMD:0;") and
keeps the beds (SOLARIUMID, NAME, MINTIME..., SHOPPINGCART) the manager answers, asking again
every 3 s until it has them. A line
"card ID BED [MINUTES]" on stdin identifies a card (ID hex as its reader gives it) at a bed;
when the manager answers STATUS:OK and MINUTES is given, it confirms that duration ("CMD:2").
Other lines are sent as they are. Frames go out ending in "\\n"; replies end in NUL CR LF.
Usage: info6000.py PORT [HOST]
"""
import socket, sys, threading, time

port, host = int(sys.argv[1]), (sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1")
pending = {}
beds = []

def parse(frame):
    pairs = [p.split(":", 1) for p in frame.split(";") if ":" in p]
    return pairs, dict(pairs)

def receive(connection):
    buffer = b""
    while True:
        data = connection.recv(4096)
        if not data:
            print("manager closed the connection", flush=True)
            return
        buffer += data
        while b"\r\n" in buffer:
            frame, buffer = buffer.split(b"\r\n", 1)
            text = frame.rstrip(b"\0").decode("ascii")
            print("<< " + text, flush=True)
            pairs, fields = parse(text)
            if fields.get("CMD") == "0" and fields.get("STATUS") != "ERROR":
                beds[:] = [v for k, v in pairs if k == "NAME"]
                print(f"beds: {beds}", flush=True)
            elif fields.get("CMD") == "1" and fields.get("STATUS") == "OK":
                print(f"welcome {fields.get('NAME')!r}, credit {fields.get('CREDIT')} cents", flush=True)
                card = pending.pop(fields.get("SOLARIUMID"), None)
                if card and card[1]:
                    send(connection, f"CMD:2;ID:{card[0]};SOLARIUMID:{fields['SOLARIUMID']};TIME:{card[1]};")
            elif fields.get("CMD") == "2":
                print("bed starts" if fields.get("STATUS") == "OK" else "bed stays off", flush=True)

def send(connection, frame):
    connection.sendall(frame.encode("ascii") + b"\n")
    print(">> " + frame, flush=True)

while True:
    try:
        connection = socket.create_connection((host, port))
        break
    except OSError:
        time.sleep(1)
print(f"Info6000 connected to {host}:{port}", flush=True)
threading.Thread(target=receive, args=(connection,), daemon=True).start()
send(connection, "CMD:0;")
def initialize():
    while not beds:
        time.sleep(3)
        if not beds:
            send(connection, "CMD:0;")
threading.Thread(target=initialize, daemon=True).start()
for line in sys.stdin:
    words = line.split()
    if len(words) in (3, 4) and words[0] == "card":
        pending[words[2]] = (words[1], words[3] if len(words) == 4 else None)
        send(connection, f"CMD:1;ID:{words[1]};SOLARIUMID:{words[2]};")
    elif words:
        send(connection, line.strip())
