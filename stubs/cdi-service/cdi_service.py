#!/usr/bin/env python3
"""Stand-in for the PS-Tec CDI service ("GoD.CDI") that the device manager's CdiClient talks to on
127.0.0.1:8100: JSON objects back to back, each named by "CommandTypeName"
("CDI_Shared.DataObjects.<Type>"), a response naming its request in "RequestID".

It keeps the devices the client registers (AddDeviceRequest -> AddDeviceRequestResponse Success)
and answers DirectStartDeviceRequest (the relay) with Success for a registered device, else a
failure message. For a card at a device, a line "access IP PORT CARD" on stdin sends an
AccessRequest (CARD as the device reads it, hex); the AccessRequestResponse that comes back is
printed with its decision.
Usage: cdi_service.py [--port 8100]
"""
import argparse, json, socket, sys, threading, uuid

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8100)
args = parser.parse_args()
PREFIX = "CDI_Shared.DataObjects."
devices = set()
clients = []

def send(connection, caption, **fields):
    message = {"ID": str(uuid.uuid4()), "CommandTypeName": PREFIX + caption, **fields}
    connection.sendall(json.dumps(message).encode("utf-8"))
    print(">> " + json.dumps(message), flush=True)

def handle(connection, message):
    caption = message.get("CommandTypeName", "").replace(PREFIX, "")
    device = (message.get("DeviceIp"), message.get("DevicePort"))
    if caption == "AddDeviceRequest":
        devices.add(device)
        send(connection, "AddDeviceRequestResponse", RequestID=message["ID"], DeviceIp=device[0], DevicePort=device[1],
             Success=True, Message=f"Device {device[0]}:{device[1]} added")
    elif caption == "DirectStartDeviceRequest":
        known = device in devices
        if known:
            print(f"relay of {device[0]}:{device[1]} switched", flush=True)
        send(connection, "DirectStartDeviceRequestResponse", RequestID=message["ID"], DeviceIp=device[0], DevicePort=device[1],
             Success=known, Message="" if known else f"Device {device[0]}:{device[1]} is not registered")
    elif caption.endswith("Response"):
        print(f"{caption} for {device[0]}:{device[1]}: access {'granted' if message.get('AccessGranted') else 'denied'}"
              f", message {message.get('Message')!r}, credit {message.get('Credit')}", flush=True)

def serve(connection):
    decoder, pending = json.JSONDecoder(), ""
    while True:
        data = connection.recv(4096)
        if not data:
            break
        pending += data.decode("utf-8")
        while pending.strip():
            try:
                message, end = decoder.raw_decode(pending.lstrip())
            except ValueError:
                break
            pending = pending.lstrip()[end:]
            print("<< " + json.dumps(message), flush=True)
            handle(connection, message)
    clients.remove(connection)
    print("client disconnected", flush=True)

def operator():
    for line in sys.stdin:
        words = line.split()
        if len(words) == 4 and words[0] == "access":
            for connection in list(clients):
                send(connection, "AccessRequest", DeviceIp=words[1], DevicePort=int(words[2]), CardNumber=words[3])

server = socket.create_server(("127.0.0.1", args.port))
print(f"CDI service on 127.0.0.1:{args.port}", flush=True)
threading.Thread(target=operator, daemon=True).start()
while True:
    connection, peer = server.accept()
    print(f"client connected from {peer[0]}:{peer[1]}", flush=True)
    clients.append(connection)
    threading.Thread(target=serve, args=(connection,), daemon=True).start()
