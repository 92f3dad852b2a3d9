using System;
using System.Collections.Generic;
using System.Text;
using fi.zenleren.EMVLumoUtil;

/// <summary>
/// An ISO 8583 message as the host takes it: the type (MTI) in two BCD bytes, the binary bitmap
/// (a second one when a field above 64 is present) and the fields. Numeric fields are BCD, text
/// fields ASCII, field 55 holds the EMV tags as BER-TLV bytes. Variable fields carry their length
/// in one (LL) or two (LLL) BCD bytes. Fields are named by their numbers ("2", "55"...).
/// </summary>
internal sealed class IsoMessage
{
	/// <summary>The message type indicators.</summary>
	internal enum MessageFormat { AuthorizationRequest = 100, Advice = 120, FinancialRequest = 200, FinancialNotification = 220, ReversalRequest = 400, ReversalNotification = 420, Cancellation = ReversalRequest }
	internal enum MessageField { IccData = 55, OriginalTransactionId = 56 }

	/// <summary>Field formats: kind (n, z, an, ans, b), length prefix digits (0, 2, 3), maximum length.</summary>
	private static readonly Dictionary<int, string> formats = new Dictionary<int, string>
	{
		{ 2, "n 2 19" }, { 3, "n 0 6" }, { 4, "n 0 12" }, { 11, "n 0 6" }, { 12, "n 0 12" }, { 14, "n 0 4" }, { 22, "an 0 12" },
		{ 24, "n 0 3" }, { 25, "n 0 4" }, { 26, "n 0 4" }, { 35, "z 2 37" }, { 37, "an 0 12" }, { 38, "an 0 6" }, { 39, "n 0 3" },
		{ 41, "ans 0 8" }, { 42, "ans 0 15" }, { 49, "n 0 3" }, { 55, "b 3 255" }, { 56, "n 2 35" }, { 93, "n 2 11" }
	};

	private MessageFormat format;
	private SortedDictionary<int, string> fields = new SortedDictionary<int, string>();
	private Dictionary<int, StringBuilder> pendingTags = new Dictionary<int, StringBuilder>();
	private byte[] packed = new byte[0];

	public IsoMessage(MessageFormat format)
	{
		this.format = format;
	}

	private static int FieldNumber(string name)
	{
		int number;
		if (!int.TryParse(name, out number) || number < 2 || number > 128)
		{
			throw new ArgumentException("'" + name + "' is no field number of an ISO 8583 message");
		}
		return number;
	}

	private static string[] FormatOf(int number)
	{
		string value;
		return (formats.TryGetValue(number, out value) ? value : "ans 3 999").Split(' ');
	}

	/// <summary>An empty value drops the field, unless tags were added to it: then they become its value.</summary>
	public void SetField(string name, string value) { SetField(FieldNumber(name), value); }
	public void SetField(string name, int value) { SetField(FieldNumber(name), value.ToString()); }
	public void SetField(int number) { SetField(number, string.Empty); }

	public void SetField(int number, string value)
	{
		StringBuilder tags;
		if ((value ?? string.Empty) == string.Empty && pendingTags.TryGetValue(number, out tags))
		{
			value = tags.ToString();
		}
		if ((value ?? string.Empty) == string.Empty) fields.Remove(number);
		else fields[number] = value;
	}

	public string GetField(string name) { return GetField(FieldNumber(name)); }
	public string GetField(MessageField field) { return GetField((int)field); }

	public string GetField(int number)
	{
		string value;
		return fields.TryGetValue(number, out value) ? value : string.Empty;
	}

	/// <summary>Adds an EMV tag (given as a number: 40706 is 9F02) to a field's tag list.</summary>
	public void AddTag(string field, int tag, string value)
	{
		int number = FieldNumber(field);
		if (!pendingTags.ContainsKey(number)) pendingTags[number] = new StringBuilder();
		string data = TagValue(tag, value ?? string.Empty);
		pendingTags[number].Append(tag.ToString(tag > 0xFF ? "X4" : "X2")).Append((data.Length / 2).ToString("X2")).Append(data);
	}

	/// <summary>Numeric EMV tags get their fixed BCD length, hex stays hex, any other text goes as ASCII.</summary>
	private static string TagValue(int tag, string value)
	{
		Dictionary<int, int> numeric = new Dictionary<int, int> { { 0x9A, 3 }, { 0x9C, 1 }, { 0x5F2A, 2 }, { 0x9F02, 6 }, { 0x9F03, 6 }, { 0x9F1A, 2 }, { 0x9F21, 3 }, { 0x9F41, 4 } };
		int length;
		if (numeric.TryGetValue(tag, out length) && IsDigits(value) && value.Length <= length * 2) return value.PadLeft(length * 2, '0');
		if (IsHex(value)) return value.Length % 2 == 0 ? value.ToUpper() : "0" + value.ToUpper();
		return ToHex(Encoding.ASCII.GetBytes(value));
	}

