/*
 * Parses a transaction result message out of the data that the base class AddData joins from
 * framed segments, with STX, ETB, ETX and LRC already stripped. Fixed-width fields are read at
 * cumulative offsets through the base string, number and date helpers. A variable tail starting at
 * offset 143 holds the payer receipt text, an optional 0x1E separator and then the payee receipt
 * text. IsFirstResultMessage checks a raw framed buffer for STX and this message's ID.
 * VerifyMessageContent rejects a finished message whose ID differs.
 */
using System;
using System.Text;

namespace Maestro.CashRegister.PointProtocol.PointProtocol
{
  /// <summary>
  /// InternalData starts at the message ID, so offset 0 is the ID byte and every field offset below
  /// counts from there rather than from STX.
  /// </summary>
  internal class TransactionResultExMessage : TransactionMessage
  {
    #region Internal enumerations

    /// <summary>
    /// Each member's value is the ASCII byte stored in the message, so the getters cast the raw
    /// byte directly; a byte with no matching member still casts, to an unnamed value, without an
    /// exception.
    /// </summary>
    internal enum PaymentMethodType : byte
    {
      BankCard = (byte)'1',
      BanksCredit = (byte)'2',
      CreditCard = (byte)'3'
    }

    internal enum IssuerType : byte
    {
      BankCard = (byte)'A',
      CreditCard = (byte)'B',
      VisaElectron = (byte)'Q',
      DebitCard = (byte)'D',
      AMEX = (byte)'I',
      Diners = (byte)'J',
      NRAH = (byte)'E',
      Tiliraha = (byte)'M',
      Foreign = (byte)'U'
    }

    internal enum TransactionUsageTypes : byte
    {
      ChipAndPin = (byte)'0',
      MagneticStripe = (byte)'1',
      ManuallyKeyed = (byte)'2',
      ChipWithPINBypass = (byte)'3',
      ChipNoCVM = (byte)'4',
      NFC = (byte)'5'
    }

    internal enum PrintPayeeReceiptType : byte
    {
      No = (byte)'0',
      Yes = (byte)'1',
      YesAndCheckIdentity = (byte)'3',
      YesCashback = (byte)'4'
    }

    #endregion

    #region Private offsets & sizes

    /// <summary>
    /// Each offset is the previous offset plus its size, so changing one size shifts every later
    /// field and the start of the receipt text; the trailing numbers give the resulting offsets.
    /// </summary>
    private const int TransactionTypeOffset = MessageIDOffset + MessageIDSize;
    private const int TransactionTypeSize = 1;

    private const int PaymentMethodOffset = TransactionTypeOffset + TransactionTypeSize; // 2
    private const int PaymentMethodSize = 1;

    private const int CardTypeOffset = PaymentMethodOffset + PaymentMethodSize; // 3
    private const int CardTypeSize = 1;

    private const int TransactionUsageOffset = CardTypeOffset + CardTypeSize; // 4
    private const int TransactionUsageSize = 1;

    private const int SettlementIDOffset = TransactionUsageOffset + TransactionUsageSize; // 5
    private const int SettlementIDSize = 2;

    private const int CardNumberOffset = SettlementIDOffset + SettlementIDSize; // 7
    private const int CardNumberSize = 19;

    private const int ApplicationIdOffset = CardNumberOffset + CardNumberSize; // 26
    private const int ApplicationIdSize = 32;

    private const int TransactionCertificateOffset = ApplicationIdOffset + ApplicationIdSize; // 58
    private const int TransactionCertificateSize = 16;

    private const int TerminalVerificationResultOffset = TransactionCertificateOffset + TransactionCertificateSize; // 74
    private const int TerminalVerificationResultSize = 10;

    private const int TransactionStatusIndicatorOffset = TerminalVerificationResultOffset + TerminalVerificationResultSize; // 84
    private const int TransactionStatusIndicatorSize = 4;

