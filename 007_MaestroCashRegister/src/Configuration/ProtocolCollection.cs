using System.Configuration;

namespace Maestro.CashRegister.Configuration
{
    /// <summary>Protokolla-osion &lt;protocols&gt;-lista: &lt;add name="..." /&gt;.</summary>
    public sealed class ProtocolCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ProtocolElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The name is the key, so entries are told apart by their name alone.
            return ((ProtocolElement)element).Name;
        }
    }

    public sealed class ProtocolElement : ConfigurationElement
    {
        /// <summary>
        /// IsRequired, so an &lt;add&gt; without a name fails when the section is read.
        /// </summary>
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)base["name"]; }
        }
    }
}
