using System;

/// <summary>
/// The text table that the numeric ids point into is not in this source, so no id can be resolved.
/// </summary>
internal static partial class StringDecoder
{
    public static string GetString(int id)
    {
        throw new NotSupportedException("The text table is not available (id " + id + ").");
    }
}

internal sealed partial class DecodedText
{
    private string Decode(string value)
    {
        throw new NotSupportedException("The text table is not available.");
    }
}
