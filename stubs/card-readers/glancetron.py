"""Stand-in for the Glancetron JC1290 magnetic card reader (model Glancetron1290, serial;
readers.py runs it). It keeps its settings memory (addresses 3A00-3AFF, all zero at power-up):
ESC 1C <address hi lo> <length> reads, answered with the same five bytes and the data; ESC 1D
<address> <length> <data> writes, answered with ESC 1D <address> 00. A swipe goes out as the
track data with sentinels, then CR LF (the reader gives no sign of the host's decision).
Feed: the digits of track 2 ('12345678'), sent after a track 1 ('%B<digits>^JALLABEX?');
'bad ...' sends the track 1 alone.
"""


class Reader:
    def __init__(self, link, model, config):
        self.link, self.memory = link, bytearray(256)

    def feed(self, value, bad=False, word=None):
        swipe = f'%B{value}^JALLABEX?' + ('' if bad else f';{value}?')
        self.link.send(swipe.encode() + b'\r\n', 'swipe' + (', track 1 only' if bad else ''))

    def receive(self, buffer):
        while len(buffer) >= 5:
            if buffer[0] != 0x1B:
                buffer = buffer[1:]
                continue
            command, high, low, length = buffer[1:5]
            if command == 0x1C:
                buffer = buffer[5:]
                self.link.send(bytes([0x1B, command, high, low, length]) + self.memory[low:low + length], f'read {high:02X}{low:02X}')
            elif len(buffer) < 5 + length:
                return buffer
            else:
                self.memory[low:low + length], buffer = buffer[5:5 + length], buffer[5 + length:]
                self.link.send(bytes([0x1B, command, high, low, 0]), f'written {high:02X}{low:02X}: {self.memory[low:low + length].hex()}')
        return buffer
