using System;

/// <summary>
/// The kernel's own texts are numeric ids into a text table that is not in this source, so no id
/// can be resolved: every call says so, as 005's StringDecoder does.
/// </summary>
internal static class StringResolver
{
	public static string Get(int id)
	{
		throw new NotSupportedException("The text table is not available (id " + id + ").");
	}
}
