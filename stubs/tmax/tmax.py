#!/usr/bin/env python3
"""Stand-in for a T-Max manager (the device manager's TMax.Manager): the tanning-bed controller bus
behind a serial line (a pty path).

Requests are 8 bytes. A data report "2A 00 00 <report> 00" + CRC-16 (0x1021, preset FFFF, big
endian) is answered with the 6 request bytes, 256 data bytes (one per controller address 1..256,
or the manager's versions) and their CRC: 8F B7 manager versions, 82 B0 device versions,
84 B1 status (0 off, 1 delay, 3 on, 4 dirty), 01 B0 device type (FF: no device), 05 B2 / 8D B5
time left in minutes / seconds. A command "C8 <cmd> ..." + additive checksum is answered with
06 00 06, or 15 00 15 when refused: C8 1E/2A <address> <minutes> <mode> <delay minutes> 00 starts
a session (a bed that is not off refuses it); with 0 minutes it stops the bed, which makes a dirty
bed off again. A session runs its delay, then its minutes, and leaves the bed dirty.
Usage: tmax.py --serial PATH [--controllers 1,2] [--minute SECONDS]   (--minute scales time)
"""
import argparse, os, time

parser = argparse.ArgumentParser()
parser.add_argument("--serial", required=True)
parser.add_argument("--controllers", default="1,2")
parser.add_argument("--minute", type=float, default=60)
args = parser.parse_args()
beds = {int(a): {"status": 0, "delay_end": 0, "end": 0} for a in args.controllers.split(",")}
fd = os.open(args.serial, os.O_RDWR | os.O_NOCTTY)


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def crc(data):
    result = 0xFFFF
    for b in data:
        result ^= b << 8
        for _ in range(8):
            result = ((result << 1) ^ 0x1021) if result & 0x8000 else result << 1
            result &= 0xFFFF
    return result.to_bytes(2, "big")


def status(bed):
    now = time.time()
    if bed["status"] in (1, 3):
        bed["status"] = 1 if now < bed["delay_end"] else 3 if now < bed["end"] else 4
    return bed["status"]


def report(kind):
    data = bytearray(256)
    if kind == b"\x8f\xb7":
        data[0:8] = (123).to_bytes(2, "little") + (245).to_bytes(2, "little") + (1).to_bytes(2, "little") + bytes(2)
        return data
    for address in range(1, 257):
        bed = beds.get(address)
        left = max(0, bed["end"] - time.time()) if bed else 0
        data[address - 1] = {b"\x82\xb0": 12 if bed else 0, b"\x84\xb1": status(bed) if bed else 0,
                             b"\x01\xb0": 3 if bed else 0xFF, b"\x05\xb2": min(255, int(left / args.minute)),
                             b"\x8d\xb5": int(left * 60 / args.minute) % 60}.get(kind, 0)
    return data


def command(request):
    if sum(request[:7]) & 0xFF != request[7]:
        return "checksum"
    if request[1] in (0x1E, 0x2A):
        bed, minutes, delay = beds.get(request[2]), request[3], request[5]
        if bed is None:
            return "no bed at %d" % request[2]
        if minutes == 0:
            bed["status"], bed["end"] = 0, 0
            log("bed %d stopped, now off" % request[2])
            return None
        if status(bed) != 0:
            return "bed %d is not off" % request[2]
        now = time.time()
        bed.update(status=1 if delay else 3, delay_end=now + delay * args.minute, end=now + (delay + minutes) * args.minute)
        log("bed %d: session of %d minutes after %d minutes delay (mode %d)" % (request[2], minutes, delay, request[4]))
    return None


def read(count):
    data = b""
    while len(data) < count:
        data += os.read(fd, count - len(data))
    return data


log("T-Max manager on %s, beds %s, a minute lasts %gs" % (args.serial, sorted(beds), args.minute))
last = None
while True:
    request = read(8)
    if request[0] == 0x2A:
        if crc(request[:6]) != request[6:]:
            log("<< %s: bad CRC, not answered" % request.hex(" "))
            continue
        answer = request[:6] + bytes(report(request[3:5]))
        os.write(fd, answer + crc(answer))
        seen = (request.hex(), answer[6:14].hex())
        if seen != last:
            log("<< %s >> %s ... (264 bytes)" % (request.hex(" "), answer[:14].hex(" ")))
        last = seen
    else:
        refused = command(request)
        os.write(fd, b"\x15\x00\x15" if refused else b"\x06\x00\x06")
        log("<< %s >> %s" % (request.hex(" "), "15 00 15 (%s)" % refused if refused else "06 00 06"))
