#!/usr/bin/env python3
"""Stand-in DHCP server: answers each DHCPDISCOVER on UDP port 67 with a DHCPOFFER sent from ADDRESS."""
import socket
import sys

COOKIE = bytes([99, 130, 83, 99])
address = sys.argv[1]
server_ip = socket.inet_aton(address)

listener = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
listener.bind(("0.0.0.0", 67))
sender = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sender.bind((address, 0))


def options(data):
    found, i = {}, 240
    while i < len(data) and data[i] != 255:
        if data[i] == 0:
            i += 1
            continue
        if i + 1 >= len(data):
            break
        found[data[i]] = data[i + 2:i + 2 + data[i + 1]]
        i += 2 + data[i + 1]
    return found


while True:
    data, source = listener.recvfrom(2048)
    if len(data) < 240 or data[0] != 1 or data[236:240] != COOKIE or options(data).get(53) != b"\x01":
        continue
    offered = server_ip[:3] + bytes([100])
    offer = bytearray(240)
    offer[0:4] = bytes([2, data[1], data[2], 0])
    offer[4:8] = data[4:8]  # xid
    offer[10:12] = data[10:12]  # flags
    offer[16:20] = offered  # yiaddr
    offer[20:24] = server_ip  # siaddr
    offer[28:44] = data[28:44]  # chaddr
    offer[236:240] = COOKIE
    offer += bytes([53, 1, 2, 54, 4]) + server_ip + bytes([255])
    sender.sendto(offer, source)
