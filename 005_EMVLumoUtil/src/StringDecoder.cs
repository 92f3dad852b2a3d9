/*
 * Holds shared static state for looking up strings by integer id: a reader over a byte array, a
 * seed, key bytes, two flags and a cache of results.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

internal static partial class StringDecoder
{
    private static BinaryReader reader;
    private static byte[] bytes;
    private static short seed;
    private static bool initialized;
    private static byte[] keyBytes;
    private static bool extended;
    /// <summary>
    /// Keyed by integer id, with an initial capacity of 701 entries.
    /// </summary>
    private static readonly Dictionary<int, string> cache = new Dictionary<int, string>(701);
}
