"""Stand-in for the Roger EPSO2 terminals (models RogerPRT64MF, RogerPRT64EM, RogerPR80 on the
RS-485 bus; readers.py runs it). The host sends SOH 'S' <address, 2 digits> <command, 2 chars>
STX <data> ETX <check>; the terminal answers SOH 's' <address> <command> STX <data> ETX <check>,
check = XOR of all bytes before it | 0x20. Commands: E8 LED (30 off, 38 green, 34 red), A5 start
reading, E1 firmware ("<model> fv<version>"), A3 the read waiting since the last A3 ('R' and the
8-byte UID in hex, or the PIN digits; empty when none), B1 beeper, C1/D1/D5 output 1/2/3 (data: the
time in 125 ms steps). Requests with a wrong check are not answered.
Feed: a UID in hex ('00000000BC614E00' or shorter, zero-filled on the left), 'pin 1234';
'bad ...' answers the A3 that carries it with a wrong check.
"""
from readers import xor

SOH, STX, ETX = 0x01, 0x02, 0x03
LEDS = {0x30: 'LED off', 0x38: 'LED green', 0x34: 'LED red'}
OUTPUTS = {'B1': 'beeper', 'C1': 'output 1', 'D1': 'output 2', 'D5': 'output 3'}


class Reader:
    def __init__(self, link, model, config):
        self.link, self.model, self.read, self.bad = link, model[len('Roger'):], b'', False

    def feed(self, value, bad=False, word=None):
        self.read, self.bad = (value if word == 'pin' else 'R' + value.rjust(16, '0')).encode(), bad

    def receive(self, buffer):
        while ETX in buffer[:-1]:
            end = buffer.index(ETX) + 2
            request, buffer = buffer[:end], buffer[end:]
            if request[:2] != b'\x01S' or xor(request[:-1]) | 0x20 != request[-1]:
                print(f'{self.link.name}: request with a wrong check ignored', flush=True)
                continue
            address, command, data = request[2:4], request[4:6].decode(), request[7:-2]
            reply, spoil = b'', False
            if command == 'E1':
                reply, note = f'{self.model} fv1.08.2'.encode(), 'firmware'
            elif command == 'A3':
                reply, note, spoil, self.read = self.read, 'read ' + (self.read.decode() or 'none'), self.bad and bool(self.read), b''
            elif command == 'E8':
                note = LEDS.get(data[0], 'LED ' + data.hex())
            elif command in OUTPUTS:
                note = f'{OUTPUTS[command]} for {int(data) * 125} ms'
            else:
                note = {'A5': 'reading cards, PINs and inputs'}.get(command, 'command ' + command)
            frame = bytes([SOH]) + b's' + address + command.encode() + bytes([STX]) + reply + bytes([ETX])
            self.link.send(frame + bytes([(xor(frame) | 0x20) ^ (0x01 if spoil else 0)]), note + (', spoilt' if spoil else ''))
        return buffer
