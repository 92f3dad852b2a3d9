#!/usr/bin/env python3
"""Stand-in for a Point payment terminal (a device) on a pseudo-terminal pair, for 010's serial protocol.

Usage: point_terminal.py PATH [--manual-auth PHONE] [--decline CODE] [--card-delay SECONDS]

PATH becomes a symlink to the terminal's tty; point PointSection's serialPortName at it. The terminal
answers ENQ with ACK, takes TransactionRequestEx2 ('Y') requests and answers with status frames ('2')
and a result ('5') computed from the request: type and amount echoed, a new transaction id and filing
code for purchases and refunds, kept for reversal and retrieve (id 0 = the last one), receipts
separated by 0x1E, frames of at most 256 bytes (ETB between segments). It does the abort handshake
('72' -> ACK, '721' or '720'). --manual-auth answers a purchase without an authorization code with
the suspended status 2003 and the phone number, and goes on when the request is resent with a code.
--decline ends purchases with that declined (9xxx) status. Python 3 standard library only.
"""
import argparse, datetime, os, select, signal, sys, tty

STX, ETX, ETB, ENQ, ACK, NAK, FS, RS = 0x02, 0x03, 0x17, 0x05, 0x06, 0x15, 0x1C, 0x1E


class Terminal:
    def __init__(self, fd, args):
        self.fd, self.args = fd, args
        self.buffer = b""
        self.transactions = {}   # transaction id -> result data, for reversal and retrieve
        self.last_id = 0
        self.suspended = None    # purchase waiting for the till's decision (manual authorization)

    def read_byte(self, timeout):
        if not self.buffer:
            ready, _, _ = select.select([self.fd], [], [], timeout)
            if not ready:
                return None
            self.buffer = os.read(self.fd, 1024)
        byte, self.buffer = self.buffer[0], self.buffer[1:]
        return byte

    def read_message(self, timeout=None):
        """Returns a control byte (int), the data of a frame (bytes), False for a bad LRC or None."""
        while True:
            byte = self.read_byte(timeout)
            if byte is None or byte in (ENQ, ACK, NAK):
                return byte
            if byte == STX:
                break
        data = b""
        while True:
            byte = self.read_byte(1.0)
            if byte is None:
                return None
            data += bytes([byte])
            if byte == ETX:
                break
        lrc = 0
        for b in data:
            lrc ^= b
        return data[:-1] if self.read_byte(1.0) == lrc else False

    def write(self, data):
        os.write(self.fd, data)

    def send_frame(self, data):
        """Sends data in frames of at most 256 bytes, each one after the till's ACK."""
        chunks = [data[i:i + 250] for i in range(0, len(data), 250)]
        for i, chunk in enumerate(chunks):
            body = chunk + (bytes([ETB]) if i < len(chunks) - 1 else b"") + bytes([ETX])
            lrc = 0
            for b in body:
                lrc ^= b
            frame = bytes([STX]) + body + bytes([lrc])
            for _ in range(3):
                self.write(frame)
                answer = self.read_message(5.0)
                if answer == ACK:
                    break
            else:
                return False
        return True

    def send_status(self, phase, code, extra=""):
        return self.send_frame(("2" + phase + code + extra.ljust(20)[:20] + "    " + "  ").encode("ascii"))

    def abort(self, aborted):
        self.write(bytes([ACK]))
        self.write(bytes([STX]) + (b"721" if aborted else b"720") + bytes([ETX, 0x37 if aborted else 0x36]))
        self.read_message(2.0)
        self.suspended = None

    def wait_card(self):
        """Waits for the card while watching for an abort; returns False if the till aborted."""
        deadline = datetime.datetime.now() + datetime.timedelta(seconds=self.args.card_delay)
        while True:
            left = (deadline - datetime.datetime.now()).total_seconds()
            if left <= 0:
                return True
            message = self.read_message(left)
            if message == b"72":
                self.abort(True)
                return False
            if message == ENQ:
                self.write(bytes([ACK]))

    def result(self, request, transaction_id, filing_code, now):
        kind, amount = chr(request[1]), int(request[2:14])
        names = {"0": "OSTO", "2": "PERUUTUS", "3": "HYVITYS"}
        receipt = "Kortti: VISA\n%s %d,%02d EUR\nTapahtuma %05d\nArkistointitunnus %s\n" % (
            names.get(kind, "TAPAHTUMA"), amount // 100, amount % 100, transaction_id, filing_code)
        fixed = ("5" + kind + "1" + "A" + "0" + "01" + "************1234".ljust(19) + "A0000000031010".ljust(32)
                 + "0" * 16 + "0" * 10 + "E800" + "%05d" % transaction_id + filing_code
                 + now.strftime("%y%m%d%H%M%S") + "%012d" % amount + "978" + "123456789" + "1" + " ")
        return (fixed + receipt + chr(RS) + receipt).encode("ascii")

    def transaction(self, request):
        kind = chr(request[1])
        code = request[34:41].split(bytes([FS]))[0]
        transaction_id = int(request[26:31])
        now = datetime.datetime.now()
        if kind == "0" and self.args.manual_auth and not code:
            self.suspended = request
            self.send_status("Q", "2003", self.args.manual_auth)
            return
        self.suspended = None
        if kind in "24":
            stored = self.transactions.get(transaction_id or self.last_id)
            if stored is None:
                self.send_status("R", "1008")
            elif kind == "4":
                self.send_frame(stored)
            else:
                self.send_frame(b"52" + stored[2:])
            return
        if not self.send_status("0", "0000") or not self.wait_card():
            return
        if kind == "0" and self.args.decline:
            self.send_status("R", self.args.decline)
            return
        self.send_status("8", "0000")
        self.last_id += 1
        data = self.result(request, self.last_id, now.strftime("%y%m%d") + "%06d" % self.last_id, now)
        self.transactions[self.last_id] = data
        self.send_frame(data)

    def run(self):
        while True:
            message = self.read_message()
            if message == ENQ:
                self.write(bytes([ACK]))
            elif message is False:
                self.write(bytes([NAK]))
            elif message == b"72":
                self.abort(self.suspended is not None)
            elif isinstance(message, bytes) and message[:1] == b"Y" and len(message) == 80:
                self.write(bytes([ACK]))
                self.transaction(message)
            elif isinstance(message, bytes):
                self.write(bytes([NAK]))


def main():
    parser = argparse.ArgumentParser(description="Point terminal stand-in on a pseudo-terminal pair")
    parser.add_argument("path")
    parser.add_argument("--manual-auth", metavar="PHONE")
    parser.add_argument("--decline", metavar="CODE")
    parser.add_argument("--card-delay", type=float, default=0.2)
    args = parser.parse_args()
    master, slave = os.openpty()
    tty.setraw(slave)  # the till's end stays open here too, so closing it there gives no EIO
    if os.path.lexists(args.path):
        os.remove(args.path)
    os.symlink(os.ttyname(slave), args.path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        print("ready", flush=True)
        Terminal(master, args).run()
    finally:
        os.remove(args.path)


if __name__ == "__main__":
    main()
