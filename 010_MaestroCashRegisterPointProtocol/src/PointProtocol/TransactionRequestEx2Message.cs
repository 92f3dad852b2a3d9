using System;
using System.Collections.Generic;
using System.Text;
namespace Maestro.CashRegister.PointProtocol.PointProtocol
{
  /// <summary>
  /// Transaction Request Message
  /// </summary>
  internal class TransactionRequestEx2Message : TransactionMessage
  {
    /// <summary>
    /// No/ Yes option value
    /// </summary>
    internal enum Enabled : byte
    {
      /// <summary>
      /// No option
      /// </summary>
      No = (byte)'0',

      /// <summary>
      /// Yes option
      /// </summary>
      Yes = (byte)'1'
    }

    /// <summary>
    /// Payment method 
    /// </summary>
    [Flags]
    internal enum PaymentMethodRestrictionFlags : uint
    {
      /// <summary>
      /// 0x00
      /// </summary>
      None = 0x00,

      /// <summary>
      /// 0x01
      /// </summary>
      Debit = 0x01,

      /// <summary>
      /// 0x02
      /// </summary>
      Credit = 0x02,

      /// <summary>
      /// 0x04
      /// </summary>
      LunchCard = 0x04,

      /// <summary>
      /// 0x08
      /// </summary>
      FleetCard = 0x08
    }

    /// <summary>
    /// Offset of the Transaction Type field in a Point message
    /// </summary>
    private const int TransactionTypeOffset = MessageIDOffset + MessageIDSize;

    /// <summary>
    /// Length of the Transaction Type field in a Point message
    /// </summary>
    private const int TransactionTypeSize = 1;

    /// <summary>
    /// Offset of the Amount field in a Point message
    /// </summary>
    private const int AmountOffset = TransactionTypeOffset + TransactionTypeSize;

    /// <summary>
    /// Length of the Amount field in a Point message
    /// </summary>
    private const int AmountSize = 12;

    /// <summary>
    /// Offset of the Cash-back Amount field in a Point message
    /// </summary>
    private const int CashBackAmountOffset = AmountOffset + AmountSize;

    /// <summary>
    /// Length of the Cash-back Amount field in a Point message
    /// </summary>
    private const int CashBackAmountSize = 12;

    /// <summary>
    /// Offset of the Transaction ID field in a Point message
    /// </summary>
    private const int TransactionIDOffset = CashBackAmountOffset + CashBackAmountSize;

    /// <summary>
    /// Length of the Transaction ID field in a Point message
    /// </summary>
    private const int TransactionIDSize = 5;

    /// <summary>
    /// Offset of the Force Authorization field in a Point message
    /// </summary>
    private const int ForceAuthorizationOffset = TransactionIDOffset + TransactionIDSize;

    /// <summary>
    /// Length of the Force Authorization field in a Point message
    /// </summary>
    private const int ForceAuthorizationSize = 1;

    /// <summary>
    /// Offset of the Manual Card Number Entry field in a Point message
    /// </summary>
    private const int HandleCardNumberManualOffset = ForceAuthorizationOffset + ForceAuthorizationSize;

    /// <summary>
    /// Length of the Manual Card Number Entry field in a Point message
    /// </summary>
    private const int HandleCardNumberManualSize = 1;

    /// <summary>
    /// Offset of the Bonus Card Number Entry field in a Point message
    /// </summary>
    private const int HandleBonusCardOffset = HandleCardNumberManualOffset + HandleCardNumberManualSize;

    /// <summary>
    /// Length of the Bonus Card Number Entry field in a Point message
    /// </summary>
    private const int HandleBonusCardSize = 1;

    /// <summary>
    /// Offset of the Authorization Code field in a Point message
    /// </summary>
    private const int AuthorizationCodeOffset = HandleBonusCardOffset + HandleBonusCardSize;

    /// <summary>
    /// Length of the Authorization Code field in a Point message
    /// </summary>
    private const int AuthorizationCodeSize = 7;

    /// <summary>
    /// Offset of the Timestamp field in a Point message
    /// </summary>
    private const int TimestampOffset = AuthorizationCodeOffset + AuthorizationCodeSize;

