"""Stand-in for the Ivrea Lettore reader (model IvreaLettore, TCP; readers.py runs it): it sends
each transponder as 'T' + its hex number + CR and reads the host's answer P001 (taken) or P000
(not taken) and CR. Feed: '00BC614E'; 'bad 00BC614E' sends the number under a message type the
host does not know ('X').
"""


class Reader:
    def __init__(self, link, model, config):
        self.link = link

    def feed(self, value, bad=False, word=None):
        self.link.send((b'X' if bad else b'T') + value.encode() + b'\r', 'transponder' + (', unknown type' if bad else ''))

    def receive(self, buffer):
        while b'\r' in buffer:
            line, buffer = buffer.split(b'\r', 1)
            answer = {b'P001': 'taken', b'P000': 'not taken'}.get(line, 'unknown answer')
            print(f'{self.link.name}: {line.decode(errors="replace")} = {answer}', flush=True)
        return buffer
