#!/usr/bin/env python3
"""Stand-in for the Discord client's IPC endpoint, which these machines lack.
Listens on the Unix socket where mono's NamedPipeClientStream looks for the
pipe discord-ipc-0, reads frames (opcode and length as little-endian int32,
then JSON), prints each one, and answers the handshake with a READY frame."""
import json
import os
import socket
import struct

PATH = "/tmp/CoreFxPipe_discord-ipc-0"


def read(conn, count):
    data = b""
    while len(data) < count:
        chunk = conn.recv(count - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


if os.path.exists(PATH):
    os.unlink(PATH)
server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
server.bind(PATH)
server.listen()
print(f"discord stand-in: listening on {PATH}", flush=True)
while True:
    conn, _ = server.accept()
    with conn:
        try:
            while True:
                opcode, length = struct.unpack("<ii", read(conn, 8))
                print(f"discord stand-in: opcode {opcode}: {read(conn, length).decode()}", flush=True)
                if opcode == 0:
                    ready = json.dumps({"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1}}).encode()
                    conn.sendall(struct.pack("<ii", 1, len(ready)) + ready)
        except ConnectionError:
            print("discord stand-in: client closed the pipe", flush=True)