    /// <summary>
    /// Length of the Timestamp field in a Point message
    /// </summary>
    private const int TimestampSize = 12;

    /// <summary>
    /// Offset of the Serial No field in a Point message
    /// </summary>
    private const int SerialNoOffset = TimestampOffset + TimestampSize;

    /// <summary>
    /// Length of the Serial No field in a Point message
    /// </summary>
    private const int SerialNoSize = 9;

    /// <summary>
    /// Offset of the PaymentMethodRestriction field in a Point message
    /// </summary>
    private const int PaymentMethodRestrictionOffset = SerialNoOffset + SerialNoSize;

    /// <summary>
    /// Length of the PaymentMethodRestriction field in a Point message
    /// </summary>
    private const int PaymentMethodRestrictionSize = 1;

    /// <summary>
    /// Offset of the HandleCommission field in a Point message
    /// </summary>
    private const int HandleCommissionOffset = PaymentMethodRestrictionOffset + PaymentMethodRestrictionSize;

    /// <summary>
    /// Length of the HandleCommission field in a Point message
    /// </summary>
    private const int HandleCommissionSize = 1;

    /// <summary>
    /// Offset of the CheckDateOfBirth field in a Point message
    /// </summary>
    private const int CheckDateOfBirthOffset = HandleCommissionOffset + HandleCommissionSize;

    /// <summary>
    /// Length of the CheckDateOfBirth field in a Point message
    /// </summary>
    private const int CheckDateOfBirthSize = 1;

    /// <summary>
    /// Offset of the RFU flag set field in a Point message
    /// </summary>
    private const int RFUFlagsOffset = CheckDateOfBirthOffset + CheckDateOfBirthSize;

    /// <summary>
    /// Length of the RFU flag set field in a Point message
    /// </summary>
    private const int RFUFlagsSize = 1;

    /// <summary>
    /// Offset of the RFU field in a Point message
    /// </summary>
    private const int RFUOffset = RFUFlagsOffset + RFUFlagsSize;

    /// <summary>
    /// Length of the RFU field in a Point message
    /// </summary>
    private const int RFUSize = 1;

    /// <summary>
    /// Offset of the Currency field in a Point message
    /// </summary>
    private const int CurrencyOffset = RFUOffset + RFUSize;

    /// <summary>
    /// Length of the Currency field in a Point message
    /// </summary>
    private const int CurrencySize = 3;

    /// <summary>
    /// Offset of the AccountingDate field in a Point message
    /// </summary>
    private const int AccountingDateOffset = CurrencyOffset + CurrencySize;

    /// <summary>
    /// Length of the AccountingDate field in a Point message
    /// </summary>
    private const int AccountingDateSize = 6;

    /// <summary>
    /// Offset of the AccountingDateSequence field in a Point message
    /// </summary>
    private const int AccountingDateSequenceOffset = AccountingDateOffset + AccountingDateSize;

    /// <summary>
    /// Length of the AccountingDateSequence field in a Point message
    /// </summary>
    private const int AccountingDateSequenceSize = 1;

    /// <summary>
    /// Offset of the ECRNumber field in a Point message
    /// </summary>
    private const int ECRNumberOffset = AccountingDateSequenceOffset + AccountingDateSequenceSize;

    /// <summary>
    /// Length of the ECRNumber field in a Point message
    /// </summary>
    private const int ECRNumberSize = 3;

    /// <summary>
    /// The size of the Transaction request message.
    /// </summary>
    private const int TransactionRequestExSize = ECRNumberOffset + ECRNumberSize;

    /// <summary>
    /// FS character
    /// </summary>
    private const byte FS = 0x1C;

    /// <summary>
    /// String representation of MessageID of a TransactionRequestEx2 message
    /// </summary>
    private const string TransactionRequestEx2MessageID = "Y";

    /// <summary>
    /// Default currency code written by CreateMessageByType.
    /// </summary>
    private const uint CurrencyCodeEUR = 978;

    /// <summary>
    /// Cash Register sends ECR-number in the range 1-99
    /// </summary>
    private const uint ECRMinValue = 1;
    /// <summary>
    /// The range is not checked by the ECRNumber setter. Its 3-digit field accepts anything up to
    /// 999.
    /// </summary>
    private const uint ECRMaxValue = 99;

