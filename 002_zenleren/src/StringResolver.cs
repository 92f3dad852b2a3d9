/// <summary>
/// The kernel's own texts are kept as numeric ids of a hidden text table that is not part of this
/// code. The table isn't available, so no text is resolved: each call answers with a marker that
/// says which id was asked for and that its text is not available.
/// </summary>
internal static class StringResolver
{
	public static string Get(int id)
	{
		return "[text " + id + " not available]";
	}

	public static string nf(int id) { return Get(id); }
	public static string Resolve(int id) { return Get(id); }
	public static string GetString(int id) { return Get(id); }
}
