/*
 * Runs the poller as a console program. Notification events are printed to the console. The
 * protocol named in the configuration sets the global protocol type, the log level and
 * Configurate.Instance. Files already waiting are handled before the folder watcher starts, and
 * then console lines are read as commands until quit or end of input. A question raised by a
 * notification sets questionAsked, which both the event handler and the reading loop use, so the
 * loop takes the next line as the answer and not as a command.
 */
using System;
using Maestro.CashRegister;
using Maestro.CashRegister.Configuration;
using Maestro.CashRegister.EMVLumoProtocol.Configuration;
using Maestro.CashRegister.EventHandler;
using Maestro.CashRegister.PointProtocol.Configuration;

namespace Maestro.EMVPoller
{
    /// <summary>
    /// Maestro EMV Pollerin käynnistys konsolissa. Valitsee protokollan asetuksista, yhdistää
    /// maksupäätteeseen, käsittelee kansiossa jo olevat pyynnöt ja vahtii uusia. Ilmoitukset
    /// tulostetaan konsoliin, ja kysymykseen vastataan seuraavalla rivillä (yes/no).
    /// </summary>
    public static class Program
    {
        private const string Commands = "Commands: receipt, batch, report, test, quit";

        /// <summary>Set while a question waits for the operator's next line.</summary>
        private static volatile bool questionAsked;

        public static int Main()
        {
            // The handlers are attached before the poller is created and configured, so messages
            // raised during startup also reach the console.
            NotificationMessageService notifications = NotificationMessageService.Instance;
            notifications.ShowMessageBoxEvent += (sender, e) => Console.WriteLine("[" + e.Title + "]" + Environment.NewLine + e.Message);
            notifications.ShowToolTipEvent += (sender, e) => Console.WriteLine("[" + e.Title + "] " + e.Message);
            notifications.ShowQuestionMessageBoxEvent += (sender, e) =>
            {
                questionAsked = true;
                Console.WriteLine("[" + e.Title + "] " + e.Message + " (yes/no)");
            };

            MaestroFilePoller poller = new MaestroFilePoller();
            try
            {
                // Any protocol name other than exactly "Point" selects the EMVLumo protocol.
                if (ProtocolSection.GetConfig().GetProtocolName() == "Point")
                {
                    GlobalVariables.ProtocolType = ProtocolTypes.Point;
                    LogWriter.Instance.maxLogLevel = PointSection.GetConfig().GetLogLevel();
                    Configurate.Instance = new Maestro.CashRegister.PointProtocol.ConfigurationPointImpl();
                }
                else
                {
                    GlobalVariables.ProtocolType = ProtocolTypes.EmvLumo;
                    LogWriter.Instance.maxLogLevel = EMVLumoSection.GetConfig().GetLogLevel();
                    Configurate.Instance = new Maestro.CashRegister.EMVLumoProtocol.ConfigurationEMVLumoImpl();
                }

                // Files already in the folder are handled one by one before the watcher starts, so
                // they are not left waiting for a file event.
                foreach (string file in poller.PollTransactionFiles())
                {
                    poller.HandleExistingFile(file);
                }
                poller.StartFileWatcher();
            }
            catch (Exception ex)
            {
                // A startup failure prints the exception's message and its inner exception's
                // message, then exits with code 1 without entering the command loop.
                Console.WriteLine(ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : ""));
                return 1;
            }

            Console.WriteLine("Maestro EMV Poller started. " + Commands);
            string line;
            // ReadLine returns null when input ends, and that ends the loop just as quit does.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim().ToLowerInvariant();
                try
                {
                    // While a question is pending, every line is taken as the answer, even a
                    // command word such as quit.
                    if (questionAsked)
                    {
                        questionAsked = false;
                        // Only "yes" or "y" count as yes after trimming and lowercasing: " Y "
                        // gives true, and an empty line gives false. Result is set before
                        // ResultReady, so the answer is already in place when the ready flag turns
                        // true.
                        notifications.Result = line == "yes" || line == "y";
                        notifications.ResultReady = true;
                    }
                    else if (line == "receipt")
                        poller.GetTransactionReceipt();
                    else if (line == "batch")
                        poller.SendTransactionBatch();
                    else if (line == "report")
                        poller.GetTransactionBatchReport();
                    else if (line == "test")
                        poller.TestConnection();
                    else if (line == "quit")
                        break;
                    else if (line.Length > 0)
                        Console.WriteLine(Commands);
                }
                catch (Exception ex)
                {
                    // A failing command prints only its message, and the loop keeps reading.
                    Console.WriteLine(ex.Message);
                }
            }

            // Reached after quit or at end of input.
            poller.CloseConnection();
            return 0;
        }
    }
}
