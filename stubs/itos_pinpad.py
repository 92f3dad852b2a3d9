#!/usr/bin/env python3
"""Stand-in for the Itos MPED-400 PIN pad, reached over TCP (in place of its Bluetooth/serial link).

Usage: itos_pinpad.py PORT [--without TAG,...]   (0 takes a free port). It listens on 127.0.0.1, prints
the port on its first line of output, then one line for each text the pad displays ("DISPLAY <text>").
  request = 3E | CMD | 00 | LEN (2 bytes BE, counts SUB) | SUB | payload | XOR of all before
            (GetSystemInfo: 3E 01 00 00 00 XOR; RestartPad: LEN 0, then SUB, one byte, XOR)
  reply   = 3E | CMD | STATUS | LEN (2 bytes BE) | DATA | 0D
It answers from the request: system info, the clock, displayed texts, its inserted chip card (check,
power on with ATR, off), the same card's magnetic stripe (the track asked for), and gives an OK to the
other commands (the EMV kernel's with kernel code 0). The kernel keeps the tags set on it and the
card's own (CARD_TAGS, less those given with --without) and reads them back, binary or as hex text; a
tag it doesn't hold gets kernel code NO_DATA_FOUND. A bad checksum gets status INVALID_HEADER.
"""
import os
import socket
import struct
import sys
import time

SUCCESS, INVALID_PARAMETER, INVALID_HEADER = 0, 3, 20
ATR = bytes([0x3B, 0x60, 0x00, 0x00])
TRACKS = {0x00: b"%B4761739001010119^STAND-IN/CARD^25122011143800000000?",
          0x02: b";4761739001010119=25122011143804400000?",
          0x04: b";0119=?"}
NO_DATA_FOUND = 0x33
CARD_TAGS = {0x4F: "A0000000031010", 0x82: "1980", 0x5A: "4761739001010119", 0x5F24: "251231",
             0x9F10: "06010A03A00000", 0x9F17: "03", 0x9F26: "1122334455667788", 0x9F27: "80",
             0x9F36: "0001", 0x9F37: "12345678"}
tags = {}


def system_info():
    return (bytes([0x01, 4, 3, 2, 1]) + b"MPED-400 SIM".ljust(16, b"\0") + bytes(range(16))
            + struct.pack("<i", 40001234) + bytes([1, 0, 0, 2]))


def answer(cmd, sub, payload):
    """The status and data that the pad replies to one command."""
    code = (cmd << 8) | sub
    if cmd == 0x01:                                  # GetSystemInfo
        return SUCCESS, system_info()
    if code == 0x3601:                               # GetRTC
        t = time.localtime()
        return SUCCESS, bytes([t.tm_year % 100, t.tm_mon, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec])
    if code == 0x3501:                               # DisplayMessage
        print("DISPLAY " + payload.decode("latin-1"), flush=True)
        return SUCCESS, b""
    if code == 0x3302:                               # SCRICCPowerOn: the ATR
        return SUCCESS, ATR
    if code == 0x3403:                               # MSRGetCardData: the track asked for
        track = TRACKS.get(payload[0] if payload else 0x00)
        return (SUCCESS, track) if track else (INVALID_PARAMETER, b"")
    if code in (0x371A, 0x371B):                     # EMVSetData, binary or text (ending in 0)
        value = payload[2:] if sub == 0x1A else payload[2:].rstrip(b"\0")
        try:
            tags[payload[0] | payload[1] << 8] = value if sub == 0x1A else bytes.fromhex(value.decode("latin-1"))
        except ValueError:
            tags[payload[0] | payload[1] << 8] = value
        return SUCCESS, b"\x00\x00"
    if code in (0x371C, 0x371D):                     # EMVGetData, binary or as hex text
        value = tags.get(payload[0] | payload[1] << 8)
        if value is None:
            return SUCCESS, bytes([NO_DATA_FOUND, 0])
        return SUCCESS, b"\x00\x00" + (value if sub == 0x1C else value.hex().upper().encode("latin-1"))
    if cmd == 0x37:                                  # EMV kernel: kernel return code 0
        return SUCCESS, b"\x00\x00"
    return SUCCESS, b""                              # card present (SCR/MSR checks) and the rest


def serve(conn):
    buf = b""
    while True:
        data = conn.recv(4096)
        if not data:
            return
        buf += data
        while True:
            start = buf.find(b"\x3e")
            if start < 0 or len(buf) - start < 6:
                break
            buf = buf[start:]
            cmd, length = buf[1], (buf[3] << 8) | buf[4]
            if length == 0:
                size = 6 if cmd == 0x01 else 8          # GetSystemInfo, or RestartPad's SUB and byte
            else:
                size = 5 + length + 1
            if len(buf) < size:
                break
            msg, buf = buf[:size], buf[size:]
            xor = 0
            for b in msg[:-1]:
                xor ^= b
            sub = msg[5] if size > 6 else 0
            if xor != msg[-1]:
                status, reply = INVALID_HEADER, b""
            else:
                status, reply = answer(cmd, sub, msg[6:-1])
            conn.sendall(bytes([0x3E, cmd, status]) + struct.pack(">H", len(reply)) + reply + b"\x0d")


def main():
    without = sys.argv[sys.argv.index("--without") + 1].split(",") if "--without" in sys.argv else []
    tags.update({tag: bytes.fromhex(value) for tag, value in CARD_TAGS.items() if "%X" % tag not in without})
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0))
    server.listen(1)
    server.settimeout(0.5)
    print(server.getsockname()[1], flush=True)
    parent = os.getppid()
    while os.getppid() == parent:                    # ends with the program that started it
        try:
            conn, _ = server.accept()
        except socket.timeout:
            continue
        conn.settimeout(None)
        with conn:
            serve(conn)


if __name__ == "__main__":
    main()
