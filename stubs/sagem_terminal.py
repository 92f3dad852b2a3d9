#!/usr/bin/env python3
"""Stand-in for the Sagem (Ingenico ML30) payment terminal on a serial line.

It opens a pseudo-terminal pair, prints the slave's name (the "serial port" for Sagem) on its first
line of output, and speaks the terminal's "SW" protocol on the master side:
  frame = 'S' 'W' 02 | N (4 bytes BE) | body (N bytes) | CRC-16/CCITT (init FFFF, poly 1021) of all before
  body  = command (2) | 00 01 00 01 | kind (01 request, 02 last response, 04 async) | length (4) | TLVs
  TLV   = tag (4) | length (4 BE) | value;  link layer: ACK 06 after each 1024 bytes, EOT 04 / CAN 18 at the end.
It answers GetTerminalState, GetTerminalProperties, GetDeviceDate and CancelTransaction, and runs
StartTransaction(H): state changes (waiting for card, card read, PIN; issuer country 246), an authorization request
through the PC (Framed HTTP request, whose reply it reads), both receipts and the final state built
from the request's type, amount(s) and archive id. It declines an amount above its offline limit (--limit, in cents) unless the
reply to the authorization request approves it ("00" in the reply's body); with --short-receipt the
merchant's receipt comes cut short (its last 3 bytes missing). Other commands get an empty OK response.
With --hot-card the card read is on the hot list: the terminal asks the PC its hot card
action (HotCardAction) instead, prints the answer ("hot card action accepted" or "refused") and declines.
Usage: sagem_terminal.py [--card-delay SECONDS] [--limit CENTS] [--hot-card] [--short-receipt]
"""
import argparse
import os
import select
import time
import tty

ACK, EOT, CAN = 0x06, 0x04, 0x18
REQUEST, RESPONSE_OK_LAST, RESPONSE_ASYNC_OK = 1, 2, 4
MAKE_TRANSACTION, RECEIPT, TIME, PROPERTIES, STATE, CANCEL, IDLE, FRAMED_HTTP = 0x05, 0x03, 0x09, 0x0E, 0x10, 0x12, 0x23, 0x26
HOT_CARD = 0x1B
TYPE_NAMES = {0: "OSTO", 1: "PALAUTUS", 2: "NOSTO", 3: "OSTO + NOSTO"}


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else crc << 1
            crc &= 0xFFFF
    return crc


def tlv(tag, value):
    if isinstance(value, int):
        value = value.to_bytes(4, "big", signed=True)
    elif isinstance(value, str):
        value = value.encode("latin-1")
    return tag.to_bytes(4, "big") + len(value).to_bytes(4, "big") + value


def frame(command, kind, tlvs=b""):
    body = command.to_bytes(2, "big") + b"\x00\x01\x00\x01" + bytes([kind]) + len(tlvs).to_bytes(4, "big") + tlvs
    head = b"SW\x02" + len(body).to_bytes(4, "big") + body
    return head + crc16(head).to_bytes(2, "big")


def parse_tlvs(data):
    """The values of each tag, in order (a tag can repeat)."""
    tags, pos = {}, 0
    while pos + 8 <= len(data):
        length = int.from_bytes(data[pos + 4:pos + 8], "big")
        tags.setdefault(data[pos + 3], []).append(data[pos + 8:pos + 8 + length])
        pos += 8 + length
    return tags


