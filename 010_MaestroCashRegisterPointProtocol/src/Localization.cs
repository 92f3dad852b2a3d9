using System.Resources;

namespace Maestro.CashRegister.PointProtocol
{
    /// <summary>
    /// Looks up the texts of the views in a resource set of this assembly, such as
    /// "Maestro.CashRegister.PointProtocol.ViewControls.Resources.Translations".
    /// </summary>
    internal sealed class Localization
    {
        private readonly ResourceManager resourceManager;

        internal Localization(string baseName)
        {
            resourceManager = new ResourceManager(baseName, typeof(Localization).Assembly);
        }

        internal string Translate(string key)
        {
            return resourceManager.GetString(key);
        }

        internal static string Translate(string baseName, string key)
        {
            return new Localization(baseName).Translate(key);
        }
    }
}
