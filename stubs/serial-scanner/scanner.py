#!/usr/bin/env python3
"""Stand-in for the serial barcode scanners of 001_JallaBexDevice/src/Manager: the text-line
scanners (Honeywell MS7120, MS9520, MS9540, CodeBlue DP8210BGD, Yoko EP8280, Doorsecure BarMi),
the Honeywell command scanners (MS7580, MS7680, Voyager1250), Newland FR40/HR52/CM60 (also the
HP Engage models), Zebra DS2208/SE4720 and Datalogic Magellan1500. It is no scanner: it sits on
the peer end of a socat pty pair, sends each label written to its scan FIFO the way the scanner
does (the line as written, then the configured line ending) and answers the host's commands in
the protocol given by --protocol, from the command and its own settings:
  line      none (text-line scanners send only labels)
  hhp       Honeywell menu command SYN 'M' CR <tag><subtag>[data][,<subtag>..][;..] <storage>:
            each parameter comes back with its data (REVINF: revision lines) and ACK, then storage
  newland   7E 01 "0000" <storage> <query> 3B 03: STX 01 "0000" <storage> <reply> 3B ETX
  zebra     SSI packets: with --ssi FLUSH_QUEUE gets CMD_ACK and REVISION_REQUEST its reply;
            without it (CDC mode) packets stay unanswered, as the host's probe expects
  magellan  0x69 (identification): SOH, then STX key value ETX per field, then EOT
Usage: scanner.py --port PTY --protocol P [--end CR|CRLF] [--scans FIFO] [--product NAME]
                  [--firmware V] [--serial N] [--ssi]
Feed:  echo ']C012345678' > FIFO   one label a line; "ssi:<text>" sends a Zebra DECODE_DATA packet
"""
import argparse, os, sys, threading

SYN, CR, ACK, ENQ, SOH, STX, ETX, EOT = 0x16, 0x0D, 0x06, 0x05, 0x01, 0x02, 0x03, 0x04

p = argparse.ArgumentParser()
p.add_argument('--port', required=True)
p.add_argument('--protocol', choices=['line', 'hhp', 'newland', 'zebra', 'magellan'], default='line')
p.add_argument('--end', choices=['CR', 'CRLF'], default='CR')
p.add_argument('--scans')
p.add_argument('--product', default='Scanner')
p.add_argument('--firmware', default='1.0')
p.add_argument('--serial', default='0001')
p.add_argument('--ssi', action='store_true')
args = p.parse_args()

fd = os.open(args.port, os.O_RDWR | os.O_NOCTTY)
end = b'\r\n' if args.end == 'CRLF' else b'\r'


def log(direction, data):
    print(f'{args.product} {direction} {data.hex(" ")}  {data!r}', flush=True)


def write(data):
    log('>>', data)
    os.write(fd, data)


def hhp_answer(body, queries):
    """Answers every parameter of every command: the query's data, or the setting echoed, then ACK."""
    commands = []
    for command in body.split(b';'):
        tag, parameters = command[:3], command[3:].split(b',')
        replies = [(tag if i == 0 else b'') + q[:3] + queries.get(tag + q[:3], q[3:]) + bytes([ACK])
                   for i, q in enumerate(parameters)]
        commands.append(b','.join(replies))
    return b';'.join(commands)


def checksum(packet):
    return (-sum(packet)) & 0xFFFF


def ssi(opcode, data=b''):
    packet = bytes([4 + len(data), opcode, 0x00, 0x00]) + data
    c = checksum(packet)
    return packet + bytes([c >> 8, c & 0xFF])


def answer(buffer):
    """Takes every complete command off the front of buffer and answers it; returns the rest."""
    while buffer:
        if args.protocol == 'hhp':
            start = buffer.find(bytes([SYN, ord('M'), CR]))
            stop = min([i for i in (buffer.find(b'.', start), buffer.find(b'!', start)) if i > start] or [-1])
            if start < 0 or stop < 0:
                return buffer
            body, storage, buffer = buffer[start + 3:stop], buffer[stop:stop + 1], buffer[stop + 1:]
            revision = (f'Product Name: {args.product}\r\nBoot Revision: BL-{args.firmware}\r\n'
                        f'Software Revision: {args.firmware}\r\nSerial Number: {args.serial}\r\n').encode()
            write(hhp_answer(body, {b'REVINF': revision}) + storage)
        elif args.protocol == 'newland':
            start, stop = buffer.find(b'\x7e\x010000'), buffer.find(bytes([ETX]))
            if start < 0 or stop < 0:
                return buffer
            frame, buffer = buffer[start + 1:stop], buffer[stop + 1:]
            header, body = frame[:6], frame[6:].rstrip(b';')
            queries = {b'QRYPDN': f'Product Name: {args.product}', b'QRYFWV': f'Firmware Version: {args.firmware}',
                       b'QRYHWV': 'Hardware Version: A', b'QRYPSN': f'Product Serial Number: {args.serial}'}
            write(bytes([STX]) + header + hhp_answer(body, {k: v.encode() for k, v in queries.items()}) + b';' + bytes([ETX]))
        elif args.protocol == 'zebra':
            if len(buffer) < 2 or len(buffer) < buffer[0] + 2:
                return buffer
            packet, buffer = buffer[:buffer[0] + 2], buffer[buffer[0] + 2:]
            if not args.ssi or checksum(packet[:-2]) != int.from_bytes(packet[-2:], 'big'):
                continue
            if packet[1] == 0xD2:  # FLUSH_QUEUE
                write(ssi(0xD0))
            elif packet[1] == 0xA3:  # REVISION_REQUEST
                write(ssi(0xA4, f'{args.firmware} N {args.product}'.encode()))
        elif args.protocol == 'magellan':
            command, buffer = buffer[0], buffer[1:]
            if command == 0x69:
                fields = {'M': args.product, 'S': args.serial, 'A': args.firmware, 'B': 'BL-' + args.firmware}
                write(bytes([SOH]) + b''.join(bytes([STX]) + (k + v).encode() + bytes([ETX]) for k, v in fields.items()) + bytes([EOT]))
        else:
            return b''
    return buffer


def receive():
    buffer = b''
    while True:
        data = os.read(fd, 1024)
        if not data:
            return
        log('<<', data)
        buffer = answer(buffer + data)


if args.scans and not os.path.exists(args.scans):
    os.mkfifo(args.scans)
threading.Thread(target=receive, daemon=True).start()
print(f'{args.product}: {args.protocol} scanner on {args.port}, scans from {args.scans}', flush=True)
while args.scans:
    with open(args.scans, 'rb') as scans:
        for line in scans:
            label = line.rstrip(b'\r\n')
            write(ssi(0xF3, b'\x03' + label[4:]) if label.startswith(b'ssi:') else label + end)
threading.Event().wait()