    /// <summary>
    /// Cash Register sends Authorization Code in the range 4-6 digits long
    /// </summary>
    private const int AuthorizationCodeMinLength = 4;
    /// <summary>
    /// Enforced by the AuthorizationCode setter. At most 6 characters leaves room for the FS
    /// terminator in the 7-byte field.
    /// </summary>
    private const int AuthorizationCodeMaxLength = 6;

    /// <summary>
    /// Auhorization code empty value. FS(x1C) being the first character, tells that we have an empty field.
    /// </summary>
    private static readonly byte[] AuthorizationCodeEmpty = { FS, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 };

    /// <summary>
    /// Private constructor to restrict creation of instances by new operator.
    /// CreateMessageByType should be used instead.
    /// </summary>
    private TransactionRequestEx2Message()
    {
    }

    /// <summary>
    /// Gets or sets the transaction type of the message
    /// </summary>
    internal TransactionMessage.TransactionType Type
    {
      get
      {
        // Returns the raw byte cast to the enum. A byte with no matching member is returned
        // without error.
        return (TransactionMessage.TransactionType)this.InternalData[TransactionTypeOffset];
      }

      set
      {
        // One byte is written directly, so the enum value must be the ASCII character itself.
        this.InsertData(new byte[] { (byte)value }, TransactionTypeOffset, TransactionTypeSize);
      }
    }

    /// <summary>
    /// Gets or sets the formatted (right justified) amount of the Transaction Request message
    /// </summary>
    internal ulong Amount
    {
      get
      {
        return this.GetUInt64(AmountOffset, AmountSize);
      }

      set
      {
        // 12-digit zero-padded field. Values of 10^12 or more throw.
        this.InsertUInt64(value, AmountOffset, AmountSize);
      }
    }

    /// <summary>
    /// Gets or sets the Cash-back Amount field of the Transaction Request message
    /// </summary>
    internal ulong CashBackAmount
    {
      get
      {
        return this.GetUInt64(TransactionRequestEx2Message.CashBackAmountOffset, TransactionRequestEx2Message.CashBackAmountSize);
      }

      set
      {
        this.InsertUInt64(value, TransactionRequestEx2Message.CashBackAmountOffset, TransactionRequestEx2Message.CashBackAmountSize);
      }
    }

