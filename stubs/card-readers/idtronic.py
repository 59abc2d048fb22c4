"""Stand-in for the IDTronic EVO-LF reader (model IDTronicLF; readers.py runs it).
  Serial: it answers the host's commands (text, no line end) with a line (CR LF): X resets it
      (answer: its start-up line "S") and starts continuous reading, S stops it ("S"), v gives its
      firmware, DG/DR/DN (LED green/red/off) are echoed, R<page> gives "T" and the page in hex,
      W<page><data> "W", anything else "?". While reading, each card goes out as "T" (HITAG 1,
      32 bits) and the UID in hex, CR LF; a card fed while reading is stopped waits.
  LAN ("Port", default 10001): the reader dials the device manager and sends each card as the UID
      in hex, CR LF; the host answers with the 12-digit output string (relay, beeper, LED colour
      in binary, LED time), which gets no answer.
Feed: '4E61BC00' (the host reads it little-endian); 'bad ...' sends it as transponder type 'Q'
(serial) or cut to 4 digits (LAN).
"""
import threading


class Reader:
    def __init__(self, link, model, config):
        self.link, self.config, self.reading, self.waiting = link, config, False, []
        self.opens_links = 'COM-Port' not in config

    def open(self):
        self.link.connect(int(self.config.get('Port', 10001)))

    def feed(self, value, bad=False, word=None):
        if self.opens_links:
            self.link.send((value[:4] if bad else value).encode() + b'\r\n', 'card' + (', cut' if bad else ''))
        else:
            self.waiting.append((b'Q' if bad else b'T') + value.encode() + b'\r\n')
            self.flush()

    def flush(self):
        while self.reading and self.waiting:
            self.link.send(self.waiting.pop(0), 'card')

    def receive(self, buffer):
        if self.opens_links:
            while len(buffer) >= 12:
                out, buffer = buffer[:12].decode(), buffer[12:]
                colours = {'010': 'green', '100': 'red'}
                print(f'{self.link.name}: relay {out[:3]}, beeper {out[3:6]}, LED {colours.get(out[6:9], out[6:9])} {out[9:]} (x100 ms)', flush=True)
            return buffer
        text = buffer.decode()
        for command in ('X', 'S', 'v', 'DG', 'DR', 'DN', 'R', 'W'):
            if text.startswith(command):
                break
        else:
            command = None
        if command in ('R', 'W') and len(text) < (3 if command == 'R' else 11):
            return buffer
        if command == 'X':
            self.link.send(b'S\r\n', 'reset, reading')
            self.reading = True
            threading.Timer(0.2, self.flush).start()
        elif command == 'S':
            self.reading = False
            self.link.send(b'S\r\n', 'stopped')
        elif command == 'v':
            self.link.send(b'EVO-LF 1.04\r\n', 'firmware')
        elif command in ('DG', 'DR', 'DN'):
            self.link.send(command.encode() + b'\r\n', {'DG': 'LED green', 'DR': 'LED red', 'DN': 'LED off'}[command])
        elif command == 'R':
            self.link.send(b'T00000000\r\n', 'page ' + text[1:3])
        elif command == 'W':
            self.link.send(b'W\r\n', 'page written')
        else:
            self.link.send(b'?\r\n', 'unknown')
        return b''
