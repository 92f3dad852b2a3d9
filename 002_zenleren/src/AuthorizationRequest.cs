using System;
using fi.zenleren.EMVLumoErrors;

/// <summary>
/// Reads a card's track 2 ("PAN=YYMM" + service code + discretionary data, with or without the
/// ';' and '?' sentinels; the chip's track 2 equivalent data uses 'D' for '=' and may end in 'F').
/// </summary>
internal sealed class AuthorizationRequest : IDisposable
{
	private event ErrorMessageEventHandler errorHandler;
	private string trackData = string.Empty;
	private string pan = string.Empty;
	private string serviceCode = string.Empty;
	private string discretionaryData = string.Empty;

	public void AddErrorListener(ErrorMessageEventHandler h) { errorHandler += h; }
	public void RemoveErrorListener(ErrorMessageEventHandler h) { errorHandler -= h; }
	public void SetErrorHandler(ErrorMessageEventHandler h) { errorHandler = h; }

	public void SetTrackData(string track) { Parse(track); }

	/// <summary>False, and the error listeners are told, when the text is no track 2.</summary>
	public bool Parse(string track)
	{
		string text = (track ?? string.Empty).Trim().TrimStart(';').Split('?')[0].ToUpper().Replace('D', '=').TrimEnd('F');
		int separator = text.IndexOf('=');
		if (separator < 12 || separator > 19 || text.Length < separator + 8)
		{
			if (errorHandler != null) errorHandler("AuthorizationRequest", "Parse", "No track 2 data");
			return false;
		}
		trackData = text;
		pan = text.Substring(0, separator);
		serviceCode = text.Substring(separator + 5, 3);
		discretionaryData = text.Substring(separator + 8);
		return true;
	}

	public string GetTrackData() { return trackData; }
	public string GetPan() { return pan; }
	public string GetPanPrefix() { return pan.Length >= 6 ? pan.Substring(0, 6) : pan; }
	/// <summary>The major industry identifier: the PAN's first digit.</summary>
	public string GetCardType() { return pan.Length > 0 ? pan.Substring(0, 1) : string.Empty; }
	/// <summary>A track holds no brand or application id: the BIN table gives them.</summary>
	public string GetCardBrand() { return string.Empty; }
	public string GetAppId() { return string.Empty; }
	public string GetServiceCode() { return serviceCode; }
	public string GetServiceCodeDigit() { return serviceCode.Length > 0 ? serviceCode.Substring(0, 1) : string.Empty; }
	public string GetTpsIndicator() { return discretionaryData.Length > 0 ? discretionaryData.Substring(0, 1) : string.Empty; }

	public void Dispose() { errorHandler = null; }
}
