using System;
using System.Collections.Generic;
using System.Text;

namespace Maestro.CashRegister.PointProtocol.PointProtocol
{
  /// <summary>
  /// Abstract base class for Point Transaction Messages
  /// </summary>
  internal abstract class TransactionMessage
  {
    /// <summary>
    /// Transaction type
    /// </summary>
    internal enum TransactionType : byte
    {
      /// <summary>
      /// Each value is the ASCII byte sent in the one-byte type field, so a cast to byte writes it
      /// straight into the buffer.
      /// </summary>
      NormalPurchase = (byte)'0',

      CashWithdrawal = (byte)'1',

      Reversal = (byte)'2',

      Refund = (byte)'3',

      Retrieve = (byte)'4',

      QuasiCash = (byte)'5',

      CashBack = (byte)'6',

      Preauthorization = (byte)'P',

      Preauthorized = (byte)'F'
    }

    /// <summary>
    /// ETX character
    /// </summary>
    internal const byte ETX = 0x03;

    /// <summary>
    /// Offset of the Message ID field in a Point message
    /// </summary>
    protected const int MessageIDOffset = 0;

    /// <summary>
    /// Length of the Message ID field in a Point message
    /// </summary>
    protected const int MessageIDSize = 1;

    /// <summary>
    /// STX character
    /// </summary>
    protected const byte STX = 0x02;

    /// <summary>
    /// String representation (format) of the DateTime values that are to be
    /// parsed in to or from Point messages into .NET DateTime instances
    /// </summary>
    private const string DateTimeFormatString = "yyMMddHHmmss";

    /// <summary>
    /// ETB character
    /// </summary>
    private const byte ETB = 0x17;

    /// <summary>
    /// Char which is used to pad unused area of text field in a Point message
    /// </summary>
    private const char StringPaddingChar = ' ';

    /// <summary>
    /// Char which is used to pad unused area of numerical field in a Point message
    /// </summary>
    private const char NumberPaddingChar = '0';

    /// <summary>
    /// Verifies message content. Called once when all data bytes are received for a message
    /// </summary>
    protected abstract void VerifyMessageContent();

    /// <summary>
    /// Returns point protocol message as byte array
    /// </summary>
    internal byte[] PointMessage
    {
      get
      {
        // The frame is built around the unframed data: ETX is appended first, then the LRC is
        // taken over data plus ETX, and only then is STX put in front. Moving the insert earlier
        // would pull STX into the checksum.
        List<byte> pointMessage = new List<byte>(this.InternalData);
        pointMessage.Add(ETX);
        pointMessage.Add(CalculateLRC(pointMessage.ToArray()));
        pointMessage.Insert(0, STX);

        return pointMessage.ToArray();
      }
    }

    /// <summary>
    /// Gets or sets message ID in the Point Message
    /// </summary>
    internal string MessageID
    {
      get
      {
        // Reads a single byte. A non-ASCII byte decodes to a replacement character, not the raw
        // byte.
        return Encoding.UTF8.GetString(this.InternalData, MessageIDOffset, MessageIDSize);
      }

      set
      {
        // A null or empty ID is padded with a space; an ID longer than one character throws.
        this.InsertString(value, MessageIDOffset, MessageIDSize);
      }
    }

    /// <summary>
    /// Message data
    /// </summary>
    protected byte[] InternalData
    {
      get;

      set;
    }

    /// <summary>
    /// Adds <paramref name="length"/> data bytes from given 
    /// <paramref name="pointMessageData"/> array to internal buffer
    /// and verifies the content, if the last data segment was added
    /// </summary>
    /// <param name="pointMessageData">Array which holds the bytes</param>
    /// <param name="length">Amount of bytes the method processes</param>
    /// <returns>True, if more data segments follow, false otherwise</returns>
    internal bool AddData(byte[] pointMessageData, int length)
    {
      // A received segment is STX, data, an optional ETB, ETX and LRC. Segments are concatenated
      // until one arrives without ETB, and only that last one triggers the content check.
      bool hasMoreSegments = false;

      // Throws before anything is appended, so a bad frame leaves the data gathered so far
      // unchanged.
      VerifyPointMessage(pointMessageData, length);

      // STX(1byte) <data> ETB(Optional) ETX(1 byte) LRC(1 byte)

      if (pointMessageData[length - 3] == ETB)
      {
        hasMoreSegments = true;
      }

      // Strips STX, ETX and LRC, and ETB when present. For example, a 10-byte segment ending ETB
      // ETX LRC yields 6 data bytes.
      int lengthOfDataToBeAdded = hasMoreSegments ? length - 4 : length - 3;

      // The first segment starts the buffer. Later segments reallocate and copy, so receiving is
      // quadratic in the number of segments.
      int amountOfDataToAllocate = (this.InternalData == null) ? lengthOfDataToBeAdded : (this.InternalData.Length + lengthOfDataToBeAdded);

      int offset = 0;

      byte[] combinedData = new byte[amountOfDataToAllocate];

      if (this.InternalData != null)
      {
        Array.Copy(this.InternalData, combinedData, this.InternalData.Length);
        offset = this.InternalData.Length;
      }

      Array.Copy(pointMessageData, 1, combinedData, offset, lengthOfDataToBeAdded);

      this.InternalData = combinedData;

      if (!hasMoreSegments)
      {
        // Runs only after the last segment, so the message ID is checked against the whole
        // assembled data.
        this.VerifyMessageContent();
      }

      return hasMoreSegments;
    }

