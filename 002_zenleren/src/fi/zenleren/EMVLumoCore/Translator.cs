namespace fi.zenleren.EMVLumoCore
{
    /// <summary>
    /// Texts by language, section and id. No translation table is loaded here, so every text is the
    /// caller's default, which is the Finnish text.
    /// </summary>
    public class Translator
    {
        public string GetTranslation(string LanguageID, string Section, string TextID, string DefaultText)
        {
            return DefaultText;
        }
    }
}
