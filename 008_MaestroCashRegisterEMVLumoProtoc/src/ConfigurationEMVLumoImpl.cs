/*
 * Exposes an EMV Lumo transaction protocol object and a configuration control that is created on
 * first read and is always null.
 */
using System;

namespace Maestro.CashRegister.EMVLumoProtocol
{
    public sealed class ConfigurationEMVLumoImpl : Configurate
    {
        private TransactionProtocol protocol;
        private System.Lazy<object> configControl;

        public ConfigurationEMVLumoImpl()
        {
            this.protocol = new TransactionProtocolEMVLumoImpl();
            // The factory returns null, so ConfigurationControl yields null; the false flag makes
            // this Lazy not thread-safe.
            this.configControl = new System.Lazy<object>(() => { return null; }, false);
        }

        public override TransactionProtocol Protocol
        {
            get { return this.protocol; }
        }

        public override object ConfigurationControl
        {
            get { return this.configControl.Value; }
        }

        private static String GetLocalizedName()
        {
            return "Emv Lumo Protocol";
        }
    }
}