    /// <summary>
    /// Creates a Point protocol data field from given, .NET-method-compatible string
    /// </summary>
    /// <param name="data">Text in future field</param>
    /// <returns>Bytes in will be in future field</returns>
    protected static byte[] CreatePointDataField(string data)
    {
      // Fields are written and read (GetString) as ISO-8859-1 bytes.
      return IsoLatin1Encoding.Instance.GetBytes(data);
    }

    /// <summary>
    /// Copies all <paramref name="length"/> bytes from <paramref name="data"/> to internal buffer at <paramref name="offset"/> 
    /// </summary>
    /// <param name="data">Data</param>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    protected void InsertData(byte[] data, int offset, int length)
    {
      // No bounds check here. A field past the end of the buffer throws IndexOutOfRangeException
      // after the earlier bytes have already been written.
      for (int i = 0; i < length; ++i)
      {
        this.InternalData[i + offset] = data[i];
      }
    }

    /// <summary>
    /// Copies Point-message-supported <paramref name="data"/> to internal buffer at <paramref name="offset"/> respecting the <paramref name="length"/>
    /// </summary>
    /// <param name="data">Data</param>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    protected void InsertString(string data, int offset, int length)
    {
      // The field is fixed width. Shorter text is right-padded with spaces, longer text throws and
      // nothing is written.
      if (data == null || data.Length > length)
      {
        throw new ArgumentException();
      }

      this.InsertData(CreatePointDataField(data.PadRight(length, StringPaddingChar)), offset, length);
    }

    /// <summary>
    /// Returns a trimmed string at <paramref name="offset"/> with the <paramref name="length"/> from internal buffer by calling an ISO-8859-1 encoder.
    /// </summary>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    /// <returns>.NET-method-compatible string</returns>
    protected string GetString(int offset, int length)
    {
      // Only trailing padding spaces are removed. Leading spaces, and any other filler such as
      // zeros, are kept.
      return IsoLatin1Encoding.Instance.GetString(this.InternalData, offset, length).
        TrimEnd(StringPaddingChar);
    }

    /// <summary>
    /// Converts the given <paramref name="data"/> into string representation, pads it with zeros
    /// and inserts the result into internal buffer at <paramref name="offset"/> up to <paramref name="length"/> 
    /// </summary>
    /// <param name="data">Data</param>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    protected void InsertUInt(uint data, int offset, int length)
    {
      InsertNumber<uint>(data, offset, length);
    }

    /// <summary>
    /// Converts the string data at <paramref name="offset"/> up to <paramref name="length"/> into unsigned integer and returns it.
    /// This method should be called only if the underlying data represents unsigned integer.
    /// If the data does not represent a valid unsigned integer the result of calling this method is undefined.
    /// </summary>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    protected uint GetUInt(int offset, int length)
    {
      // Convert.ToUInt32 throws FormatException or OverflowException on non-digits or values above
      // uint.MaxValue. A field of only spaces throws too.
      return Convert.ToUInt32(Encoding.UTF8.GetString(this.InternalData, offset, length));
    }

    /// <summary>
    /// Converts the given <paramref name="data"/> into string representation, pads it with zeros
    /// and inserts the result into internal buffer at <paramref name="offset"/> up to <paramref name="length"/> 
    /// </summary>
    /// <param name="data">Data</param>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    protected void InsertUInt64(UInt64 data, int offset, int length)
    {
      InsertNumber<UInt64>(data, offset, length);
    }

    /// <summary>
    /// Converts the string data at <paramref name="offset"/> up to <paramref name="length"/> into unsigned integer and returns it.
    /// This method should be called only if the underlying data represents unsigned integer.
    /// If the data does not represent a valid unsigned integer the result of calling this method is undefined.
    /// </summary>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    protected UInt64 GetUInt64(int offset, int length)
    {
      return Convert.ToUInt64(Encoding.UTF8.GetString(this.InternalData, offset, length));
    }