def receipt(kind, req, accepted):
    """The receipt as the terminal sends it: ASCII TLVs "TTTTLLLL" (tag and length in hex)."""
    amount = "%d,%02d EUR" % (req["amount"] // 100, req["amount"] % 100)
    lines = [("006C", "STAND-IN SHOP"), ("0005", "KORTTI"), ("0006", "VISA ************0119"),
             ("0007", "SUMMA"), ("0008", amount), ("0009", "ARKISTO"), ("000A", req["archive"]),
             ("000D", "PAN"), ("000E", "************0119"),
             ("0075", TYPE_NAMES.get(req["type"], "TAPAHTUMA %d" % req["type"]) + (" HYVÄKSYTTY" if accepted else " HYLÄTTY")),
             ("0062", str(kind))]
    text = "".join(t + "%04X" % len(v.encode("latin-1")) + v for t, v in lines)
    return tlv(0, text)


class Terminal:
    def __init__(self, fd, card_delay, limit, hot_card, short_receipt):
        self.fd, self.card_delay, self.limit = fd, card_delay, limit
        self.hot_card, self.short_receipt = hot_card, short_receipt
        self.inbuf = b""
        self.outq = []          # frames waiting to be sent
        self.sending = None     # [frame, position, deadline] of the frame on the line
        self.timers = []        # (time, action)
        self.txn = None         # the running transaction's request

    def send(self, data):
        self.outq.append(data)

    def after(self, delay, action):
        self.timers.append((time.time() + delay, action))

    # ---- link layer ----
    def pump_out(self):
        if self.sending is None and self.outq and not self.inbuf:
            self.sending = [self.outq.pop(0), 0, 0]
            self.write_chunk()
        elif self.sending is not None and time.time() > self.sending[2]:
            self.sending[1] = 0      # no EOT in time: send the frame again
            self.write_chunk()

    def write_chunk(self):
        data, pos, _ = self.sending
        os.write(self.fd, data[pos:pos + 1024])
        self.sending[1] = min(pos + 1024, len(data))
        self.sending[2] = time.time() + 3

    def link_byte(self, b):
        if self.sending is None:
            return
        if b == ACK and self.sending[1] < len(self.sending[0]):
            self.write_chunk()
        elif b == EOT or b == CAN:
            if b == CAN:
                self.outq.insert(0, self.sending[0])
            self.sending = None

    def read_input(self, data):
        self.inbuf += data
        while self.inbuf:
            if self.inbuf[0] in (ACK, EOT, CAN):
                self.link_byte(self.inbuf[0])
                self.inbuf = self.inbuf[1:]
                continue
            if not self.inbuf.startswith(b"SW\x02"[:len(self.inbuf)]):
                self.inbuf = self.inbuf[1:]
                continue
            if len(self.inbuf) < 7:
                return
            total = 9 + int.from_bytes(self.inbuf[3:7], "big")
            if len(self.inbuf) < total:
                if len(self.inbuf) % 1024 == 0:
                    os.write(self.fd, bytes([ACK]))
                return
            data, self.inbuf = self.inbuf[:total], self.inbuf[total:]
            if crc16(data[:-2]) != int.from_bytes(data[-2:], "big"):
                os.write(self.fd, bytes([CAN]))
                continue
            os.write(self.fd, bytes([EOT]))
            body = data[7:-2]
            self.command(int.from_bytes(body[0:2], "big"), body[6], parse_tlvs(body[11:]))

    # ---- terminal ----
    def command(self, cmd, kind, tags):
        if cmd == STATE:
            self.send(frame(STATE, RESPONSE_OK_LAST, tlv(0, 5 if self.txn else 4)))
        elif cmd == PROPERTIES:
            self.send(frame(PROPERTIES, RESPONSE_OK_LAST, tlv(0, "0000000000STAND-IN01") + tlv(1, "1.00")
                            + tlv(2, "ML30") + tlv(3, "MID123") + tlv(4, "POS1") + tlv(5, "TID0001")
                            + tlv(6, "") + tlv(7, "") + tlv(8, "0110") + tlv(9, "7")))
        elif cmd == TIME:
            t = time.localtime()
            self.send(frame(TIME, RESPONSE_OK_LAST, b"".join(tlv(i, v) for i, v in enumerate(t[:6]))))
        elif cmd == MAKE_TRANSACTION and kind == REQUEST:
            self.start(tags)
        elif cmd == CANCEL:
            self.send(frame(CANCEL, RESPONSE_OK_LAST))
            if self.txn and not self.txn["online"]:
                self.timers = []
                self.state(0xF0, 1)
                self.finish()
        elif cmd == FRAMED_HTTP and kind == RESPONSE_OK_LAST and self.txn and 4 in tags:
            self.decide(tags[4][0])
        elif cmd == HOT_CARD and kind == RESPONSE_OK_LAST and self.txn and 3 in tags:
            print("hot card action " + ("refused" if int.from_bytes(tags[3][0], "big") else "accepted"), flush=True)
            self.state(0x80, 1)
            self.finish()
        elif kind == REQUEST:
            self.send(frame(cmd, RESPONSE_OK_LAST))

    def start(self, tags):
        # StartTransactionH sends one amount tag per account: amount (4 bytes) then the account (4).
        self.txn = {"type": int.from_bytes(tags.get(0, [b"\0" * 4])[0], "big"),
                    "amount": sum(int.from_bytes(v[:4], "big") for v in tags.get(1, [])),
                    "archive": tags.get(2, [b""])[0].decode("latin-1"), "online": False}
        self.state(0x00)                                     # waiting for the card
        self.after(self.card_delay, self.card_read)

    def card_read(self):
        self.state(0x40)                                     # card read
        if self.hot_card:
            self.send(frame(HOT_CARD, REQUEST, tlv(1, "OTA KORTTI TALTEEN") + tlv(2, "OTITTEKO KORTIN?")))
            return
        self.state(0x60)                                     # PIN entered
        self.txn["online"] = True
        request = "POST /authorize HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: %d\r\n\r\n" % len(self.txn["archive"])
        self.send(frame(FRAMED_HTTP, REQUEST, tlv(0, "127.0.0.1") + tlv(1, 443) + tlv(3, request + self.txn["archive"])))

    def decide(self, http_reply):
        body = http_reply.split(b"\r\n\r\n", 1)[-1].strip()
        accepted = body.startswith(b"00") or self.txn["amount"] <= self.limit
        for kind in (0, 1):                                  # merchant's and customer's receipt
            data = receipt(kind, self.txn, accepted)
            self.send(frame(RECEIPT, REQUEST, data[:-3] if kind == 0 and self.short_receipt else data))
        self.state(0x80, 0 if accepted else 1)
        self.finish()

    def state(self, state, result=0):
        t = self.txn
        tlvs = (tlv(0, t["type"]) + tlv(1, t["amount"]) + tlv(2, t["archive"]) + tlv(3, result) + tlv(4, 1)
                + tlv(5, "0000008000") + tlv(6, "E800") + tlv(7, state) + tlv(0x11, 246) + tlv(0x14, "EUR"))
        self.send(frame(MAKE_TRANSACTION, RESPONSE_OK_LAST if state in (0x80, 0xF0) else RESPONSE_ASYNC_OK, tlvs))

    def finish(self):
        self.txn = None
        self.send(frame(IDLE, RESPONSE_OK_LAST))

    def run(self):
        parent = os.getppid()
        while os.getppid() == parent:                        # ends with the program that started it
            now = time.time()
            for due in [t for t in self.timers if t[0] <= now]:
                self.timers.remove(due)
                due[1]()
            self.pump_out()
            ready, _, _ = select.select([self.fd], [], [], 0.02)
            if ready:
                try:
                    data = os.read(self.fd, 4096)
                except OSError:
                    data = b""                               # no one has the slave open yet
                if data:
                    self.read_input(data)
                else:
                    time.sleep(0.05)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--card-delay", type=float, default=1.0)
    parser.add_argument("--limit", type=int, default=50000)
    parser.add_argument("--hot-card", action="store_true")
    parser.add_argument("--short-receipt", action="store_true")
    args = parser.parse_args()
    master, slave = os.openpty()
    tty.setraw(master)
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    Terminal(master, args.card_delay, args.limit, args.hot_card, args.short_receipt).run()


if __name__ == "__main__":
    main()
