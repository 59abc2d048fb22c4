#!/usr/bin/env python3
"""Stand-in for a vending machine on the WMF e-Protokoll (internal protocol): the machine's side of
the device manager's WMF.EProtokoll.Device (WMF and Grapos machines, over a serial line) and AUG.AMI
(the AMI payment terminal, over UDP, with its display).

The device polls ("E"); the machine answers with its current record: a null record "00000000",
a debit record <user:2><product:3><table:3> when it has dispensed a product, or a credit request
"w<user:3><product:3><count>" when a customer has chosen one in credit mode. The device acknowledges
a record ("R"), answers a credit request ("w...<count>", count 0 = refused), grants credit for a
product ("K<product>", "Q<user><product>"), clears it ("C000"), logs a waiter in and out
("A<user>", "B<user>") and, on the AMI, writes the display ("X<line><text>\\x03", "X0" clears it).
Each of these is answered with "R". A granted credit is dispensed at once; the AMI then reports the
sale with a debit record. Control lines (--control FIFO): "vend <product>" dispenses in debit mode,
"select <product> [count]" makes a credit request, "fail <product>" reports a failed vend (AMI).
Usage: eprotokoll.py (--serial PATH | --udp PORT --peer PORT) [--ami] [--control FIFO]
(--udp: the port it listens on, the device's TX-Port; --peer: the device's RX-Port).
"""
import argparse, os, socket, threading, time

parser = argparse.ArgumentParser()
parser.add_argument("--serial")
parser.add_argument("--udp", type=int)
parser.add_argument("--peer", type=int)
parser.add_argument("--ami", action="store_true")
parser.add_argument("--control")
args = parser.parse_args()

lock = threading.Lock()
state = {"record": None, "user": 0, "credit": None}
display = ["", "", "", ""]


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


if args.serial:
    fd = os.open(args.serial, os.O_RDWR | os.O_NOCTTY)
    pending = bytearray()

    def length(data):
        """The length of the packet at the start of the serial stream, None while incomplete."""
        size = {ord("A"): 4, ord("B"): 4, ord("C"): 4, ord("K"): 4, ord("Q"): 7, ord("w"): 8}.get(data[0], 1)
        if data[0] == ord("X"):
            size = 2 if data[1:2] == b"0" else data.find(b"\x03") + 1 or 0
        return size if 0 < size <= len(data) else None

    def receive():
        while not pending or length(pending) is None:
            pending.extend(os.read(fd, 256))
        packet = bytes(pending[:length(pending)])
        del pending[:len(packet)]
        return packet

    send = lambda data: os.write(fd, data)
else:
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", args.udp))
    receive = lambda: sock.recv(512)
    send = lambda data: sock.sendto(data, ("127.0.0.1", args.peer))


def dispensed(product, user):
    """The product is out; the AMI reports the sale on its next poll."""
    log("dispensing product %s" % product)
    if args.ami:
        state["record"] = "%02d%s001" % (user % 100, product)


def answer(packet):
    text = packet.decode("latin-1")
    with lock:
        if text == "E":
            return (state["record"] or "00000000").encode()
        if text == "R":
            state["record"] = None
            return None
        if text == "F":
            return None
        command, data = text[0], text[1:]
        if command == "A":
            state["user"] = int(data)
            log("waiter %s logged in" % data)
        elif command == "B":
            state["user"], state["credit"] = 0, None
            log("waiter %s logged out" % data)
        elif command == "C":
            state["credit"] = None
            log("credit cleared")
        elif command in "KQ":
            state["credit"] = data[-3:]
            log("credit for product %s" % data[-3:])
            dispensed(data[-3:], int(data[:3]) if command == "Q" else state["user"])
        elif command == "w":
            count = int(data[-1])
            state["record"] = None
            log("credit request answered: product %s, count %d%s" % (data[-4:-1], count, "" if count else " (refused)"))
            if count:
                dispensed(data[-4:-1], int(data[-7:-4]))
        elif command == "X":
            line, words = int(data[0]), data[1:].rstrip("\x03")
            if line == 0:
                display[:] = ["", "", "", ""]
            elif line <= 4:
                display[line - 1] = words
                log("display: %s" % " | ".join(display))
        else:
            log("unknown packet %r" % text)
        return b"R"


def control():
    while True:
        with open(args.control) as fifo:
            for line in fifo:
                words = line.split()
                with lock:
                    if words and words[0] in ("vend", "fail"):
                        state["record"] = "%02d%s001" % (9 if words[0] == "fail" else state["user"] % 100, words[1].zfill(3))
                    elif words and words[0] == "select":
                        count = int(words[2]) if len(words) > 2 else 1
                        state["record"] = "w%03d%s%d" % (state["user"], words[1].zfill(3), count)
                    log("machine record now %s" % state["record"])


if args.control:
    threading.Thread(target=control, daemon=True).start()
log("vending machine (%s) on %s" % ("AMI" if args.ami else "WMF internal", args.serial or "udp %d -> %d" % (args.udp, args.peer)))
while True:
    try:
        packet = receive()
    except OSError:             # the line was closed
        break
    reply = answer(packet)
    if reply is not None:
        send(reply)
    if packet != b"E" or reply != b"00000000":
        log("<< %r >> %r" % (packet, reply))
