#!/usr/bin/env python3
"""Stand-in for a Franke Spectra coffee machine (the device manager's Franke.Spectra): the machine's
side of the CSI payment interface, over TCP (it listens; the device's IP/Port point here) or a
serial line (a pty path).

Frames are STX <command> <data> ETX <XOR of command..ETX as two hex digits> ETB; each frame is
answered with ACK (NACK when its checksum is wrong). The machine asks for the payment system's
identification (X), then polls its status (S) every second. When the status says a card is ready
and a product has been chosen (control line "select <product>", a three-digit number), it asks
whether the card may have it (inquiry I<product>0); if so it brews it, polls the status and asks to
debit it (I<product>1). "credit <product>" asks for a price (C, a CCI request). Everything sent and
received is printed.
Usage: spectra.py (--port N | --serial PATH) [--control FIFO]
"""
import argparse, os, queue, socket, threading, time

STX, ETX, ETB, ACK, NACK = 0x02, 0x03, 0x17, 0x06, 0x15

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int)
parser.add_argument("--serial")
parser.add_argument("--control")
args = parser.parse_args()
choices = queue.Queue()


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def frame(command, data=b""):
    body = bytes([command]) + data + bytes([ETX])
    checksum = 0
    for b in body:
        checksum ^= b
    return bytes([STX]) + body + ("%02X" % checksum).encode() + bytes([ETB])


class Link:
    last_status = None

    def __init__(self):
        if args.serial:
            self.fd = os.open(args.serial, os.O_RDWR | os.O_NOCTTY)
            self.read1 = lambda: os.read(self.fd, 1)
            self.write = lambda data: os.write(self.fd, data)
        else:
            server = socket.create_server(("127.0.0.1", args.port))
            log("waiting for the device on 127.0.0.1:%d" % args.port)
            self.sock, _ = server.accept()
            self.sock.settimeout(5)
            self.read1 = lambda: self.sock.recv(1)
            self.write = self.sock.sendall

    def byte(self):
        b = self.read1()
        if not b:
            raise EOFError("device closed the link")
        return b[0]

    def request(self, command, data=b""):
        """Sends a frame and returns the device's answer: None (NACK) or the answering frame.
        A status poll whose answer did not change is not printed."""
        packet = frame(command, data)
        self.write(packet)
        lines = [">> %s" % packet.hex(" ")]
        first = self.byte()
        if first == NACK:
            log(lines[0] + "  << 15 (NACK)")
            return None
        if first != ACK:
            raise IOError("expected ACK, got %02x" % first)
        answer = bytearray()
        while not answer or answer[-1] != ETB:
            answer.append(self.byte())
        ok = frame(answer[1], bytes(answer[2:-4])) == bytes(answer)
        self.write(bytes([ACK if ok else NACK]))
        if command != ord("S") or answer != self.last_status:
            log(lines[0] + "  << 06 %s (%s)" % (answer.hex(" "), "ok" if ok else "bad checksum"))
        if command == ord("S"):
            self.last_status = answer
        return answer[1], bytes(answer[2:-4])


def control():
    while True:
        with open(args.control) as fifo:
            for line in fifo:
                if line.split():
                    choices.put(line.split())


if args.control:
    threading.Thread(target=control, daemon=True).start()

link = Link()
_, data = link.request(ord("X"))
log("payment system: interface %s, system %s, features/level %s" % (chr(data[0]), data[1:3].decode(), data[6:].decode()))
while True:
    time.sleep(1)
    _, status = link.request(ord("S"))
    ready = status[0] == ord("1")
    try:
        choice = choices.get_nowait() if ready or not choices.empty() and choices.queue[0][0] == "credit" else None
    except queue.Empty:
        choice = None
    if choice is None:
        continue
    product = choice[1].zfill(3).encode()
    if choice[0] == "credit":
        log("credit for %s: %s" % (product.decode(), link.request(ord("C"), product + b"1")))
        continue
    _, answer = link.request(ord("I"), product + b"0")
    if answer != b"1":
        log("product %s refused for the card" % product.decode())
        continue
    log("brewing product %s" % product.decode())
    time.sleep(1)
    link.request(ord("S"))
    _, answer = link.request(ord("I"), product + b"1")
    log("product %s %s" % (product.decode(), "paid" if answer == b"1" else "NOT paid"))
