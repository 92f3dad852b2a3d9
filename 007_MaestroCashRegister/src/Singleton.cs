namespace Maestro.CashRegister
{
    /// <summary>
    /// Yhden ilmentymän perusluokka. Result ja ResultReady kantavat kysymysikkunan vastauksen
    /// käyttöliittymältä kirjastolle, joka odottaa sitä toisessa säikeessä.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly T instance = new T();
        private volatile bool result;
        private volatile bool resultReady;

        public static T Instance
        {
            get { return instance; }
        }

        public bool Result
        {
            get { return result; }
            set { result = value; }
        }

        public bool ResultReady
        {
            get { return resultReady; }
            set { resultReady = value; }
        }

        public void ResetResultReady()
        {
            resultReady = false;
        }
    }
}
