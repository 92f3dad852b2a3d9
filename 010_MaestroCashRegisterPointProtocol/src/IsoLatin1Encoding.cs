using System.Text;

namespace Maestro.CashRegister.PointProtocol
{
    /// <summary>
    /// ISO-8859-1, the character set of the fields that are sent to the Point terminal.
    /// </summary>
    internal static class IsoLatin1Encoding
    {
        internal static readonly Encoding Instance = Encoding.GetEncoding("ISO-8859-1");
    }
}
