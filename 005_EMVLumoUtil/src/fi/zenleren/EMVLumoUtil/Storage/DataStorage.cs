namespace fi.zenleren.EMVLumoUtil.Storage
{
    /// <summary>Maksupäätteen tietovarasto annetussa kansiossa.</summary>
    public class DataStorage
    {
        private readonly string m_Path;

        public DataStorage(string path)
        {
            m_Path = path ?? string.Empty;
        }
    }
}
