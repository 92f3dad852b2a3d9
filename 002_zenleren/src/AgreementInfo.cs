using System.Collections;

/// <summary>
/// One merchant agreement of the terminal configuration (tags X780, X781...): "agreement
/// number;terminal id;key,key..." where the keys are those of the AID entries it covers.
/// </summary>
internal sealed class AgreementInfo
{
	private string agreementNumber = string.Empty;
	private string terminalId = string.Empty;
	private ArrayList aidNumbers = new ArrayList();
	private Hashtable agreements = new Hashtable();

	public bool ParseAgreementString(string s)
	{
		string[] parts = s.Split(';');
		if (parts.Length != 3 || parts[0].Trim() == string.Empty) return false;
		agreementNumber = parts[0].Trim();
		terminalId = parts[1].Trim();
		aidNumbers.Clear();
		foreach (string key in parts[2].Split(',')) if (key.Trim() != string.Empty) aidNumbers.Add(key.Trim());
		agreements.Clear();
		agreements.Add(agreementNumber, this);
		return true;
	}

	public string GetAgreementNumber() { return agreementNumber; }
	public string GetTerminalId() { return terminalId; }
	public ArrayList GetAIDNumbers() { return aidNumbers; }
	public Hashtable GetAgreements() { return agreements; }
}