    private const int TransactionIDOffset = TransactionStatusIndicatorOffset + TransactionStatusIndicatorSize; // 88
    private const int TransactionIDSize = 5;

    private const int FilingCodeOffset = TransactionIDOffset + TransactionIDSize; // 93
    private const int FilingCodeSize = 12;

    private const int TimeStampOffset = FilingCodeOffset + FilingCodeSize; // 105
    private const int TimeStampSize = 12;

    private const int AmountOffset = TimeStampOffset + TimeStampSize; // 117
    private const int AmountSize = 12;

    private const int CurrencyOffset = AmountOffset + AmountSize; // 129
    private const int CurrencySize = 3;

    private const int ReaderSerialNumberOffset = CurrencyOffset + CurrencySize; // 132
    private const int ReaderSerialNumberSize = 9;

    private const int PrintPayeeReceiptOffset = ReaderSerialNumberOffset + ReaderSerialNumberSize; // 141
    private const int PrintPayeeReceiptSize = 1;

    private const int RFUOffset = PrintPayeeReceiptOffset + PrintPayeeReceiptSize; // 142
    private const int RFUSize = 1;

    /// <summary>
    /// The receipt text has no fixed size; its length comes from the buffer length and the position
    /// of ReceiptTerminator.
    /// </summary>
    private const int PayersReceiptTextOffset = RFUOffset + RFUSize; // 143

    #endregion

    #region Constants

    /// <summary>
    /// Byte that separates the payer receipt text from the payee receipt text.
    /// </summary>
    private const byte ReceiptTerminator = 0x1E;

    /// <summary>
    /// Caps the terminator scan; 143 + 361 = 504, which is the buffer length at which
    /// PayersReceiptTextSize switches from the remaining length to this cap.
    /// </summary>
    private const int ReceiptMaxSize = 361;

    /// <summary>
    /// Compared both with MessageID after the last segment and with byte 1 of a raw framed buffer
    /// in IsFirstResultMessage.
    /// </summary>
    private const string TransactionResultExMessageId = "5";

    #endregion

    /// <summary>
    /// InternalData stays null until AddData runs, so every field getter and setter throws before
    /// the first segment has been added.
    /// </summary>
    internal TransactionResultExMessage()
    {
    }

    /// <summary>
    /// Gets or sets the transaction type of the message
    /// </summary>
    internal TransactionMessage.TransactionType Type
    {
      get
      {
        return (TransactionMessage.TransactionType)this.InternalData[TransactionTypeOffset];
      }
      set
      {
        this.InsertData(new byte[] { (byte)value }, TransactionTypeOffset, TransactionTypeSize);
      }
    }

    /// <summary>
    /// Gets or sets the payment method type of the message
    /// </summary>
    internal PaymentMethodType PaymentMethod
    {
      get
      {
        return (PaymentMethodType)this.InternalData[PaymentMethodOffset];
      }
      set
      {
        this.InsertData(new byte[] { (byte)value }, PaymentMethodOffset, PaymentMethodSize);
      }
    }

    internal IssuerType CardType
    {
      get
      {
        return (IssuerType)this.InternalData[CardTypeOffset];
      }
      set
      {
        this.InsertData(new byte[] { (byte)value }, CardTypeOffset, CardTypeSize);
      }
    }

    internal TransactionUsageTypes TransactionUsage
    {
      get
      {
        return (TransactionUsageTypes)this.InternalData[TransactionUsageOffset];
      }
      set
      {
        this.InsertData(new byte[] { (byte)value }, TransactionUsageOffset, TransactionUsageSize);
      }
    }

    /// <summary>
    /// String getters trim trailing spaces. Setters pad with spaces and throw ArgumentException on
    /// null or on text longer than the field, for example more than 2 characters here.
    /// </summary>
    internal string SettlementID
    {
      get
      {
        return this.GetString(SettlementIDOffset, SettlementIDSize);
      }
      set
      {
        this.InsertString(value, SettlementIDOffset, SettlementIDSize);
      }
    }