	/// <summary>Reads the field's EMV tags back into its tag list, so tags added later join them.</summary>
	public void RefreshField(string name)
	{
		int number = FieldNumber(name);
		pendingTags[number] = new StringBuilder(GetField(number));
	}

	public void Pack()
	{
		foreach (KeyValuePair<int, StringBuilder> tags in pendingTags)
		{
			if (!fields.ContainsKey(tags.Key) && tags.Value.Length > 0) fields[tags.Key] = tags.Value.ToString();
		}
		List<byte> data = new List<byte>(Bcd(((int)format).ToString().PadLeft(4, '0')));
		bool secondary = false;
		foreach (int number in fields.Keys) secondary |= number > 64;
		byte[] bitmap = new byte[secondary ? 16 : 8];
		if (secondary) bitmap[0] |= 0x80;
		List<byte> body = new List<byte>();
		foreach (KeyValuePair<int, string> field in fields)
		{
			bitmap[(field.Key - 1) / 8] |= (byte)(0x80 >> ((field.Key - 1) % 8));
			body.AddRange(PackField(field.Key, field.Value));
		}
		data.AddRange(bitmap);
		data.AddRange(body);
		packed = data.ToArray();
	}

	private static byte[] PackField(int number, string value)
	{
		string[] f = FormatOf(number);
		int prefix = Convert.ToInt32(f[1]), max = Convert.ToInt32(f[2]);
		byte[] data;
		int length = value.Length;
		if (f[0] == "n" || f[0] == "z")
		{
			string digits = value.Replace('=', 'D');
			if (prefix == 0) digits = digits.PadLeft(max, '0');
			data = Bcd(digits.Length % 2 == 0 ? digits : (prefix == 0 ? "0" + digits : digits + "F"));
			length = digits.Length;
		}
		else if (f[0] == "b")
		{
			data = CommonFunctions.HexStringToByteArray(value);
			length = data.Length;
		}
		else
		{
			data = Encoding.ASCII.GetBytes(prefix == 0 ? value.PadRight(max) : value);
			length = data.Length;
		}
		if (length > max) throw new ArgumentException("Field " + number + " is longer than " + max);
		List<byte> result = new List<byte>();
		if (prefix > 0) result.AddRange(Bcd(length.ToString().PadLeft(prefix == 2 ? 2 : 4, '0')));
		result.AddRange(data);
		return result.ToArray();
	}

	public void Unpack()
	{
		fields.Clear();
		pendingTags.Clear();
		format = (MessageFormat)Convert.ToInt32(ToHex(packed, 0, 2));
		int bitmapLength = (packed[2] & 0x80) != 0 ? 16 : 8;
		int offset = 2 + bitmapLength;
		for (int number = 2; number <= bitmapLength * 8; number++)
		{
			if ((packed[2 + (number - 1) / 8] & (0x80 >> ((number - 1) % 8))) == 0) continue;
			string[] f = FormatOf(number);
			int prefix = Convert.ToInt32(f[1]);
			int length = Convert.ToInt32(f[2]);
			if (prefix > 0)
			{
				int size = prefix == 2 ? 1 : 2;
				length = Convert.ToInt32(ToHex(packed, offset, size));
				offset += size;
			}
			if (f[0] == "n" || f[0] == "z")
			{
				int size = (length + 1) / 2;
				string digits = ToHex(packed, offset, size);
				fields[number] = (prefix == 0 ? digits.Substring(digits.Length - length) : digits.Substring(0, length)).Replace('D', '=');
				offset += size;
			}
			else if (f[0] == "b")
			{
				fields[number] = ToHex(packed, offset, length);
				offset += length;
			}
			else
			{
				fields[number] = prefix == 0 ? Encoding.ASCII.GetString(packed, offset, length).TrimEnd(' ') : Encoding.ASCII.GetString(packed, offset, length);
				offset += length;
			}
		}
	}

	public void LoadHex(string hex) { packed = CommonFunctions.HexStringToByteArray(hex); }
	public string ToHexString() { return ToHex(packed, 0, packed.Length); }

	private static bool IsDigits(string s) { foreach (char c in s) if (c < '0' || c > '9') return false; return true; }
	private static bool IsHex(string s) { foreach (char c in s) if (Uri.IsHexDigit(c) == false) return false; return true; }
	private static byte[] Bcd(string digits) { return CommonFunctions.HexStringToByteArray(digits); }
	private static string ToHex(byte[] data) { return ToHex(data, 0, data.Length); }
	private static string ToHex(byte[] data, int offset, int count) { return BitConverter.ToString(data, offset, count).Replace("-", string.Empty); }
}
