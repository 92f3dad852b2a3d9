/*
 * Computes SHA-1 and MD5 digests of byte arrays, hex text, UTF-8 strings or file contents, and
 * returns each digest as a lowercase hex string. It also produces random byte arrays that contain
 * no zero bytes. Every hash method creates its own provider, so calls share no state. All digests
 * are formatted by ConvertByteArrayToString.
 */
namespace fi.zenleren.EMVLumoUtil
{
  #region usings
  using System;
  using System.Security.Cryptography;
  using System.Text;
  using System.IO;
  #endregion

  public static class CryptoSecure
  {
    #region SHA-1 Hash
    public static string GetSHA1Hash(byte[] SourceBuf)
    {
      string hashValue = string.Empty;
      SHA1CryptoServiceProvider cryptoService = new SHA1CryptoServiceProvider();
      byte[] hash = cryptoService.ComputeHash(SourceBuf);
      hashValue = ConvertByteArrayToString(hash);
      return hashValue;
    }

    public static string GetSHA1Hash(string HexText)
    {
      string hashValue = string.Empty;
      SHA1CryptoServiceProvider cryptoService = new SHA1CryptoServiceProvider();
      // Input is read as pairs of hex digits, and an odd trailing digit is dropped: "ABC" gives a
      // one-byte buffer holding 0xAB. A pair that is not valid hex makes Convert.ToByte throw.
      byte[] SourceBuf = new byte[HexText.Length / 2];
      for (int i = 0; i < HexText.Length - 1; i += 2)  // Don't <=, last number could be odd
      {
        SourceBuf[i / 2] = Convert.ToByte(HexText.Substring(i, 2), 16);
      }
      byte[] hash = cryptoService.ComputeHash(SourceBuf);
      hashValue = ConvertByteArrayToString(hash);
      cryptoService = null;
      return hashValue;
    }
    #endregion

    #region MD5 Hash

    public static string GetMD5Hash(string SourceText)
    {
      string hashValue = string.Empty;
      MD5CryptoServiceProvider cryptoService = new MD5CryptoServiceProvider();
      UTF8Encoding l_oUTF8 = new UTF8Encoding();
      // The text is encoded as UTF-8 before hashing, so the digest depends on that encoding.
      byte[] SourceBuf = l_oUTF8.GetBytes(SourceText);
      byte[] hash = cryptoService.ComputeHash(SourceBuf);
      hashValue = ConvertByteArrayToString(hash);
      cryptoService = null;
      l_oUTF8 = null;
      return hashValue;
    }

    public static string GetMD5Hash(byte[] SourceBuf)
    {
      string hashValue = string.Empty;
      MD5CryptoServiceProvider cryptoService = new MD5CryptoServiceProvider();
      byte[] hash = cryptoService.ComputeHash(SourceBuf);
      hashValue = ConvertByteArrayToString(hash);
      cryptoService = null;
      return hashValue;
    }


    public static string GetMD5HashFromFile(string SourceFile)
    {
      string hashValue = string.Empty;
      // A missing file yields an empty string rather than an exception.
      if (File.Exists(SourceFile))
      {
        MD5CryptoServiceProvider cryptoService = new MD5CryptoServiceProvider();
        // FileShare.ReadWrite lets the file be hashed while other handles have it open for
        // writing.
        FileStream fsFileToHash = new FileStream(SourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        byte[] hash = cryptoService.ComputeHash(fsFileToHash);
        fsFileToHash.Close();
        hashValue = ConvertByteArrayToString(hash);
        cryptoService = null;
        fsFileToHash = null;
      }
      return hashValue;
    }
    #endregion

    #region RandomNumber

    public static byte[] RandomNumber()
    {
      RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
      byte[] rnd = new byte[4];
      // GetNonZeroBytes fills every byte with a value from 1 to 255.
      rng.GetNonZeroBytes(rnd);
      return rnd;
    }


    public static byte[] RandomNumber(int RandomLength)
    {
      RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
      byte[] rnd = new byte[RandomLength];
      rng.GetNonZeroBytes(rnd);
      return rnd;
    }
    #endregion

    private static string ConvertByteArrayToString(byte[] TempBuf)
    {
      // Each byte becomes two uppercase hex digits, and the whole string is lowercased at the end,
      // so 0x0F becomes "0f". A SHA-1 digest gives 40 characters and an MD5 digest gives 32.
      StringBuilder hashValue = new StringBuilder(TempBuf.Length);
      for (int i = 0; i <= TempBuf.Length - 1; i++)
      {
        hashValue.Append(TempBuf[i].ToString("X2"));
      }
      return hashValue.ToString().ToLower();
    }
  }
}
