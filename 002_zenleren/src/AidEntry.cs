using System;
using fi.zenleren.EMVLumoUtil;

/// <summary>
/// One row of the AID parameter file: a chip application, the transactions it allows and the
/// terminal parameters the kernel hands to the PIN pad for it. Fields are separated by ';' in this
/// order: key, AID (hex), name, scheme, application version (hex), minimum version, flags,
/// maximum limit, online limit, minimum limit, floor limit, terminal floor limit, threshold value,
/// target percentage, max target percentage, velocity checking threshold, TAC default, TAC denial,
/// TAC online, default DDOL, default TDOL (hex), application selection indicator (hex byte).
/// The flags are one 'Y' or 'N' each: cash withdrawal, cancellation, partial cancellation, refund,
/// partial refund, keying in, card required, checksum required, random selection, velocity
/// checking. An empty limit means the entry has no such limit. Amounts are in cents.
/// </summary>
internal sealed class AidEntry
{
	private string aidDataString = string.Empty;
	private string[] fields = new string[22];
	private int useCount = 0;

	public void SetAIDDataString(string line) { aidDataString = line; }

	public bool ParseAIDDataString()
	{
		string[] parts = aidDataString.Split(';');
		if (parts.Length != fields.Length || parts[6].Length != 10) return false;
		for (int i = 0; i < parts.Length; i++) fields[i] = parts[i].Trim();
		return true;
	}

	private bool Flag(int index) { return fields[6][index] == 'Y'; }
	private bool HasLimit(int index) { return fields[index] != string.Empty; }
	private int Limit(int index) { return HasLimit(index) ? Convert.ToInt32(fields[index]) : 0; }

	public string GetClass() { return fields[0]; }
	public string GetAid() { return fields[1]; }
	public string GetName() { return fields[2]; }
	public string GetScheme() { return fields[3]; }
	public byte[] GetVersionNumber() { return CommonFunctions.HexStringToByteArray(fields[4]); }
	public string GetMinimumVersion() { return fields[5]; }
	public bool IsCashWithdrawalAllowed() { return Flag(0); }
	public bool IsCancellationAllowed() { return Flag(1); }
	public bool IsPartialCancellationAllowed() { return Flag(2); }
	public bool IsRefundAllowed() { return Flag(3); }
	public bool IsPartialRefundAllowed() { return Flag(4); }
	public bool IsKeyingInAllowed() { return Flag(5); }
	public bool IsCardRequired() { return Flag(6); }
	public bool RequiresChecksum() { return Flag(7); }
	public bool IsRandomSelectionEnabled() { return Flag(8); }
	public bool getVelocityChecking() { return Flag(9); }
	public bool HasMaximumLimit() { return HasLimit(7); }
	public int GetMaximumLimit() { return Limit(7); }
	public bool HasOnlineLimit() { return HasLimit(8); }
	public int GetOnlineLimit() { return Limit(8); }
	public bool HasMinimumLimit() { return HasLimit(9); }
	public int GetMinimumLimit() { return Limit(9); }
	public int GetFloorLimit() { return Limit(10); }
	public int getTerminalFloorLimit() { return Limit(11); }
	public int getThresholdValue() { return Limit(12); }
	public int getTargetPercentage() { return Limit(13); }
	public int getMaxTargetPercentage() { return Limit(14); }
	public int getVelocity_Checking_Threshold() { return Limit(15); }
	public byte[] getTAC_Default() { return CommonFunctions.HexStringToByteArray(fields[16]); }
	public byte[] getTAC_Denial() { return CommonFunctions.HexStringToByteArray(fields[17]); }
	public byte[] getTAC_Online() { return CommonFunctions.HexStringToByteArray(fields[18]); }
	public byte[] getDDOL() { return CommonFunctions.HexStringToByteArray(fields[19]); }
	public byte[] getTDOL() { return CommonFunctions.HexStringToByteArray(fields[20]); }
	public byte GetApplicationSelectionIndicator() { return Convert.ToByte(fields[21], 16); }

	/// <summary>Counts the transactions run under this entry since the table was loaded.</summary>
	public void MarkUsed() { useCount++; }
}
