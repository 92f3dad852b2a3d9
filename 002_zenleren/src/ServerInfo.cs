/// <summary>One host address of the terminal configuration (tags X700, X710...): its URL.</summary>
internal sealed class ServerInfo
{
	private string server = string.Empty;

	public void SetServer(string s) { server = s; }

	public bool ParseServerString(string s)
	{
		if (s == null || s.Trim() == string.Empty) return false;
		server = s.Trim();
		return true;
	}

	public string GetServer() { return server; }
}