    internal string CardNumber
    {
      get
      {
        return this.GetString(CardNumberOffset, CardNumberSize);
      }
      set
      {
        this.InsertString(value, CardNumberOffset, CardNumberSize);
      }
    }

    internal string ApplicationId
    {
      get
      {
        return this.GetString(ApplicationIdOffset, ApplicationIdSize);
      }
      set
      {
        this.InsertString(value, ApplicationIdOffset, ApplicationIdSize);
      }
    }

    internal string TransactionCertificate
    {
      get
      {
        return this.GetString(TransactionCertificateOffset, TransactionCertificateSize);
      }
      set
      {
        this.InsertString(value, TransactionCertificateOffset, TransactionCertificateSize);
      }
    }

    internal string TerminalVerificationResult
    {
      get
      {
        return this.GetString(TerminalVerificationResultOffset, TerminalVerificationResultSize);
      }
      set
      {
        this.InsertString(value, TerminalVerificationResultOffset, TerminalVerificationResultSize);
      }
    }

    internal string TransactionStatusIndicator
    {
      get
      {
        return this.GetString(TransactionStatusIndicatorOffset, TransactionStatusIndicatorSize);
      }
      set
      {
        this.InsertString(value, TransactionStatusIndicatorOffset, TransactionStatusIndicatorSize);
      }
    }

    /// <summary>
    /// Five ASCII digits: "00042" reads as 42, and setting 42 writes "00042". A value above 99999
    /// makes the setter throw ArgumentException.
    /// </summary>
    internal uint TransactionID
    {
      get
      {
        return this.GetUInt(TransactionIDOffset, TransactionIDSize);
      }
      set
      {
        this.InsertUInt(value, TransactionIDOffset, TransactionIDSize);
      }
    }

    internal string FilingCode
    {
      get
      {
        return this.GetString(FilingCodeOffset, FilingCodeSize);
      }
      set
      {
        this.InsertString(value, FilingCodeOffset, FilingCodeSize);
      }
    }

    /// <summary>
    /// Returns null when the 12 characters do not parse as yyMMddHHmmss; setting null writes twelve
    /// '0' characters.
    /// </summary>
    internal DateTime? TimeStamp
    {
      get
      {
        return this.GetDateTime(TimeStampOffset, TimeStampSize);
      }
      set
      {
        this.InsertDateTime(value, TimeStampOffset, TimeStampSize);
      }
    }

    /// <summary>
    /// The setter left-pads with zeros to 12 digits, so 1250 is written as "000000001250".
    /// </summary>
    internal uint Amount
    {
      get
      {
        return this.GetUInt(AmountOffset, AmountSize);
      }
      set
      {
        this.InsertUInt(value, AmountOffset, AmountSize);
      }
    }

    internal string Currency
    {
      get
      {
        return this.GetString(CurrencyOffset, CurrencySize);
      }
      set
      {
        this.InsertString(value, CurrencyOffset, CurrencySize);
      }
    }

    internal string ReaderSerialNumber
    {
      get
      {
        return this.GetString(ReaderSerialNumberOffset, ReaderSerialNumberSize);
      }
      set
      {
        this.InsertString(value, ReaderSerialNumberOffset, ReaderSerialNumberSize);
      }
    }

    internal PrintPayeeReceiptType PrintPayeeReceipt
    {
      get
      {
        return (PrintPayeeReceiptType)this.InternalData[PrintPayeeReceiptOffset];
      }
      set
      {
        this.InsertData(new byte[] { (byte)value }, PrintPayeeReceiptOffset, PrintPayeeReceiptSize);
      }
    }

    /// <summary>
    /// The setter uses the payer size measured from the current buffer, so new text must fit the
    /// space the old text used and the buffer is not resized.
    /// </summary>
    internal string PayersReceiptText
    {
      get
      {
        return this.GetString(PayersReceiptTextOffset, this.PayersReceiptTextSize);
      }
      set
      {
        this.InsertString(value, PayersReceiptTextOffset, PayersReceiptTextSize);
      }
    }

