"""Stand-in for the FEIG readers (readers.py runs it). Requests are [length][address][command]
[data][check], answers [length][address][command][status][data][check], with the request's
address (so it serves a reader on an RS-485 bus too):
  FeigRW   check = XOR of the frame. Multijob poll (01) is unknown to it (status 80); reads its
           EEPROM (62, byte 0 bit 0: sends serial numbers by itself), version (65: type 30, RW01),
           outputs (71: relay, beeper, red, green times). Sends each card unasked as a read
           serial number answer (11: transponder type 1, UID).
  FeigRWA  check = XOR. Multijob poll (01) starts a serial-number job, multijob state (02) gives
           its result (00 with 2 status bytes, type 1 and the UID, or 01 no transponder);
           version (65: type 30, RWA01), outputs (75).
  FeigCPR, FeigMAX  check = CRC-16 (0x8408, low byte first). Version (65: reader type 80 CPR.M02,
           or 100 MAX.50 with the Output2 command), reads and writes its 14-byte configuration
           blocks (80, 81) in a memory of its own (all zero at start: ISO host mode), inventory
           (B0 01: 01 no transponder, or one ISO 14443A record with the UID in 7 bytes), outputs
           (71, 72).
Feed: a UID in hex as the reader gives it (RW, RWA: '00BC614E'; CPR, MAX: '4E61BC00', as the host
reads it little-endian) stays in the field for 1.5 s (RW: sent once); 'bad ...' spoils the check
byte(s) of the frames that carry it.
"""
from readers import Field, crc16, xor


class Reader:
    def __init__(self, link, model, config):
        self.link, self.model, self.field = link, model[len('Feig'):], Field()
        self.crc = self.model in ('CPR', 'MAX')
        self.reader_type = 100 if self.model == 'MAX' else 80
        self.blocks, self.job, self.address = {}, None, 0xFF

    def frame(self, address, command, status, data=b'', spoil=False):
        body = bytes([0, address, command, status]) + data
        size = len(body) + (2 if self.crc else 1)
        body = bytes([size]) + body[1:]
        check = crc16(body, 0x8408).to_bytes(2, 'little') if self.crc else bytes([xor(body)])
        return body + (bytes(b ^ 0xFF for b in check) if spoil else check)

    def feed(self, value, bad=False, word=None):
        uid = bytes.fromhex(value)
        if self.model == 'RW':
            self.link.send(self.frame(self.address, 0x11, 0, bytes([1]) + uid, bad), 'transponder' + (', spoilt' if bad else ''))
        else:
            self.field.present(uid, bad)

    def receive(self, buffer):
        while buffer and len(buffer) >= buffer[0]:
            if buffer[0] < 4:
                buffer = buffer[1:]
                continue
            request, buffer = buffer[:buffer[0]], buffer[buffer[0]:]
            body, check = (request[:-2], request[-2:]) if self.crc else (request[:-1], request[-1:])
            good = check == (crc16(body, 0x8408).to_bytes(2, 'little') if self.crc else bytes([xor(body)]))
            self.address, command, data = body[1], body[2], body[3:]
            if not good:
                print(f'{self.link.name}: request with a wrong check ignored', flush=True)
                continue
            status, reply, note, spoil = self.answer(command, data)
            self.link.send(self.frame(self.address, command, status, reply, spoil), note + (', spoilt' if spoil else ''))
        return buffer

    def answer(self, command, data):
        uid = self.field.current()
        if command == 0x65:
            if self.crc:
                return 0, bytes([3, 4, 1, 0x5A, self.reader_type, 0, 0x18]), 'version', False
            return 0, bytes([2, 10, 0x80, 30, 3]), 'version', False
        if command == 0x01:
            if self.model == 'RW':
                return 0x80, b'', 'multijob poll unknown', False
            self.job = uid
            return 0, b'', 'multijob started', False
        if command == 0x02:
            if self.job is None:
                return 1, b'', 'no transponder', False
            return 0, b'\x00\x00\x01' + self.job, 'transponder ' + self.job.hex().upper(), self.field.bad
        if command == 0x62:
            return 0, bytes([0x01]) + bytes(15), 'EEPROM block', False
        if command == 0x80:
            return 0, self.blocks.get(data[0], bytes(14)), f'configuration block {data[0]:02X}', False
        if command == 0x81:
            self.blocks[data[0]] = data[1:15]
            return 0, b'', f'configuration block {data[0]:02X} written {data[1:15].hex()}', False
        if command == 0xB0 and data[:1] == b'\x01':
            if uid is None:
                return 1, b'', 'no transponder', False
            return 0, bytes([1, 4, 0]) + uid.rjust(7, b'\0'), 'inventory ' + uid.hex().upper(), self.field.bad
        if command in (0x71, 0x72, 0x75):
            return 0, b'', self.outputs(command, data), False
        return 0x80, b'', f'unknown command {command:02X}', False

    def outputs(self, command, data):
        if command == 0x72:
            kinds = {1: 'LED', 2: 'beeper', 4: 'relay'}
            records = [data[2 + 4 * i:6 + 4 * i] for i in range(data[1])]
            return 'outputs: ' + ', '.join(f'{kinds.get(r[0] >> 5, "?")} {r[0] & 15} state {r[1]} for {int.from_bytes(r[2:], "big")}' for r in records)
        if command == 0x71 and self.model == 'RW':
            times = [int.from_bytes(data[i:i + 2], 'big') for i in range(0, 8, 2)]
            return 'outputs (relay, beeper, red, green): ' + ', '.join(map(str, times))
        state = data[:2] if command == 0x75 else data[:4]
        relay = int.from_bytes(data[-2:], 'big')
        return f'outputs {state.hex()} relay {relay}'
