namespace Maestro.CashRegister.PointProtocol.ViewControls.Resources {
    /// <summary>
    ///   Holds the base key for looking up localized strings.
    /// </summary>
    internal static class Resource {
        
        internal const string TranslationsBaseKey = "Maestro.CashRegister.PointProtocol.ViewControls.Resources.Translations";
    }
}
