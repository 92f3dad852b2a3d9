/*
 * Holds the root element name and namespace URI constants for LumoAPI.
 */
namespace LumoAPI
{
    internal class Constant
    {
        public const string RootElement = "EMVLumo";
        public const string NameSpace = "http://www.cardservices.example/EMVLumo";
    }
}
