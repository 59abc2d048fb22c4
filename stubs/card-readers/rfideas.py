"""Stand-in for the RFIDeas pcProx reader (model RFIDeasPcProx, serial or TCP; readers.py runs
it): it reads the host's commands (text, CR LF) and keeps its settings: "rfid:<var>?" answers
{value}, "rfid:<var>=<value>" sets it, rfid:dev.ver and rfid:dev.part answer its firmware and
part number. While rfid:cmd.echo is on it echoes each command first, while rfid:cmd.prompt is on
it ends each answer with the prompt line "RF IDeas>" (both on at power-up). rfid:out.led and
rfid:beep.now are the host's answer to a card (LED 2 green, 1 red, 3 idle yellow). Feed:
'12345678' sends the card number as a line; 'bad 12345678' sends the prompt line in its place.
"""


class Reader:
    def __init__(self, link, model, config):
        self.link = link
        self.settings = {'rfid:cmd.echo': 'True', 'rfid:cmd.prompt': 'True', 'rfid:out.led': '255', 'rfid:beep.now': '0'}

    def feed(self, value, bad=False, word=None):
        self.link.send(b'RF IDeas>\r\n' if bad else value.encode() + b'\r\n', 'prompt' if bad else 'card')

    def receive(self, buffer):
        while b'\r\n' in buffer:
            line, buffer = buffer.split(b'\r\n', 1)
            command = line.decode()
            reply = command + '\r\n' if self.settings['rfid:cmd.echo'] == 'True' else ''
            if command == 'rfid:dev.ver':
                reply += '4.12\r\n'
            elif command == 'rfid:dev.part':
                reply += 'RDR-6081AKU\r\n'
            elif command.endswith('?'):
                reply += '{' + self.settings.get(command[:-1], '') + '}\r\n'
            elif '=' in command:
                name, value = command.split('=', 1)
                self.settings[name] = value
                reply = command + '\r\n' if self.settings['rfid:cmd.echo'] == 'True' else ''
                print(f'{self.link.name}: {name} = {value}', flush=True)
            if self.settings['rfid:cmd.prompt'] == 'True':
                reply += 'RF IDeas>\r\n'
            if reply:
                self.link.send(reply.encode())
        return buffer
