namespace Maestro.CashRegister.PointProtocol.PointProtocol
{
  /// <summary>
  /// Point message parts which do not vary (ACK, NAK, ENQ)
  /// </summary>
  public static class PointMessages
  {
    /// <summary>
    /// Upper bound in bytes for one transaction message; nothing shown here enforces it.
    /// </summary>
    public const int MaxPointTransactionMessageSize = 256;

    /// <summary>
    /// ACK message
    /// </summary>
    public static readonly byte[] ACK = { 0x06 };

    /// <summary>
    /// NAK message
    /// </summary>
    public static readonly byte[] NAK = { 0x15 };

    /// <summary>
    /// ESTABLISHMENT ATTENTION message
    /// </summary>
    public static readonly byte[] ENQ = { 0x05 };

    /// <summary>
    /// Framed as STX, data, ETX, LRC. The LRC is the XOR of the data and ETX bytes, so 0x37 ^ 0x32
    /// ^ 0x03 gives 0x06.
    /// </summary>
    public static readonly byte[] AbortTransactionMessage = {
      0x02,   // STX
      0x37, 0x32, // 72
      0x03,   // ETX
      0x06  // LRC
    };

    /// <summary>
    /// Same frame with one more data byte, so its LRC is 0x37 ^ 0x32 ^ 0x31 ^ 0x03 = 0x37.
    /// </summary>
    public static readonly byte[] TransactionAborted = {
      0x02,
      0x37, 0x32,
      0x31, // 1
      0x03,
      0x37
    };

    /// <summary>
    /// Same frame; 0x37 ^ 0x32 ^ 0x30 ^ 0x03 gives an LRC of 0x36.
    /// </summary>
    public static readonly byte[] TransactionNotAborted = {
      0x02,
      0x37, 0x32,
      0x30, // 0
      0x03,
      0x36
    };
  }
}
