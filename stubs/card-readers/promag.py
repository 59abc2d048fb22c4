"""Stand-in for the Promag readers (readers.py runs it):
  PromagFL20, PromagGP20, PromagMF7  send each card as STX, its hex UID, CR LF ETX (MF7's UID
      little-endian); FL20 also answers the host's STX <command> CR: V -> STX "A,<hw>,<fw>" CR,
      J<n> (output n: 1/2 green on/off, 3/4 red on/off, 5/6 one/three beeps) -> STX "A" CR.
  PromagPCR300  sends STX, hex UID (little-endian), CR LF; answers the one-letter commands
      N -> STX name CR, V -> STX version digits CR; B and A are its one and three beeps.
  PromagER750  dials the device manager's event port ("Event-Port") and sends each card as a
      42-byte event (byte 5 the UID length, the UID from byte 6); takes the host's output
      commands on its own port ("Port"), one connection per batch: STX 4A <output digits> CR, or
      SOH addr cmd len data CRC-16 (0xA001, big-endian) for the relay (11: 0, seconds); answers
      ACK (06), or SOH addr ACK/NAK; answers the locator's UDP 127.0.0.1:23 FF 04 02 FB with its
      status (firmware in bytes 15-18 reversed, name in 19-53).
Feed: '00BC614E' (PCR300, MF7: '4E61BC00'); 'bad ...' sends the frame without its STX (ER750: a
UID length of 40, past the event's end).
"""
import socket, threading
from readers import Link, crc16

OUTPUTS = {0: 'LEDs off', 1: 'green on', 2: 'green off', 3: 'red on', 4: 'red off', 5: 'one beep', 6: 'three beeps',
           7: 'success', 8: 'error', 9: 'yellow'}
STX, ETX, SOH, CR, ACK, NAK = 0x02, 0x03, 0x01, 0x0D, 0x06, 0x15


class Reader:
    def __init__(self, link, model, config):
        self.link, self.model, self.config = link, model[len('Promag'):], config
        self.opens_links = self.model == 'ER750'

    def note(self, text):
        print(f'{self.link.name}: {text}', flush=True)

    def feed(self, value, bad=False, word=None):
        if self.model == 'ER750':
            uid = bytes.fromhex(value)
            event = bytes(5) + bytes([40 if bad else len(uid)]) + uid
            self.link.send(event + bytes(42 - len(event)), 'event' + (', UID length 40' if bad else ''))
            return
        end = b'\r\n' if self.model == 'PCR300' else b'\r\n\x03'
        self.link.send((b'' if bad else b'\x02') + value.encode() + end, 'card' + (', no STX' if bad else ''))

    def receive(self, buffer):
        if self.model == 'PCR300':
            for letter in buffer.decode():
                reply = {'N': 'PCR300', 'V': '0107'}.get(letter)
                if reply:
                    self.link.send(b'\x02' + reply.encode() + b'\r')
                else:
                    self.note({'B': 'one beep (granted)', 'A': 'three beeps (denied)', 'R': 'reset'}.get(letter, 'unknown ' + letter))
            return b''
        while b'\r' in buffer:
            line, buffer = buffer.split(b'\r', 1)
            command = line.lstrip(b'\x02').decode()
            if command == 'V':
                self.link.send(b'\x02A,2.1,1.07\r', 'version')
            elif command.startswith('J'):
                self.link.send(b'\x02A\r', OUTPUTS.get(int(command[1:]), command))
            else:
                self.link.send(b'\x02N\r', 'unknown command')
        return buffer

    # Promag ER750: events out on the device manager's port, commands in on its own, locator on UDP 23.
    def open(self):
        self.link.connect(int(self.config.get('Event-Port', 2168)))
        self.commands = Link(self.link.name + ' (commands)', self.command)
        self.commands.listen(int(self.config.get('Port', 2167)))
        threading.Thread(target=self.locator, daemon=True).start()

    def command(self, buffer):
        while buffer:
            if buffer[0] == STX:
                if CR not in buffer:
                    return buffer
                end = buffer.index(CR)
                frame, buffer = buffer[:end + 1], buffer[end + 1:]
                self.commands.send(bytes([ACK]), OUTPUTS.get(int(frame[2:-1] or b'-1'), 'output ' + frame[2:-1].decode()))
            elif buffer[0] == SOH:
                if len(buffer) < 4 or len(buffer) < 6 + buffer[3]:
                    return buffer
                frame, buffer = buffer[:6 + buffer[3]], buffer[6 + buffer[3]:]
                ok = crc16(frame[1:-2], 0xA001) == int.from_bytes(frame[-2:], 'big')
                what = f'relay {frame[5]} s' if frame[2] == 0x11 else f'command {frame[2]:02X}'
                self.commands.send(bytes([SOH, frame[1], ACK if ok else NAK]), what if ok else 'wrong CRC')
            else:
                buffer = buffer[1:]
        return buffer

    def locator(self):
        udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        udp.bind(('127.0.0.1', 23))
        while True:
            request, peer = udp.recvfrom(64)
            self.link.log('<< UDP', request)
            if request == b'\xff\x04\x02\xfb':
                name = b'ER750:' + self.link.name.encode()
                status = bytes([0xFF, 60, 0x02]) + bytes(12) + bytes([7, 3, 2, 1]) + name[:35].ljust(35, b'\0') + bytes(6)
                self.link.log('>> UDP', status, 'status')
                udp.sendto(status, peer)