    /// <summary>
    /// Everything after the separator up to the end of the buffer; with no separator the offset
    /// equals the buffer length and the text is empty.
    /// </summary>
    internal string PayeesReceiptText
    {
      get
      {
        return this.GetString(this.PayeesReceiptTextOffset, this.PayeesReceiptTextSize);
      }
      set
      {
        this.InsertString(value, PayeesReceiptTextOffset, PayeesReceiptTextSize);
      }
    }

    private string RFU
    {
      get
      {
        return this.GetString(RFUOffset, RFUSize);
      }
      set
      {
        this.InsertString(value, RFUOffset, RFUSize);
      }
    }

    /// <summary>
    /// Array.IndexOf returns an absolute index, so the offset is subtracted. With a 200-byte buffer
    /// the scan covers 57 bytes; a 0x1E at index 180 gives 37, and no 0x1E gives 57. The buffer
    /// must hold at least 143 bytes, otherwise the count is negative and Array.IndexOf throws.
    /// </summary>
    private int PayersReceiptTextSize
    {
      get
      {
        int payersDataMaxSize = 
          this.InternalData.Length < 504 
          ? this.InternalData.Length - PayersReceiptTextOffset
          : ReceiptMaxSize;

        // Only bytes 143 up to 143 + payersDataMaxSize are searched, so for a 600-byte buffer a
        // separator past index 503 is not found.
        int payersDataSize = Array.IndexOf(this.InternalData, ReceiptTerminator, PayersReceiptTextOffset, payersDataMaxSize);

        // Without a terminator, the payer text fills the scanned range.
        return payersDataSize < 0 ? payersDataMaxSize : payersDataSize - PayersReceiptTextOffset;
      }
    }

    /// <summary>
    /// Continuing the 200-byte example, the payer text ends at 180; that byte is 0x1E, so the payee
    /// text starts at 181.
    /// </summary>
    private int PayeesReceiptTextOffset
    {
      get
      {
        // The bounds check comes before the index, because with no terminator this offset can
        // equal InternalData.Length.
        int payeesReceiptTextOffset = PayersReceiptTextOffset + PayersReceiptTextSize;
        // Skips the 0x1E separator when present. If the payer text ends the buffer, there is none.
        if ( payeesReceiptTextOffset < this.InternalData.Length && this.InternalData[payeesReceiptTextOffset] == ReceiptTerminator )
        {
          payeesReceiptTextOffset += 1;
        }

        return payeesReceiptTextOffset;
      }
    }

    /// <summary>
    /// In the example this is 200 - 181 = 19 bytes. Each read recomputes both the offset and the
    /// payer size from the buffer.
    /// </summary>
    private int PayeesReceiptTextSize
    {
      get
      {
        return this.InternalData.Length - this.PayeesReceiptTextOffset;
      }
    }

    /// <summary>
    /// Works on a raw framed buffer, not on InternalData: byte 0 must be STX and byte 1 must be
    /// '5'. The LRC and ETX are not checked here, and buffers of 2 bytes or fewer return false.
    /// </summary>
    internal static bool IsFirstResultMessage(byte[] buffer)
    {
      if ( buffer.Length > 2 )
      {
        if ( buffer[0] == STX && TransactionResultExMessageId == UTF8Encoding.UTF8.GetString(buffer, 1, 1) )
        {
          return true;
        }
      }

      return false;
    }
    /// <summary>
    /// Verifies message content. Called once when all data bytes are received for a message
    /// </summary>
    protected override void VerifyMessageContent()
    {
      // AddData calls this only after the last segment, once InternalData already holds the joined
      // data, so a wrong ID throws ArgumentException while the received bytes stay in the buffer.
      if ( TransactionResultExMessageId != this.MessageID )
      {
        throw new ArgumentException();
      }
    }
  }
}
