using Microsoft.ApplicationInsights;

namespace Maestro.CashRegister
{
    public class Telemetry
    {
        public static TelemetryClient instance;

        public static TelemetryClient Instance
        {
            get 
            { 
                // Created on first access and reused after that, so every caller shares one
                // TelemetryClient.
                if (instance == null)
                    instance = new TelemetryClient();
                return instance;
            }
        }
    }
}