    /// <summary>
    /// Gets or sets the formatted (right justified) Transaction ID of the Transaction request message
    /// </summary>
    internal uint TransactionID
    {
      get
      {
        return this.GetUInt(TransactionIDOffset, TransactionIDSize);
      }

      set
      {
        // 5-digit field, so values above 99999 throw.
        this.InsertUInt(value, TransactionIDOffset, TransactionIDSize);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether ECR requests to forcefully authorize transaction (using phone and agent).
    /// </summary>
    internal TransactionRequestEx2Message.Enabled ForceAuthorization
    {
      get
      {
        return (TransactionRequestEx2Message.Enabled)this.InternalData[ForceAuthorizationOffset];
      }

      set
      {
        this.InsertData(new byte[] { (byte)value }, ForceAuthorizationOffset, ForceAuthorizationSize);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether ECR handles entering card number manually
    /// </summary>
    internal TransactionRequestEx2Message.Enabled HandleCardNumberManual
    {
      get
      {
        return (TransactionRequestEx2Message.Enabled)this.InternalData[HandleCardNumberManualOffset];
      }

      set
      {
        this.InsertData(new byte[] { (byte)value }, HandleCardNumberManualOffset, HandleCardNumberManualSize);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether ECR handles bonus card number
    /// </summary>
    internal TransactionRequestEx2Message.Enabled HandleBonusCard
    {
      get
      {
        return (TransactionRequestEx2Message.Enabled)this.InternalData[HandleBonusCardOffset];
      }

      set
      {
        this.InsertData(new byte[] { (byte)value }, HandleBonusCardOffset, HandleBonusCardSize);
      }
    }

    /// <summary>
    /// Gets or sets the formatted (ASCII, left justified) Authorization Code of the TransactionRequest message
    /// </summary>
    internal string AuthorizationCode
    {
      get
      {
        // Requires an FS byte in the field. Without one, IndexOf returns -1 and Remove throws.
        string authorizationCode = Encoding.UTF8.GetString(this.InternalData, TransactionRequestEx2Message.AuthorizationCodeOffset, TransactionRequestEx2Message.AuthorizationCodeSize);
        
        var index = authorizationCode.IndexOf((char)FS);

        // Keeps only the text before FS. With the empty marker, FS is at index 0, so the result is
        // empty and null is returned.
        var cleanAuthorizationCode = authorizationCode.Remove(index, authorizationCode.Length - index);

        return cleanAuthorizationCode.Length != 0 ? cleanAuthorizationCode : null;
      }

      set
      {
        byte[] authorizationCodeBytes = null;

        // Null is encoded as FS followed by zero filler, which the getter reads back as null.
        if ( value == null )
        {
          authorizationCodeBytes = TransactionRequestEx2Message.AuthorizationCodeEmpty;
        }
        else
        {
          int codeLength = value.Length;

          if ( codeLength < AuthorizationCodeMinLength || codeLength > AuthorizationCodeMaxLength )
          {
            throw new ArgumentException();
          }

          // The code is zero-padded to 7 bytes, then FS overwrites the byte just after it. For
          // example, "1234" becomes "1234", FS, "00".
          authorizationCodeBytes = Encoding.UTF8.GetBytes(value.PadRight(AuthorizationCodeSize, '0'));
          // Assumes one byte per character. A multi-byte UTF-8 character shifts the FS position.
          authorizationCodeBytes[codeLength] = FS;
        }
        this.InsertData(authorizationCodeBytes, TransactionRequestEx2Message.AuthorizationCodeOffset, AuthorizationCodeSize);
      }
    }

    /// <summary>
    /// Gets or sets the Timestamp of the TransactionRequest message
    /// </summary>
    internal DateTime? Timestamp
    {
      get
      {
        return this.GetDateTime(TimestampOffset, TimestampSize);
      }

      set
      {
        // Null writes 12 zeros. A date writes yyMMddHHmmss.
        this.InsertDateTime(value, TimestampOffset, TimestampSize);
      }
    }

    /// <summary>
    /// Gets or sets the serial number of the payment terminal
    /// </summary>
    internal uint SerialNo
    {
      get
      {
        return this.GetUInt(SerialNoOffset, SerialNoSize);
      }

      set
      {
        // 9-digit field.
        this.InsertUInt(value, SerialNoOffset, SerialNoSize);
      }
    }

    /// <summary>
    /// Gets or sets the payment method restriction
    /// </summary>
    internal TransactionRequestEx2Message.PaymentMethodRestrictionFlags PaymentMethodRestriction
    {
      get
      {
        // The field is one hex digit, so only flag combinations 0 to F fit.
        return (TransactionRequestEx2Message.PaymentMethodRestrictionFlags)uint.Parse(
          this.GetString(PaymentMethodRestrictionOffset, PaymentMethodRestrictionSize), 
          System.Globalization.NumberStyles.AllowHexSpecifier);
      }

      set
      {
        // Written as a single uppercase hex digit. Since the four defined flags sum to 0xF, any
        // combination of them fits; a larger value throws.
        this.InsertString(((uint)value).ToString("X"),
            TransactionRequestEx2Message.PaymentMethodRestrictionOffset,
            TransactionRequestEx2Message.PaymentMethodRestrictionSize);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether ECR handles commission
    /// </summary>
    internal TransactionRequestEx2Message.Enabled HandleCommission
    {
      get
      {
        return (TransactionRequestEx2Message.Enabled)this.InternalData[HandleCommissionOffset];
      }

      set
      {
        this.InsertData(new byte[] { (byte)value }, HandleCommissionOffset, HandleCommissionSize);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether ECR disables date of birth checking
    /// </summary>
    internal TransactionRequestEx2Message.Enabled CheckDateOfBirth
    {
      get
      {
        return (TransactionRequestEx2Message.Enabled)this.InternalData[CheckDateOfBirthOffset];
      }

      set
      {
        this.InsertData(new byte[] { (byte)value }, CheckDateOfBirthOffset, CheckDateOfBirthSize);
      }
    }

    /// <summary>
    /// Gets or sets the cash register number of the ECR
    /// </summary>
    internal uint ECRNumber
    {
      get
      {
        return this.GetUInt(ECRNumberOffset, ECRNumberSize);
      }

      set
      {
        // 3-digit zero-padded field.
        this.InsertUInt(value, ECRNumberOffset, ECRNumberSize);
      }
    }

    /// <summary>
    /// Gets or sets the Currency of the payment
    /// </summary>
    internal uint CurrencyCode
    {
      get
      {
        return this.GetUInt(CurrencyOffset, CurrencySize);
      }

      set
      {
        // Written as a 3-digit number, for example 978.
        this.InsertUInt(value, CurrencyOffset, CurrencySize);
      }
    }

    /// <summary>
    /// Gets or sets RFU flags
    /// </summary>
    internal string RFUFlags
    {
      get
      {
        return Encoding.UTF8.GetString(this.InternalData, RFUFlagsOffset, RFUFlagsSize);
      }

      set
      {
        // An empty string is written as a single space.
        this.InsertString(value, RFUFlagsOffset, RFUFlagsSize);
      }
    }

    /// <summary>
    /// Gets or sets the Accounting date
    /// </summary>
    internal uint AccountingDate
    {
      get
      {
        return this.GetUInt(AccountingDateOffset, AccountingDateSize);
      }

      set
      {
        // 6-digit numeric field. Any date format is up to the caller.
        this.InsertUInt(value, AccountingDateOffset, AccountingDateSize);
      }
    }

    /// <summary>
    /// Gets or sets the Accounting date sequence number
    /// </summary>
    internal uint AccountingDateSequence
    {
      get
      {
        return this.GetUInt(AccountingDateSequenceOffset, AccountingDateSequenceSize);
      }

      set
      {
        // One digit, so only 0 to 9 fit.
        this.InsertUInt(value, AccountingDateSequenceOffset, AccountingDateSequenceSize);
      }
    }

    /// <summary>
    /// Gets or sets the value reserved for future use
    /// </summary>
    private string RFU
    {
      get
      {
        return Encoding.UTF8.GetString(this.InternalData, RFUOffset, RFUSize);
      }

      set
      {
        // An empty string is written as a single space.
        this.InsertString(value, RFUOffset, RFUSize);
      }
    }

    /// <summary>
    /// Creates transaction message by given type
    /// </summary>
    /// <param name="type">Type of the transaction message created</param>
    /// <returns>Transaction message with specified type</returns>
    internal static TransactionRequestEx2Message CreateMessageByType(TransactionMessage.TransactionType type)
    {
      TransactionRequestEx2Message message = new TransactionRequestEx2Message();

      // The buffer has to exist at full request size before any setter runs, because the setters
      // write into it in place.
      message.InternalData = new byte[TransactionRequestExSize];

      // Every field is set to a defined default so that no zero bytes remain in the request.
      message.MessageID = TransactionRequestEx2MessageID;
      message.Type = type;
      message.Amount = 0;
      message.CashBackAmount = 0;
      message.TransactionID = 0;
      message.ForceAuthorization = Enabled.No;
      message.HandleCardNumberManual = Enabled.No;
      message.HandleBonusCard = Enabled.No;
      // Writes the FS empty marker. The getter depends on this, since it throws when no FS is
      // present.
      message.AuthorizationCode = null;
      message.Timestamp = null;
      message.SerialNo = 0;
      message.PaymentMethodRestriction = PaymentMethodRestrictionFlags.None;
      message.HandleCommission = Enabled.No;
      message.CheckDateOfBirth = Enabled.No;
      message.ECRNumber = 0;
      // The setter writes the code as 3 digits.
      message.CurrencyCode = CurrencyCodeEUR;
      message.RFU = String.Empty;
      message.RFUFlags = string.Empty;
      message.AccountingDate = 0;
      message.AccountingDateSequence = 0;

      return message;
    }

    /// <summary>
    /// Verifies message content. Called when all data is received for the message
    /// </summary>
    protected override void VerifyMessageContent()
    {
      if (TransactionRequestEx2MessageID != this.MessageID)
      {
        throw new ArgumentException();
      }
    }
  }
}
