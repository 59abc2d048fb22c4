"""Stand-in for the Teratronik UCardEasy magnetic card reader (model TeratronikUCardEasy, serial or
TCP; readers.py runs it). The host's commands are SYN <text> CR LF: "ver" is answered with STX
"0,<name> v<version>#<build>" CR LF; "ok" (accept, also the relay command) and "err" (refuse)
drive the reader's lights and relay and get no answer. A swipe goes out as STX, one field per
track separated by 1C (status 99 and the track data with its sentinels and the XOR of the data
as the last byte, or status 20 for an empty track), CR LF.
Feed: the digits of a card ('12345678') as the configured "Track" (default 2); 'bad ...' spoils
the check byte.
"""
from readers import xor


class Reader:
    def __init__(self, link, model, config):
        self.link, self.track = link, int(config.get('Track', 2))

    def feed(self, value, bad=False, word=None):
        data = ('%' if self.track == 1 else ';') + value + '?'
        check = xor(data.encode()) ^ (0xFF if bad else 0)
        fields = [b'99' + data.encode() + bytes([check]) if t == self.track else b'20' for t in (1, 2, 3)]
        self.link.send(b'\x02' + b'\x1c'.join(fields) + b'\r\n', f'swipe, track {self.track}' + (', spoilt' if bad else ''))

    def receive(self, buffer):
        while b'\r\n' in buffer:
            line, buffer = buffer.split(b'\r\n', 1)
            command = line.lstrip(b'\x16').decode()
            if command == 'ver':
                self.link.send(b'\x020,UCE v1.2#45\r\n', 'version')
            else:
                print(f'{self.link.name}: ' + {'ok': 'accepted (green, relay)', 'err': 'refused (red)'}.get(command, 'unknown ' + command), flush=True)
        return buffer
