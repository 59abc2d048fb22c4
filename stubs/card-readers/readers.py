#!/usr/bin/env python3
"""Runs the stand-in of one card reader of a back-end stand-in state (the device with that
databaseId), for the reader models of 001_JallaBexDevice/src/Manager: Elatec (Standard, Simple),
Ivrea Lettore, RFIDeas pcProx, Promag FL20/GP20/MF7/PCR300/ER750, FEIG RW/RWA/CPR/MAX, Roger
PRT64MF/PRT64EM/PR80, Teratronik UCardEasy, Glancetron JC1290 and IDTronic LF. It is no reader:
the protocol group's module (elatec.py, ivrea.py, ...) answers the host's requests from the
request and its own state, and sends the reads written to its feed FIFO.
The link comes from the device's configuration, as the device manager's factory reads it:
  COM/VCP  the peer end of the socat pty pair <COM-Port>.peer (start-readers.sh makes the pair)
  LAN      listens on 127.0.0.1:<Port>; a reader that connects to the device manager dials
           127.0.0.1:<Port> (IDTronic LF) or <Event-Port> (Promag ER750) and redials when dropped
Usage: readers.py STATE ID [--feed FIFO]     (FIFO default: <COM-Port or /tmp/jallabex-readers/<name>>.feed)
Feed:  one line a read: '<card>' (hex UID, track digits, as the module says), 'bad <card>' the same
       read spoilt the way the protocol can go wrong, and the words a module adds (Roger: 'pin 1234').
Every byte is logged: '<<' from the host, '>>' to it, with what the stand-in made of it.
"""
import importlib, json, os, socket, sys, threading, time, tty

MODULES = {
    'Elatec': 'elatec', 'IvreaLettore': 'ivrea', 'RFIDeasPcProx': 'rfideas',
    'PromagFL20': 'promag', 'PromagGP20': 'promag', 'PromagMF7': 'promag', 'PromagPCR300': 'promag', 'PromagER750': 'promag',
    'FeigRW': 'feig', 'FeigRWA': 'feig', 'FeigCPR': 'feig', 'FeigMAX': 'feig',
    'RogerPRT64MF': 'roger', 'RogerPRT64EM': 'roger', 'RogerPR80': 'roger',
    'TeratronikUCardEasy': 'teratronik', 'Glancetron1290': 'glancetron', 'IDTronicLF': 'idtronic',
}


def crc16(data, polynom, preset=0xFFFF):
    """Reflected CRC-16, least significant bit first."""
    crc = preset
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ polynom if crc & 1 else crc >> 1
    return crc


def xor(data):
    result = 0
    for byte in data:
        result ^= byte
    return result


class Link:
    """One byte stream to the host; receive(buffer) takes the complete requests off the front of
    what arrived and returns the rest."""

    def __init__(self, name, receive):
        self.name, self.receive, self.out, self.lock = name, receive, None, threading.Lock()

    def log(self, direction, data, note=''):
        print(f'{time.strftime("%H:%M:%S")} {self.name} {direction} {data.hex(" ")}  {data!r}' + (f'  ({note})' if note else ''), flush=True)

    def send(self, data, note=''):
        with self.lock:
            self.log('>>' if self.out else '!! not connected,', data, note)
            if self.out:
                self.out(data)

    def serve(self, read, write):
        self.out, buffer = write, b''
        try:
            while True:
                data = read()
                if not data:
                    break
                self.log('<<', data)
                buffer = self.receive(buffer + data)
        except OSError as error:
            print(f'{self.name} link closed: {error}', flush=True)
        self.out = None

    def pty(self, path):
        fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
        tty.setraw(fd)
        print(f'{self.name} on {path}', flush=True)
        self.start(lambda: self.serve(lambda: os.read(fd, 1024), lambda d: os.write(fd, d)))

    def listen(self, port):
        server = socket.create_server(('127.0.0.1', port))
        print(f'{self.name} listening on 127.0.0.1:{port}', flush=True)

        def accept():
            while True:
                connection, peer = server.accept()
                print(f'{self.name} connection from {peer}', flush=True)
                with connection:
                    self.serve(lambda: connection.recv(1024), connection.sendall)
        self.start(accept)

    def connect(self, port):
        print(f'{self.name} dialling 127.0.0.1:{port}', flush=True)

        def dial():
            while True:
                try:
                    with socket.create_connection(('127.0.0.1', port)) as connection:
                        print(f'{self.name} connected to 127.0.0.1:{port}', flush=True)
                        self.serve(lambda: connection.recv(1024), connection.sendall)
                except OSError:
                    pass
                time.sleep(1)
        self.start(dial)

    @staticmethod
    def start(target):
        threading.Thread(target=target, daemon=True).start()


class Field:
    """A transponder in a polled reader's field: there for `seconds` after it was presented."""

    def __init__(self, seconds=1.5):
        self.seconds, self.value, self.until, self.bad = seconds, None, 0.0, False

    def present(self, value, bad=False):
        self.value, self.bad, self.until = value, bad, time.time() + self.seconds

    def current(self):
        return self.value if time.time() < self.until else None


def main():
    state, device_id = json.load(open(sys.argv[1])), int(sys.argv[2])
    device = next(d for d in state['devices'] if d['databaseId'] == device_id)
    config = device.get('configurations', {})
    link = Link(device['name'], None)
    module = importlib.import_module(MODULES[device['model']])
    reader = module.Reader(link, device['model'], config)
    link.receive = reader.receive
    # A reader that opens its links itself (Promag ER750, IDTronic LF over LAN) has no default link.
    if getattr(reader, 'opens_links', False):
        reader.open()
    elif device['connectionType'] in ('COM', 'VCP'):
        link.pty(config['COM-Port'] + '.peer')
    else:
        link.listen(int(config['Port']))

    feed = sys.argv[sys.argv.index('--feed') + 1] if '--feed' in sys.argv else \
        config.get('COM-Port', '/tmp/jallabex-readers/' + device['name']) + '.feed'
    if not os.path.exists(feed):
        os.mkfifo(feed)
    print(f'{device["name"]}: {device["model"]} stand-in, reads from {feed}', flush=True)
    while True:
        with open(feed) as lines:
            for line in lines:
                words = line.split()
                if words:
                    reader.feed(words[-1], bad=words[0] == 'bad', word=words[0] if len(words) > 1 else None)


if __name__ == '__main__':
    main()
