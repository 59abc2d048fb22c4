"""Stand-in for the Elatec TWN readers (model Elatec; readers.py runs it), in the configured
"Protocol":
  Standard  the reader sends each card's UID as hex text and CR; the host answers 01 0D 0A
            (granted) or 00 0D 0A (denied).  Feed: '00BC614E'; 'bad XYZ' sends text that is no hex.
  Simple    the host polls (SearchTag 0500) and drives LEDs and beeper; every request is answered
            with its status byte and data, as hex text and CR ("Format" ASCII) or with a 16-bit
            little-endian length ("Format" Binary), with a CRC-16 (0x8408, little-endian) when
            "HasChecksum" is set. Feed: '00BC614E' puts that tag in the field for 1.5 s; 'bad ...'
            answers the next search with a wrong CRC (or, without CRC, a UID length past the data).
"""
from readers import Field, crc16

COMMANDS = {0x0411: 'LED on', 0x0412: 'LED off', 0x0414: 'LED blink', 0x0407: 'beep'}
COLORS = {1: 'red', 2: 'green', 4: 'yellow', 7: 'all'}


class Reader:
    def __init__(self, link, model, config):
        self.link, self.field = link, Field()
        self.simple = str(config.get('Protocol', 'Standard')).lower() == 'simple'
        self.binary = str(config.get('Format', 'ASCII')).lower() == 'binary'
        self.crc = str(config.get('HasChecksum', False)).lower() == 'true'

    def feed(self, value, bad=False, word=None):
        if self.simple:
            self.field.present(bytes.fromhex(value), bad)
        else:
            self.link.send(value.encode() + b'\r', 'card read' + (', no hex' if bad else ''))

    def receive(self, buffer):
        while True:
            if not self.simple:
                for verdict in (b'\x01\r\n', b'\x00\r\n'):
                    if buffer.startswith(verdict):
                        print(f'{self.link.name}: {"granted" if verdict[0] else "denied"}', flush=True)
                        buffer = buffer[3:]
                        break
                else:
                    return buffer
            elif self.binary:
                if len(buffer) < 2 or len(buffer) < 2 + int.from_bytes(buffer[:2], 'little'):
                    return buffer
                size = 2 + int.from_bytes(buffer[:2], 'little')
                request, buffer = buffer[2:size], buffer[size:]
                self.answer(request)
            else:
                if b'\r' not in buffer:
                    return buffer
                line, buffer = buffer.split(b'\r', 1)
                self.answer(bytes.fromhex(line.decode()))

    def answer(self, request):
        if self.crc:
            request, checksum = request[:-2], int.from_bytes(request[-2:], 'little')
            if crc16(request, 0x8408) != checksum:
                print(f'{self.link.name}: request with wrong CRC ignored', flush=True)
                return
        command, data, corrupt = int.from_bytes(request[:2], 'big'), request[2:], False
        if command == 0x0004:
            version = b'TWN3 Mifare USB V3.20'[:data[0]]
            reply, note = bytes([0, len(version)]) + version, 'version'
        elif command == 0x0500:
            uid = self.field.current()
            corrupt = uid is not None and self.field.bad
            if uid is None:
                reply, note = b'\x00\x00', 'no tag'
            else:
                length = 0x10 if corrupt and not self.crc else len(uid)
                reply, note = bytes([0, 1, 1, 0, length]) + uid, 'tag ' + uid.hex().upper()
        elif command in COMMANDS:
            reply, note = b'\x00', COMMANDS[command] + ' ' + (data.hex() if command == 0x0407 else f'{COLORS.get(data[0], data[0])} {data[1:].hex()}')
        else:
            reply, note = b'\x01', 'unknown command'
        if self.crc:
            checksum = crc16(reply, 0x8408) ^ (0xFFFF if corrupt else 0)
            reply += checksum.to_bytes(2, 'little')
        frame = len(reply).to_bytes(2, 'little') + reply if self.binary else reply.hex().upper().encode() + b'\r'
        self.link.send(frame, note + (', spoilt' if corrupt else ''))
