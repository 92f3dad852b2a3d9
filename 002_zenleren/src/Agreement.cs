using System;
using fi.zenleren.EMVLumoUtil;

/// <summary>
/// One row of the BIN parameter file: a card range and the agreement it is paid under. The row's
/// fields are separated by ';' in this order: card name, brand, type, level, issuer, EMPTY_36_39,
/// EMPTY_34_35, CPS card, both billing rates, retract, forex, fleet card, fluff, money
/// transferrable (Y/N), account type, acquirer id, agreement number, card product, service code,
/// currency code (4 hex digits), transaction code, society, application id (the AID table's key),
/// application version, BIN info, logging status, PAN range, minimum amount.
/// </summary>
internal sealed class Agreement
{
	private string binDataString = string.Empty;
	private string[] fields = new string[28];

	public void SetBINDataString(string line) { binDataString = line; }

	public bool ParseBINDataString()
	{
		string[] parts = binDataString.Split(';');
		if (parts.Length != fields.Length) return false;
		for (int i = 0; i < parts.Length; i++) fields[i] = parts[i].Trim();
		return true;
	}

	public string GetCardName() { return fields[0]; }
	public string GetCardBrand() { return fields[1]; }
	public string GetCardType() { return fields[2]; }
	public string GetCardLevel() { return fields[3]; }
	public string GetCardIssuer() { return fields[4]; }
	public string GetEmpty36_39() { return fields[5]; }
	public string GetEmpty34_35() { return fields[6]; }
	public string GetCPSCard() { return fields[7]; }
	public string GetBothBillingRates() { return fields[8]; }
	public string GetRetract() { return fields[9]; }
	public string GetForex() { return fields[10]; }
	public string GetFleetCard() { return fields[11]; }
	public string GetFluff() { return fields[12]; }
	public bool IsMoneyTransferrable() { return fields[13] == "Y"; }
	public string GetAccountType() { return fields[14]; }
	public string GetAcquirerId() { return fields[15]; }
	public string GetAgreementNumber() { return fields[16]; }
	public string GetCardProduct() { return fields[17]; }
	public string GetServiceCode() { return fields[18]; }
	public byte[] GetCurrencyCode() { return CommonFunctions.HexStringToByteArray(fields[19]); }
	public string GetTransactionCode() { return fields[20]; }
	public string GetSociety() { return fields[21]; }
	public string GetApplicationId() { return fields[22]; }
	public string GetAppVersion() { return fields[23]; }
	public string GetBinInfo() { return fields[24]; }
	public string GetLoggingStatus() { return fields[25]; }
	public string GetPanRange() { return fields[26]; }
	public int GetMinimumAmount() { return fields[27] == string.Empty ? 0 : Convert.ToInt32(fields[27]); }

	/// <summary>The label of a menu line.</summary>
	public string GetMenuLabel() { return GetCardName().PadRight(15); }
}
