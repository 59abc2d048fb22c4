#!/usr/bin/env python3
"""Stand-in for a Trugge IQ tap controller, speaking XML over UDP with the device manager.

It listens on 127.0.0.1:TX-PORT (where the manager sends) and sends to 127.0.0.1:RX-PORT (where the
manager listens). A line "sale ID TAP QTY" on stdin (ID as the tap's reader gives it, hex) sends
CHECKSALE; a GRANTSALE pours and reports SUCCESSSALE with the granted price, a DENYSALE is printed.
A STARTSALE (the manager's StartVending) opens the taps its OPEN mask names; "ping" sends PING.
Usage: trugge_iq.py TX-PORT RX-PORT
"""
import socket, sys, threading
import xml.etree.ElementTree as ET

tx_port, rx_port = int(sys.argv[1]), int(sys.argv[2])
sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", tx_port))
manager = ("127.0.0.1", rx_port)
products = {1: "Pils", 2: "Weizen", 3: "Radler"}

def send(root, **fields):
    element = ET.Element(root)
    for key, value in fields.items():
        ET.SubElement(element, key).text = str(value)
    data = ET.tostring(element)
    sock.sendto(data, manager)
    print(">> " + data.decode(), flush=True)

def receive():
    while True:
        data, peer = sock.recvfrom(4096)
        print("<< " + data.decode("utf-8"), flush=True)
        root = ET.fromstring(data)
        field = lambda name: root.findtext(name)
        if root.tag == "GRANTSALE":
            tap = int(field("TAP"))
            print(f"tap {tap} pours {field('QTY')} x {products.get(tap, 'beer')} for {field('PRICE')}", flush=True)
            send("SUCCESSSALE", ID=field("ID"), TAP=tap, QTY=field("QTY"), PRICE=field("PRICE"), PRODUCT=products.get(tap, "beer"))
        elif root.tag == "DENYSALE":
            print(f"sale denied: {field('NOTE') or 'no note'}", flush=True)
        elif root.tag == "STARTSALE":
            mask = field("OPEN") or "0"
            taps = [i + 1 for i, c in enumerate(mask) if c == "1"] if len(mask) > 1 else ([] if mask == "0" else ["all"])
            print(f"card {field('ID')}: taps opened {taps or 'none'} {field('TEXT') or ''}", flush=True)

threading.Thread(target=receive, daemon=True).start()
print(f"Trugge IQ on 127.0.0.1:{tx_port}, manager at 127.0.0.1:{rx_port}", flush=True)
for line in sys.stdin:
    words = line.split()
    if len(words) == 4 and words[0] == "sale":
        send("CHECKSALE", ID=words[1], TAP=words[2], QTY=words[3])
    elif words == ["ping"]:
        send("PING")
    elif words:
        sock.sendto(line.strip().encode(), manager)
        print(">> " + line.strip(), flush=True)
