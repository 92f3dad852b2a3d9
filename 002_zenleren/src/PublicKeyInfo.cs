/// <summary>
/// One certification authority public key of the key file (its PX30 lines), as
/// "RID;index;exponent;valid from;modulus;hash;hash algorithm", hex where the kernel sends hex.
/// </summary>
internal sealed class PublicKeyInfo
{
	private string keyString = string.Empty;
	private string[] fields = new string[7];

	public void SetKeyString(string s) { keyString = s ?? string.Empty; }

	public bool ParseKeyString()
	{
		string[] parts = keyString.Split(';');
		if (parts.Length != fields.Length || parts[0].Trim() == string.Empty) return false;
		for (int i = 0; i < parts.Length; i++) fields[i] = parts[i].Trim();
		return true;
	}

	public string KeyName { get { return fields[0]; } }
	public string KeyIndex { get { return fields[1]; } }
	public string getRID() { return fields[0]; }
	public string getCAPindex() { return fields[1]; }
	public string getExponent() { return fields[2]; }
	public string getValidfrom() { return fields[3]; }
	public string getKey() { return fields[4]; }
	public string getHash() { return fields[5]; }
	public string getHashAlgorithm() { return fields[6]; }
}
