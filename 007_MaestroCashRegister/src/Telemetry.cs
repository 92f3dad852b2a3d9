using Microsoft.ApplicationInsights;

namespace Maestro.CashRegister
{
    /// <summary>
    /// Lazily creates one shared Application Insights TelemetryClient on the first access to
    /// Instance and returns that same client afterwards.
    /// </summary>
    public class Telemetry
    {
        public static TelemetryClient instance;

        public static TelemetryClient Instance
        {
            get 
            { 
                if (instance == null)
                    instance = new TelemetryClient();
                return instance;
            }
        }
    }
}
