#!/usr/bin/env python3
"""Stand-in for the EMVLumo agent: the host program that drives the payment terminal and that
LumoAPI (006) reaches over TCP on 127.0.0.1:1234. It is not the real agent; it speaks LumoAPI's
wire protocol (NUL-terminated UTF-8 XML messages under an <EMVLumo> root) and does the
terminal's work from the requests:

- keeps the properties LumoAPI sets and answers every Get and method call once;
- makes purchases, cashbacks, refunds and bonus transactions, keeps them with their archive ids
  and builds the receipts from the request's amount and type (the merchant receipt holds the
  lines KORTTI:, VARM:, KAYTTOTAPA:, TOSITE: dd.MM.yyyy HH:mm:ss (--receipt-time) and SELITE: that
  008 and 009 read);
- "reads" the payment card and the bonus card from the card data file given with --cards (read
  anew for each operation; a file without "bonus" means no bonus card is presented);
- declines the amount given with --decline-amount with a FailureInfo;
- asks RefundRequest when a refund's archive id is unknown and goes on by the answer;
- closes the batch with the totals of the transactions since the last close;
- raises the events in the order 008 waits for (receipts, TransactionFinished, one Idle state
  per operation, all in one message) and sends the keep-alive StatusUpdate 1000.

Run: python3 stubs/emvlumo_agent.py --cards cards.json [--decline-amount 666] [--card-time 0.3]
"""

import argparse
import datetime
import json
import os
import socket
import sys
import threading
import time
from xml.etree import ElementTree
from xml.sax.saxutils import escape

HOST, PORT = "127.0.0.1", 1234
NS = "http://www.cardservices.example/EMVLumo"  # 006 Constant.NameSpace
IDLE, PROCESSING = 4, 7
INT_PROPS = {"Amount", "AmountOther", "CardEntryMode", "TransactionResult", "TransactionType",
             "BonusTransactionType", "IssuerCountryCode", "TerminalState", "DisconnectTimeout"}
BOOL_PROPS = {"DebitPurchaseOnly", "CheckIdentity", "CheckReceiptSignature", "OnlineAvailable",
              "MerchantInformationOnReceipt", "TCPDisconnect", "MessagesInTransactionDialog"}
STR_PROPS = {"ArchiveID", "ReceiptCustomer", "ReceiptMerchant", "ReceiptTransmission",
             "TransactionReceiverAN", "PAN", "Track2Data", "ReceiptGeneral", "FailureInfo", "DeviceInfo"}
TYPE_NAMES = {0: "OSTO", 1: "HYVITYS", 2: "KÄTEISNOSTO", 3: "OSTO + KÄTEISNOSTO"}


def text(value):
    return escape(str(value), {"\r": "&#13;"})


def element(name, *children, **values):
    """<name><key>value</key>...</name>; children are ready-made elements."""
    inner = "".join("<%s>%s</%s>" % (k, text(v), k) for k, v in values.items())
    return "<%s>%s%s</%s>" % (name, inner, "".join(children), name)


