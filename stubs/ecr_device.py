#!/usr/bin/env python3
"""Device stand-in for ECRService: a plain echo device, not the real cash-register device.

Listens on 127.0.0.1 at the port given on the command line (default 9001) and serves several
connections, each with several requests. For every request frame (0x01, 2-byte little-endian
length, payload, checksum) it writes ACK 0x06 and then a frame of the same form carrying the
request's payload, so the request's command byte comes back where DeviceManager checks it.
"""
import socket
import sys
import threading


def read_exact(conn, count):
    data = b""
    while len(data) < count:
        chunk = conn.recv(count - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def checksum(length_bytes, payload):
    # The same sum TcpDeviceClient checks: low byte XOR high byte of the sum of length and payload.
    total = sum(length_bytes) + sum(payload)
    return (total & 0xFF) ^ ((total >> 8) & 0xFF)


def serve(conn):
    with conn:
        while True:
            start = read_exact(conn, 1)
            if start is None:
                return
            if start != b"\x01":
                continue
            length_bytes = read_exact(conn, 2)
            if length_bytes is None:
                return
            payload = read_exact(conn, length_bytes[0] | (length_bytes[1] << 8))
            if payload is None or read_exact(conn, 1) is None:
                return
            conn.sendall(b"\x06\x01" + length_bytes + payload + bytes([checksum(length_bytes, payload)]))


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 9001
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen()
    print(f"ecr_device: listening on 127.0.0.1:{port}", flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