    /// <summary>
    /// Converts the given <paramref name="data"/> into string representation according to Point
    /// string date and time format and inserts it into internal buffer at <paramref name="offset"/>.
    /// </summary>
    /// <param name="data">Data</param>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length of Point message data field</param>
    protected void InsertDateTime(DateTime? data, int offset, int length)
    {
      // A null date is sent as all zeros of the field width. "yyMMddHHmmss" gives 12 characters,
      // so a field shorter than 12 throws in InsertString.
      string dateTimeString = new String('0', length);
      if (data != null)
      {
        dateTimeString = data.Value.ToString(DateTimeFormatString);
      }

      this.InsertString(dateTimeString, offset, length);
    }

    /// <summary>
    /// Converts the data at <paramref name="offset"/> up to <paramref name="length"/> into DateTime
    /// and returns it.
    /// This method should be called only if the underlying data represents valid date and time.
    /// If the data does not represent a valid date and time the result is null.
    /// </summary>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length of the data field</param>
    protected DateTime? GetDateTime(int offset, int length)
    {
      string dateTimeStr = Encoding.UTF8.GetString(this.InternalData, offset, length);

      DateTime? dateTimeOut = null;

      try
      {
        // Uses the current culture. An all-zero field is not a valid date, so a null sent by
        // InsertDateTime reads back as null.
        dateTimeOut = DateTime.ParseExact(dateTimeStr, DateTimeFormatString, null);
      }
      catch
      {
        dateTimeOut = null;
      }

      return dateTimeOut;
    }

    /// <summary>
    /// Verifies that given <paramref name="pointMessageData"/> is a valid Point message
    /// </summary>
    /// <param name="pointMessageData">Byte array to be tested</param>
    /// <param name="length">
    /// Amount of bytes that pointMessageData consists. Note that this can be
    /// less than the total size of pointMessageData byte array.
    /// </param>
    private static void VerifyPointMessage(byte[] pointMessageData, int length)
    {
      // STX ... ETX CHECKSUM

      if (pointMessageData.Length < 4 || length < 4 || pointMessageData.Length < length)
      {
        // Four bytes is the smallest frame: STX, one data byte, ETX and LRC. The length given may
        // be less than the array, since receive buffers can be larger than the frame.
        throw new ArgumentException();
      }

      // Check that first and second to last bytes of the message are STX and ETX

      if (pointMessageData[0] != STX || pointMessageData[length - 2] != ETX)
      {
        throw new ArgumentException();
      }

      // Check that last byte of the message is a valid LRC

      int checksumByteOffset = length - 1;

      byte suppliedChecksum = pointMessageData[checksumByteOffset];

      // The LRC covers everything between STX and the LRC itself, so the ETX byte (and ETB, if
      // present) is included.
      int lenOfdataForChecksumCalculation = length - 2;

      byte[] dataForChecksumCalculation = new Byte[lenOfdataForChecksumCalculation];

      Array.Copy(pointMessageData, 1, dataForChecksumCalculation, 0, lenOfdataForChecksumCalculation);

      byte calculatedChecksum = CalculateLRC(dataForChecksumCalculation);

      if (suppliedChecksum != calculatedChecksum)
      {
        throw new ArgumentException();
      }
    }

    /// <summary>
    /// Calculates LRC for given byte array
    /// </summary>
    /// <param name="data">Data to calculate LRC for</param>
    /// <returns>Calculated LRC</returns>
    private static byte CalculateLRC(byte[] data)
    {
      // XOR of all bytes. An empty array gives 0.
      byte lrc = 0;

      foreach (byte element in data)
      {
        lrc ^= element;
      }

      return lrc;
    }

    /// <summary>
    /// Converts the given <paramref name="data"/> into string representation, pads it with zeros
    /// and inserts the result into internal buffer at <paramref name="offset"/> up to <paramref name="length"/> 
    /// </summary>
    /// <param name="data">Data</param>
    /// <param name="offset">Offset</param>
    /// <param name="length">Length</param>
    private void InsertNumber<T>(T data, int offset, int length)
    {
      // Convert.ToString uses the current culture; for unsigned integers this yields plain digits.
      string dataStr = Convert.ToString(data);

      // Values wider than the field throw rather than being truncated. For example, 123456 into a
      // 5-digit field throws.
      if (dataStr.Length > length)
      {
        throw new ArgumentException();
      }

      // Numbers are right-justified and zero-filled, so 42 in a 5-digit field becomes "00042".
      dataStr = dataStr.PadLeft(length, NumberPaddingChar);
      this.InsertData(CreatePointDataField(dataStr), offset, length);
    }
  }
}