def euros(cents):
    return ("%d,%02d EUR" % (abs(cents) // 100, abs(cents) % 100)).rjust(14)


class Agent:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Lock()
        self.props = {name: "0" for name in INT_PROPS}
        self.props.update({name: "False" for name in BOOL_PROPS})
        self.props.update({name: "" for name in STR_PROPS})
        self.props.update(OnlineAvailable="True", IssuerCountryCode="246", TerminalState=str(IDLE),
                          DeviceInfo="<DeviceInfo><Merchant>%s</Merchant><Terminal>%s</Terminal><POS>%s</POS></DeviceInfo>"
                          % (args.merchant, args.terminal, args.pos))
        self.transactions = []  # successful ones: dicts with archive, kind, amount, other, receipts
        self.closed = 0  # transactions before this index are in a closed batch
        self.sequence = 0
        self.busy = False
        self.cancelled = False
        self.answer = None
        self.answered = threading.Event()

    # ----- connection -------------------------------------------------------------------------
    def serve(self):
        server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind((HOST, PORT))
        server.listen(5)
        log("listening on %s:%d" % (HOST, PORT))
        while True:
            conn, _ = server.accept()
            threading.Thread(target=self.read, args=(Connection(conn, self.args.keepalive),), daemon=True).start()

    def read(self, conn):
        data = b""
        while True:
            try:
                chunk = conn.sock.recv(4096)
            except OSError:
                chunk = b""
            if not chunk:
                conn.close()
                return
            data += chunk
            while b"\0" in data:
                message, data = data.split(b"\0", 1)
                for call in ElementTree.fromstring(message.decode("utf-8")):
                    name = call.tag.split("}")[-1]
                    params = {c.tag.split("}")[-1]: (c.text or "") for c in call}
                    log("<- %s %s" % (name, " ".join("%s=%s" % kv for kv in params.items())))
                    if name == "Disconnect":
                        conn.close()
                        return
                    self.dispatch(conn, name, params)

    def dispatch(self, conn, name, params):
        method = getattr(self, "call_" + name, None)
        if method is not None:
            method(conn, params)
        elif name.startswith("Set") and name[3:] in self.props:
            self.props[name[3:]] = params.get("Value", "")
        elif name.startswith("Get") and name[3:] in self.props:
            conn.send(element(name, Result=self.props[name[3:]]))
        elif name == "RefundRequest":  # the operator's answer to our question
            self.answer = params
            self.answered.set()

    def reply(self, conn, name, result):
        conn.send(element(name, Result=result))

    def operation(self, conn, name, work, *args):
        """Replies True and runs the work on its own thread, or False when the terminal is busy."""
        with self.lock:
            if self.busy:
                self.props["FailureInfo"] = failure("99", "Maksupääte on varattu")
                self.reply(conn, name, "False")
                return
            self.busy, self.cancelled = True, False
        self.props["TerminalState"] = str(PROCESSING)
        self.reply(conn, name, "True")

        def run():
            try:
                events = work(conn, *args)
            finally:
                self.props["TerminalState"] = str(IDLE)
                self.busy = False
            conn.send(*(events + [element("TerminalStateChanged", TerminalState=IDLE)]))
        threading.Thread(target=run, daemon=True).start()

    # ----- payments ---------------------------------------------------------------------------
    def call_MakeTransaction(self, conn, params, name="MakeTransaction"):
        kind = int(params.get("TransactionType", self.props["TransactionType"]))
        amount = int(self.props["Amount"])
        if amount <= 0:
            self.props.update(TransactionResult="1", FailureInfo=failure("13", "Virheellinen summa"))
            self.reply(conn, name, "False")
            return
        self.operation(conn, name, self.payment, kind, amount)

    def call_StartTransaction(self, conn, params):
        self.call_MakeTransaction(conn, {}, "StartTransaction")

    def payment(self, conn, kind, amount):
        conn.send(element("TerminalStateChanged", TerminalState=PROCESSING))
        time.sleep(self.args.card_time)
        card = self.cards()["card"]
        other = int(self.props["AmountOther"]) if kind == 3 else 0
        if kind == 1 and not self.known(self.props["ArchiveID"]) and not self.ask_refund(conn):
            return self.decline("Hyvitystä ei hyväksytty")
        if self.cancelled:
            return self.decline("Tapahtuma keskeytetty")
        if kind != 1 and amount == self.args.decline_amount:
            return self.decline("Kortin myöntäjä hylkäsi tapahtuman", "05")
        lines = [("KORTTI:", card["name"]), ("", mask(card["pan"])),
                 ("KÄYTTÖTAPA:", card["usage"]), (TYPE_NAMES.get(kind, "OSTO"), euros(amount))]
        if other:
            lines.append(("KÄTEISNOSTO", euros(other)))
        self.props.update(PAN=mask(card["pan"]), CheckReceiptSignature="False", CheckIdentity="False")
        return self.approve(("CASHBACK" if kind == 3 else "REFUND" if kind == 1 else "PURCHASE"),
                            amount, other, lines, card.get("description", card["name"]))

    def call_ReadBonusInformation(self, conn, params):
        self.operation(conn, "ReadBonusInformation", self.read_bonus)

    def read_bonus(self, conn):
        # A card read starts a new operation: nothing of the previous transaction is reported.
        self.props.update(ArchiveID="", TransactionReceiverAN="", FailureInfo="", TransactionResult="0", PAN="")
        time.sleep(self.args.card_time)
        bonus = self.cards().get("bonus")
        if not bonus:
            return []  # no card presented: only Idle follows
        self.props["PAN"] = bonus["pan"]
        return [element("BonusInformationReaden", PAN=bonus["pan"], BonusType=bonus["type"],
                        SettlementInfo=bonus["settlement"], CustomerSegment=bonus["segment"],
                        Validity=bonus["validity"])]

    def call_CreateBonusTransaction(self, conn, params):
        self.operation(conn, "CreateBonusTransaction", self.bonus, params)

    def bonus(self, conn, params):
        refund = self.props["BonusTransactionType"] == "1"
        amount = int(params.get("BonusAmount") or 0)
        if not params.get("BonusPAN") or params.get("BonusType") not in ("1", "2", "3"):
            return self.decline("Bonuskorttia ei tunnistettu")
        if refund and not self.known(self.props["ArchiveID"]) and not self.ask_refund(conn):
            return self.decline("Hyvitystä ei hyväksytty")
        if not refund and amount == self.args.decline_amount:
            return self.decline("Bonustapahtuma hylätty", "05")
        lines = [("BONUSKORTTI:", mask(params["BonusPAN"])), ("VOIMASSA:", params.get("BonusValidity", "")),
                 ("BONUSHYVITYS" if refund else "BONUSOSTO", euros(amount))]
        return self.approve("BONUS REFUND" if refund else "BONUS", amount, 0, lines, "Bonus")

    def known(self, archive):
        return any(t["archive"] == archive for t in self.transactions)

    def ask_refund(self, conn):
        """Asks the till whether to refund without a matching archive id; waits for the answer."""
        self.answered.clear()
        conn.send(element("RefundRequest"))
        if not self.answered.wait(120):
            return False
        return self.answer.get("RefundAccepted", "").lower() == "true"

    def approve(self, kind, amount, other, lines, description):
        with self.lock:
            self.sequence += 1
            sequence = self.sequence
        now = datetime.datetime.now()
        archive = now.strftime("%y%m%d") + "%04d" % sequence
        receiver = "%s%06d" % (self.args.terminal, sequence)
        approval = "%06d" % ((sequence * 7919 + amount * 31) % 1000000)
        body = [("VARM:", approval), ("TOSITE:", now.strftime(self.args.receipt_time)),
                ("ARK.TUNNUS:", archive)]
        receipts = {}
        for receipt_type, title in ((1, "ASIAKKAAN KUITTI"), (0, "KAUPPIAAN KUITTI")):
            rows = [self.args.merchant_name, title] + ["%-12s%s" % row for row in lines + body]
            rows.append("%-12s%s" % ("SELITE:", description))
            receipts[receipt_type] = "\r\n".join(rows) + "\r\n"
        self.transactions.append(dict(archive=archive, kind=kind, amount=amount, other=other, receipts=receipts))
        self.props.update(TransactionResult="0", FailureInfo="", ArchiveID=archive, TransactionReceiverAN=receiver,
                          ReceiptCustomer=receipts[1], ReceiptMerchant=receipts[0], ReceiptGeneral="")
        return [element("PrintTransactionReceipt", ReceiptType=1, ReceiptData=receipts[1]),
                element("PrintTransactionReceipt", ReceiptType=0, ReceiptData=receipts[0]),
                element("TransactionFinished", StatusCode=0, Result=0, TransactionReceiverAN=receiver)]

    def decline(self, description, code="10"):
        self.props.update(TransactionResult="1", ArchiveID="", TransactionReceiverAN="",
                          FailureInfo=failure(code, description))
        return [element("TransactionFinished", StatusCode=0, Result=1, TransactionReceiverAN="")]

    def call_CancelTransaction(self, conn, params):
        self.cancelled = True
        self.reply(conn, "CancelTransaction", "True")

    def call_CancelReadBonusInformation(self, conn, params):
        self.reply(conn, "CancelReadBonusInformation", "True")

    def call_PrepareTransaction(self, conn, params):
        self.reply(conn, "PrepareTransaction", "True")

    def call_ReadMagStripe(self, conn, params):
        self.operation(conn, "ReadMagStripe", self.read_stripe)

    def read_stripe(self, conn):
        time.sleep(self.args.card_time)
        self.props["Track2Data"] = self.cards()["card"].get("track2", "")
        return [element("MgStripeRead", Track2=self.props["Track2Data"])]

    def call_CancelReadMagStripe(self, conn, params):
        self.reply(conn, "CancelReadMagStripe", "True")

    # ----- receipts and batch -----------------------------------------------------------------
    def call_GetTransactionReceipt(self, conn, params, name="GetTransactionReceipt"):
        last = self.transactions[-1] if self.transactions else None
        self.operation(conn, name, self.print_receipts, last) if last else \
            self.failed_utility(conn, name, "Ei edellistä tapahtumaa")

    def call_PrintPreviousReceipt(self, conn, params):
        self.call_GetTransactionReceipt(conn, params, "PrintPreviousReceipt")

    def print_receipts(self, conn, transaction):
        self.props.update(ReceiptMerchant=transaction["receipts"][0], ReceiptCustomer=transaction["receipts"][1])
        return [element("PrintTransactionReceipt", ReceiptType=0, ReceiptData=transaction["receipts"][0]),
                element("PrintTransactionReceipt", ReceiptType=1, ReceiptData=transaction["receipts"][1])]

    def failed_utility(self, conn, name, description):
        self.props.update(FailureInfo=failure("20", description), ReceiptMerchant="", ReceiptCustomer="")
        self.reply(conn, name, "False")
        conn.send(element("TerminalStateChanged", TerminalState=IDLE))

    def call_GetPreviousReceipts(self, conn, params):
        found = [t for t in self.transactions if t["archive"] == params.get("ArchiveID")]
        receipts = found[0]["receipts"] if found else {}
        self.reply(conn, "GetPreviousReceipts", receipts.get(0, "") + receipts.get(1, "") if params.get("GetReceiptInfo") == "True" else receipts.get(1, ""))

    def call_PrintMerchantInfo(self, conn, params):
        self.operation(conn, "PrintMerchantInfo", lambda c: [element(
            "PrintGenericReceipt", ReceiptData="%s\r\nKAUPPIAS: %s\r\nPÄÄTE: %s\r\n" % (self.args.merchant_name, self.args.merchant, self.args.terminal))])

    def call_SendTransactionsBatch(self, conn, params):
        self.operation(conn, "SendTransactionsBatch", self.close_batch)

    def close_batch(self, conn):
        batch = self.transactions[self.closed:]
        self.closed = len(self.transactions)
        rows = [self.args.merchant_name, "ERÄRAPORTTI", "PÄÄTE:      " + self.args.terminal,
                "AIKA:       " + datetime.datetime.now().strftime("%d.%m.%Y %H:%M:%S")]
        total = 0
        for kind, title, sign in (("PURCHASE", "OSTOT", 1), ("CASHBACK", "OSTO+NOSTO", 1), ("REFUND", "HYVITYKSET", -1),
                                  ("BONUS", "BONUSOSTOT", 1), ("BONUS REFUND", "BONUSHYVITYKSET", -1)):
            sums = [t["amount"] + t["other"] for t in batch if t["kind"] == kind]
            total += sign * sum(sums)
            rows.append("%-16s%3d KPL%s" % (title, len(sums), euros(sum(sums))))
        rows.append("%-16s%3d KPL%14s" % ("YHTEENSÄ", len(batch), ("-" if total < 0 else "") + euros(total).strip()))
        report = "\r\n".join(rows) + "\r\n"
        self.props.update(ReceiptTransmission=report, FailureInfo="")
        return [element("PrintTransmissionReceipt", ReceiptData=report)]

    def cards(self):
        with open(self.args.cards, encoding="utf-8") as f:
            return json.load(f)


def failure(code, description):
    return "<FailureInfo><Code>%s</Code><Description>%s</Description></FailureInfo>" % (code, text(description))


def mask(pan):
    return "*" * (len(pan) - 4) + pan[-4:]


class Connection:
    def __init__(self, sock, keepalive):
        self.sock, self.lock, self.open = sock, threading.Lock(), True
        threading.Thread(target=self.keep_alive, args=(keepalive,), daemon=True).start()

    def send(self, *children):
        message = '<EMVLumo xmlns="%s">%s</EMVLumo>\0' % (NS, "".join(children))
        for child in children:
            log("-> " + child[:160].replace("&#13;\n", "|"))
        with self.lock:
            if self.open:
                try:
                    self.sock.sendall(message.encode("utf-8"))
                except OSError:
                    pass

    def keep_alive(self, interval):
        while self.open:
            time.sleep(interval)
            if self.open:
                self.send(element("StatusUpdate", StatusCode=1000, StatusInfo="alive"))

    def close(self):
        with self.lock:
            if self.open:
                self.open = False
                try:
                    self.sock.shutdown(socket.SHUT_RDWR)
                except OSError:
                    pass
                self.sock.close()


def log(line):
    print(line, flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="EMVLumo agent stand-in on %s:%d" % (HOST, PORT))
    parser.add_argument("--cards", required=True, help="card data file (JSON: card, optional bonus)")
    parser.add_argument("--decline-amount", type=int, default=-1, help="amount in cents to decline")
    parser.add_argument("--card-time", type=float, default=0.3, help="seconds the card takes")
    parser.add_argument("--keepalive", type=float, default=30, help="seconds between StatusUpdate 1000")
    parser.add_argument("--receipt-time", default="%d.%m.%Y %H:%M:%S", help="strftime format of the receipt's TOSITE:")
    parser.add_argument("--merchant", default="123456789")
    parser.add_argument("--merchant-name", default="KAUPPA OY")
    parser.add_argument("--terminal", default="70001234")
    parser.add_argument("--pos", default="1")
    parser.add_argument("--stdin-lifetime", action="store_true", help="exit when standard input closes (tests)")
    arguments = parser.parse_args()
    if arguments.stdin_lifetime:
        threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
    Agent(arguments).serve()
