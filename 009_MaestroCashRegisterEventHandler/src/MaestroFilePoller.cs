/*
 * Watches a configured directory for request XML files, reads the transaction fields from each
 * one, deletes the request, starts a payment-terminal transaction and writes the outcome back to a
 * response XML file in the same directory. PollTransactionFiles must run first: it loads the
 * configuration into fields, returns the requests already waiting and builds the watcher that
 * StartFileWatcher later enables. HandleExistingFile sends those waiting files through the same
 * handler that watcher events use. fileWatcher_Created waits for the file to be free, parses it
 * and picks the terminal call from TransactionType. transaction_TransactionCompleted then turns
 * the result, or a failure built locally, into the response file. The fields companyId,
 * companyCode and tapahtumaTyyppi carry values from the request handler to the completion handler
 * and to telemetry.
 */
namespace Maestro.CashRegister.EventHandler
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using System.Timers;
    using EMVLumoProtocol.Configuration;
    using PointProtocol.Configuration;
    using Configuration;
    using PointProtocol.Communication;
    using PointProtocol.PointProtocol;


    /// <summary>
    /// Holds the watcher, the loaded configuration sections and the values that one request passes
    /// on to its completion handler, so a single instance is meant to serve the whole request and
    /// response cycle.
    /// </summary>
    public class MaestroFilePoller
    {
        #region Class variables
        /// <summary>
        /// Created by PollTransactionFiles and switched on by StartFileWatcher, so it stays null
        /// until the first of these has run.
        /// </summary>
        private FileSystemWatcher fileWatcher;
        /// <summary>
        /// Loaded in PollTransactionFiles and read by HandleExistingFile and
        /// transaction_TransactionCompleted, so both of those need PollTransactionFiles to have run
        /// first.
        /// </summary>
        private EventHandlerSection ehSection;
        /// <summary>
        /// Only the section that matches GlobalVariables.ProtocolType is loaded. The completion
        /// handler reads ResponseFile from that same section.
        /// </summary>
        private EMVLumoSection emvLumoSection;
        private PointSection pointSection;
        /// <summary>
        /// Overwritten by any request that contains a CompanyId element. A request without one
        /// keeps the value from the previous request, or this default if none came before.
        /// </summary>
        private string companyId = "Unknown";
        /// <summary>
        /// Same rule as companyId: it survives from one request to the next unless a CompanyCode
        /// element replaces it.
        /// </summary>
        private string companyCode = "000";
        /// <summary>
        /// Set by the TransactionType dispatch and read by the completion handler as the prefix of
        /// telemetry event names. An unknown type leaves the previous value in place.
        /// </summary>
        private string tapahtumaTyyppi = "";
        /// <summary>
        /// Reset to false before each lock wait and set to true by fileTimer_Elapsed on a timer
        /// thread. The wait loop in fileWatcher_Created polls it to end its retries.
        /// </summary>
        private bool bFileTimerElapsed;
        #endregion


        #region Destructor
        /// <summary>
        /// close connection to maestro file poller
        /// </summary>
        public void CloseConnection()
        {
            // CloseConnection may run before PollTransactionFiles has created a watcher, so the
            // watcher is only shut down if it exists.
            if (fileWatcher != null)
            {
                // Events are switched off before disposal so that no new Created or Renamed
                // callbacks start while the watcher is torn down.
                fileWatcher.EnableRaisingEvents = false;
                fileWatcher.Dispose();
            }
            // The protocol from Configurate is disposed whether or not a watcher existed.
            Configurate.Instance.Protocol.Dispose();
        }
        #endregion


        #region Polling files
        /// <summary>
        /// Poll Maestro transaction files
        /// </summary>
        public string[] PollTransactionFiles()
        {
            // The configuration is read again on every call, so a repeated poll picks up changed
            // settings.
            ehSection = EventHandlerSection.GetConfig();

            // Stays empty when ProtocolType is neither EmvLumo nor Point. Both the file search and
            // the watcher filter use this value.
            string requestFilename = "";
            if (GlobalVariables.ProtocolType == ProtocolTypes.EmvLumo)
            {
                emvLumoSection = EMVLumoSection.GetConfig();
                // RequestFile serves as a search pattern and as a watcher filter, so it can be an
                // exact name or can contain wildcards.
                requestFilename = emvLumoSection.RequestFile;
            }
            else if (GlobalVariables.ProtocolType == ProtocolTypes.Point)
            {
                pointSection = PointSection.GetConfig();
                requestFilename = pointSection.RequestFile;
            }


            #region If the path is not configured, throw exception
            // An empty path stops startup here. The inner exception carries the text that tells
            // the user to define the path in the config file.
            if (ehSection.MaestroFilePath.Length <= 0)
            {
                throw new Exception("Path for Maestro file is not defined", new Exception("Define the Maestro filepath to the config file"));
            }
            #endregion
            #region If the path configured does not exist, throw exception
            // The directory must already exist; it is never created here.
            if (!Directory.Exists(ehSection.MaestroFilePath))
            {
                throw new  Exception("Path for Maestro file does not exist", new Exception("\nAsetuksiin asetettu tiedostopolku on luomatta!\n\nCreate the Maestro filepath which is defined in settings"));
            }
            #endregion

            #region Find old unprocessed transaction files and process transactions for those
            // Returns full paths of requests that were already present before watching starts. The
            // caller passes each one to HandleExistingFile.
            string[] transactionFiles = Directory.GetFiles(ehSection.MaestroFilePath, requestFilename);
            #endregion

            #region Start watching for new transaction files
            // The watcher is only built here. Events begin once StartFileWatcher sets
            // EnableRaisingEvents.
            fileWatcher = new FileSystemWatcher(ehSection.MaestroFilePath);
            fileWatcher.IncludeSubdirectories = false;
            fileWatcher.Filter = requestFilename;
            fileWatcher.Created += new FileSystemEventHandler(fileWatcher_Created);
            // Renamed is handled as well, so a file that is renamed into a name matching the
            // filter is processed like a new one.
            fileWatcher.Renamed += new RenamedEventHandler(fileWatcher_Renamed);
            // Watcher errors are only logged; see fileWatcher_Error.
            fileWatcher.Error += new ErrorEventHandler(fileWatcher_Error);
            #endregion

            // Handing these files back lets the caller process the backlog before or after it
            // starts the watcher.
            return transactionFiles;
        
        }

        /// <summary>
        /// Tapahtuu maksunvälityksen sovelluksen nimetessä ilmeisesti alkuperäisen sopivaksi
        /// transaction-nimiselle tiedostolle.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // RenamedEventArgs derives from FileSystemEventArgs, so the created handler can take
            // it directly. Its FullPath holds the new name.
            LogWriter.Instance.WriteToLog("FileWatcher renamed event", LogWriter.LogLevelType.ExtendedSaving, false);
            fileWatcher_Created(sender, e);
        }


        /// <summary>
        /// Process transaction from file 
        /// </summary>
        /// <param name="file"></param>
        public void HandleExistingFile(string file)
        {
            // Strips the configured directory by character count, so the file must begin with
            // exactly the path that Directory.GetFiles returned for it. For example, "C:\M" with
            // "C:\M\req.xml" gives "\req.xml".
            string fileName = file.Remove(0, ehSection.MaestroFilePath.Length);
            //Explicitly call file created
            FileSystemEventArgs fe = new FileSystemEventArgs(WatcherChangeTypes.Created, ehSection.MaestroFilePath, fileName);
            // Runs on the caller's thread, so the caller blocks through the delay, the lock wait
            // and the parse before this call returns.
            fileWatcher_Created(this, fe);
        }


        /// <summary>
        /// Start polling files from the directory
        /// </summary>
        public void StartFileWatcher()
        {
            // Throws if PollTransactionFiles has not created fileWatcher first.
            fileWatcher.EnableRaisingEvents = true;
            LogWriter.Instance.WriteToLog("Tiedostojen pollaus aloitettu", LogWriter.LogLevelType.MinimumSaving, false);
        }




        private void fileWatcher_Error(object sender, ErrorEventArgs e)
        {
            // Only logs the error; the watcher is neither restarted nor rebuilt here.
            LogWriter.Instance.WriteToLog("fileWatcher_Error!", LogWriter.LogLevelType.OnlyExceptions, true);
        }


        /// <summary>
        /// Handle created transaction file from Maestro
        /// </summary>
        private void fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // These defaults stay in place when the request has no matching element: amount 0, and
            // an empty type that matches no dispatch branch.
            string type = "";
            string chipUsed = "";
            string filingCode = "";
            ulong amount = 0;

            // Busy-wait about 800 ms before handling the file
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            // Spins the CPU instead of sleeping. The stopwatch is checked only every 100000
            // iterations, starting at i = 0, and the loop ends once more than 800 ms have passed.
            sw.Start();
            int i = 0;
            while (true)
            {
                if (i % 100000 == 0)
                {
                    // The stopwatch is paused while it is read and then resumed, so the time spent
                    // checking counts only once it restarts.
                    sw.Stop();
                    if (sw.ElapsedMilliseconds > 800)
                    {
                        break;
                    }
                    sw.Start();
                }
                i++;
            }

            // Any exception in the handler below reaches the outer catch, which writes a failure
            // response and tries to delete the request.
            try
            {
                #region Check file existence before attempting to load
                // Do not attempt to load files that do not exist anymore
                // which is the case when file is renamed by EMVLumo
                // after created event is fired.
                if (!File.Exists(e.FullPath))
                {
                    // A vanished file gets no response and no completion call at all.
                    return;
                }
                #endregion

                LogWriter.Instance.WriteToLog("FileWatcher created: Tiedosto on olemassa.", LogWriter.LogLevelType.ExtendedSaving, false);
                #region Start a timer for file request file reading
                // A one-shot 10000 ms timer ends the lock wait. AutoReset false makes it fire only
                // once.
                bFileTimerElapsed = false;
                Timer fileTimer = new Timer(10000);
                fileTimer.AutoReset = false;
                fileTimer.Elapsed += new ElapsedEventHandler(fileTimer_Elapsed);
                fileTimer.Start();
                #endregion

                FileInfo file = new FileInfo(e.FullPath);

                // Retries as fast as it can until IsFileLocked can open the file exclusively or
                // the timer flag is set. IsFileLocked also reports a missing file as locked, so a
                // file deleted during the wait keeps the loop running until the timeout.
                do
                {
                    // Retry untill the file is unlocked or the timeout occurs.
                }
                while (!bFileTimerElapsed && IsFileLocked(file));

                // The timer is stopped and released whichever way the loop ended.
                fileTimer.Stop();
                fileTimer.Close();
                // A false flag means the file opened before the timeout and can be read. A true
                // flag leads to the timeout response below.
                if (!bFileTimerElapsed)
                {

                    LogWriter.Instance.WriteToLog("FileWatcher created: Tiedoston " + e.FullPath + " ajastin ei mennyt umpeen.", LogWriter.LogLevelType.ExtendedSaving, false);

                    XDocument xml = new XDocument();
                    // A load failure is logged and thrown on to the handler below, which answers
                    // with a failure response and deletes the request.
                    try
                    {
                        // Any load failure, such as malformed XML, an unreadable file or a missing
                        // root element, is caught right below.
                        xml = XDocument.Load(e.FullPath);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog("ERROR: FileWatcher created: XDocument.Load Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);

                        Telemetry.Instance.TrackException(ex, null, null);
                        Telemetry.Instance.Flush();
                        // A bare throw keeps the original stack trace for the outer catch.
                        throw;
                    }
                    LogWriter.Instance.WriteToLog("FileWatcher created: XDocument.Load() ok.", LogWriter.LogLevelType.ExtendedSaving, false);

                    #region Loop as long as contents is read
                    // Every Transaction element in the document is visited, and each one
                    // overwrites the locals. The last element that has a given child wins: Amount
                    // 100 and then Amount 250 gives 250. Only one transaction is started after the
                    // loop.
                    foreach (XElement transactionElement in xml.Descendants("Transaction"))
                    {
                        XElement element = transactionElement.Element("Amount");
                        if (element != null && element.Value != null)
                        {
                            // TryParse sets amount to 0 when the text is not an unsigned integer,
                            // such as "12.50" or "-5". The value is taken in hundredths, as the
                            // division by 100 below shows.
                            UInt64.TryParse(element.Value, out amount);
                        }

                        element = transactionElement.Element("TransactionType");
                        if (element != null && element.Value != null)
                        {
                            type = element.Value.Trim();
                        }

                        element = transactionElement.Element("ChipReaderUsed");
                        if (element != null && element.Value != null)
                        {
                            chipUsed = element.Value.Trim();
                        }

                        element = transactionElement.Element("FilingCode");
                        if (element != null && element.Value != null)
                        {
                            filingCode = element.Value.Trim();
                        }

                        element = transactionElement.Element("CompanyId");
                        if (element != null && element.Value != null)
                        {
                            // This writes the field, so the value carries over to later requests
                            // as well as to telemetry.
                            companyId = element.Value.Trim();
                        }
                        element = transactionElement.Element("CompanyCode");
                        if (element != null && element.Value != null)
                        {
                            companyCode = element.Value.Trim();
                        }
                    }

                    #endregion

                    #region Delete Request File
                    // The request is deleted before the transaction starts. The file is then gone
                    // from the directory before the completion handler writes the response.
                    File.Delete(e.FullPath);
                    LogWriter.Instance.WriteToLog("FileWatcher created: Request-tiedoston poisto ok", LogWriter.LogLevelType.ExtendedSaving, false);
                    #endregion

                    Transaction transaction = new Transaction();
                    // The handler is attached before any async call starts, so the result comes
                    // back to transaction_TransactionCompleted.
                    transaction.TransactionCompleted += new Maestro.CashRegister.TransactionCompletedEventHandler(transaction_TransactionCompleted);

                    #region Set company id key
                    // Telemetry context properties are set only when the value is non-empty, so an
                    // empty CompanyId element leaves the previous context in place.
                    if (!string.IsNullOrEmpty(companyId))
                    {
                        Telemetry.Instance.Context.Properties["Asiakas"] = companyId;
                        Telemetry.Instance.Context.User.Id = companyId;
                    }
                    if (!string.IsNullOrEmpty(companyCode))
                    {
                        Telemetry.Instance.Context.Properties["Firmakoodi"] = companyCode;
                        Telemetry.Instance.Context.User.AccountId = companyCode;
                    }
                    #endregion

                    // Converts hundredths to a decimal sum for telemetry, for example 1250 becomes
                    // 12.5.
                    double value = (double)amount / 100;
                    var eventProps = new Dictionary<string, double>
                    {
                        { "Summa", value }
                    };

                    // A TransactionType outside 1, 2, 3, 4, 6 and 7 starts no transaction and
                    // brings no completion call, so no response file is written, yet "Transaction
                    // ok" is still logged below.
                    if (type == "1")
                    {
                        tapahtumaTyyppi = "Osto";

                        //Send an event
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi, null, eventProps);

                        // ManualConfirmationEnabled is chosen only when ChipReaderUsed is "1" and
                        // the protocol is Point. Every other purchase uses
                        // TransactionOptions.None.
                        if (chipUsed == "1" && GlobalVariables.ProtocolType == ProtocolTypes.Point)
                        {
                            transaction.PurchaseTransactionAsync(amount, Transaction.TransactionOptions.ManualConfirmationEnabled, Transaction.PaymentMethodRestrictions.None);
                        }
                        else
                        {
                            transaction.PurchaseTransactionAsync(amount, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
                        }
                    }
                    else if (type == "2")
                    {
                        tapahtumaTyyppi = "Rahan nosto";

                        //Send an event
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi, null, eventProps);
                        // Type 2 calls the same purchase method with the same options as a plain
                        // type 1 purchase; only the telemetry event name differs.
                        transaction.PurchaseTransactionAsync(amount, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
                    }
                    else if (type == "3")
                    {
                        tapahtumaTyyppi = "Hyvitys";

                        //Send an event
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi, null, eventProps);
                        // Refunds pass FilingCode from the request. The boolean is false for type
                        // 3 and true for type 4.
                        transaction.RefundTransactionAsync(amount, filingCode, false);
                    }
                    else if (type == "4")
                    {
                        tapahtumaTyyppi = "Bonuksen hyvitys";

                        //Send an event
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi, null, eventProps);
                        transaction.RefundTransactionAsync(amount, filingCode, true);
                    }
                    else if (type == "6")
                    {
                        tapahtumaTyyppi = "Bonus";

                        //Send an event
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi, null, eventProps);
                        // Types 6 and 7 both call ReadBonusInformation and differ only in the
                        // boolean.
                        transaction.ReadBonusInformation(amount, false);
                    }
                    else if (type == "7")
                    {
                        tapahtumaTyyppi = "Henkilökunta tunnistus";

                        //Send an event
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi, null, null);
                        transaction.ReadBonusInformation(amount, true);
                    }

                    // Logged once dispatch returns. The async calls finish later, through the
                    // completion handler.
                    LogWriter.Instance.WriteToLog("FileWatcher created: Transaction ok", LogWriter.LogLevelType.ExtendedSaving, false);
                }
                else
                {
                    // On the timeout path the request file was never parsed. A failure is built
                    // locally and sent straight to the completion handler.
                    LogWriter.Instance.WriteToLog("ERROR: FileWatcher created: Tiedostoajastin laukesi", LogWriter.LogLevelType.ExtendedSaving, false);

                    // With Results null the completion handler takes its no-results branch. Its
                    // TransactionErrorCode must be well-formed FailureInfo XML, because some
                    // branches parse it.
                    TransactionCompletedEventArgs ev = new TransactionCompletedEventArgs(null, true, null);
                    ev.TransactionErrorCode = "<FailureInfo><Description>Maestron luoman tiedoston lukeminen epäonnistui annetussa ajassa! Ole hyvä ja kokeile uudelleen!</Description></FailureInfo>";
                    ev.Results = null;
                    transaction_TransactionCompleted(this, ev);

                    try
                    {
                        // The request is deleted only after the failure response has been
                        // attempted, and a failed delete is logged rather than rethrown.
                        File.Delete(e.FullPath);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog("ERROR: Maestron luoman tiedoston poistaminen epäonnistui! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);

                        Telemetry.Instance.TrackException(ex, null, null);
                        Telemetry.Instance.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches the rethrown XDocument.Load error, so a bad request ends here after
                // being logged twice.
                LogWriter.Instance.WriteToLog("ERROR: FileWatcher created - Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);

                Telemetry.Instance.TrackException(ex, null, null);
                Telemetry.Instance.Flush();

                // Built the same way as the timeout failure, so it goes through the same
                // no-results branch of the completion handler.
                TransactionCompletedEventArgs ev = new TransactionCompletedEventArgs(null, true, null);
                // ex.Message is escaped, since the string is later parsed as XML in the completion
                // handler.
                ev.TransactionErrorCode = "<FailureInfo><Description>Maestron luoman tiedoston lukeminen epäonnistui! Ole hyvä ja käynnistä Maestro Emv Poller sekä pääte uudelleen!\n" + System.Security.SecurityElement.Escape(ex.Message) + "</Description></FailureInfo>";
                ev.Results = null;
                transaction_TransactionCompleted(this, ev);

                try
                {
                    // The request may already be gone if the exception came after the delete
                    // above. A failed delete is logged and tracked, never rethrown.
                    File.Delete(e.FullPath);
                }
                catch (Exception deleteEx)
                {
                    LogWriter.Instance.WriteToLog("ERROR: Maestron luoman tiedoston poistaminen epäonnistui! Exception: " + deleteEx.ToString() + ", InnerException: " + deleteEx.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);

                    Telemetry.Instance.TrackException(deleteEx, null, null);
                    Telemetry.Instance.Flush();
                }
            }
        }
        #endregion








        /// <summary>
        /// With Point the receipt is fetched asynchronously and shown by
        /// transaction_GetTransactionReceiptCompleted. For any other protocol,
        /// Transaction.GetTransactionReceipt is called and no handler is attached here.
        /// </summary>
        public void GetTransactionReceipt()
        {
            Transaction transaction = new Transaction();
            if (GlobalVariables.ProtocolType == ProtocolTypes.Point)
            {
                transaction.TransactionCompleted += new Maestro.CashRegister.TransactionCompletedEventHandler(transaction_GetTransactionReceiptCompleted);
                // Asks for the transaction as of the current time, with "0" as the second
                // argument.
                transaction.RetrieveTransactionAsync(DateTime.Now, "0");
            }
            else
            {
                transaction.GetTransactionReceipt();
            }
        }
        /// <summary>
        /// Test the connection to the payment terminal and notify the user
        /// </summary>
        public void TestConnection()
        {
            // Shows the result of ConnectionTest as a tooltip and logs it; no exception reaches
            // the caller.
            LogWriter.Instance.WriteToLog("Tehdään yhteystesti", LogWriter.LogLevelType.ExtendedSaving, false);

            if (ConnectionTest())
            {
                NotificationMessageService.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Info, "Yhteystesti", "Yhteys maksupäätteeseen on kunnossa");
                LogWriter.Instance.WriteToLog("Yhteys OK", LogWriter.LogLevelType.ExtendedSaving, false);
            }
            else
            {
                NotificationMessageService.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Yhteystesti", "Yhteys maksupäätteeseen ei onnistu!");
                LogWriter.Instance.WriteToLog("Yhteys ei ole kunnossa", LogWriter.LogLevelType.ExtendedSaving, false);
            }
        }
        /// <summary>
        /// Send ENQ to the payment terminal and check that ACK is received
        /// </summary>
        public bool ConnectionTest()
        {
            // Stays false unless exactly the ACK bytes come back.
            bool returnValue = false;

            // SerialPort
            Maestro.CashRegister.PointProtocol.Communication.SerialPort serialPort = null;

            try
            {
                // PointSection
                PointSection pointSection = PointSection.GetConfig();

                // Create serial port
                serialPort = new Maestro.CashRegister.PointProtocol.Communication.SerialPort(pointSection.SerialPortName);
                // Baud rate, data bits and timeouts are parsed from config strings with int.Parse.
                // A malformed value throws, and the catch below turns that into a false result.
                serialPort.BaudRate = int.Parse(pointSection.GetSerialPortBaudRate());
                serialPort.ParityBits = pointSection.GetSerialPortParity();
                serialPort.DataBits = int.Parse(pointSection.GetSerialPortDataBits());
                serialPort.StopBits = pointSection.GetSerialPortStopBits();
                serialPort.ReadTimeout = int.Parse(pointSection.SerialPortReadTimeout);
                serialPort.WriteTimeout = int.Parse(pointSection.SerialPortWriteTimeout);

                // Open serial port
                serialPort.Open();

                // Write contents and wait for ACK
                serialPort.Write(PointMessages.ENQ, PointMessages.ENQ.Length);
                // The buffer is sized to the ACK message, so exactly that many bytes are read and
                // then compared.
                byte[] readBytes = new byte[PointMessages.ACK.Length];
                serialPort.Read(readBytes, readBytes.Length, true);
                // SequenceEqual compares byte by byte. Any other reply, including a different
                // length, gives false.
                if (readBytes.SequenceEqual(PointMessages.ACK))
                {
                    returnValue = true;
                }
                else
                {
                    returnValue = false;
                }
            }
            catch (SerialPortException)
            {
                // A serial port failure simply means the test failed.
                returnValue = false;
            }
            catch
            {
                // Any other exception, such as a config parse error, also ends in a false result.
                returnValue = false;
            }
            finally
            {
                // Dispose serial port
                if (serialPort != null)
                {
                    // The port is released on every path, including when Open failed after
                    // construction.
                    serialPort.Dispose();
                }
            }

            return returnValue;
        }

        #region Transaction event handlers
                /// <summary>
        /// Hanlder for transaction complete
        /// </summary>
        private void transaction_GetTransactionReceiptCompleted(object sender, TransactionCompletedEventArgs e)
        {
            // Runs when the Point receipt retrieval started by GetTransactionReceipt completes.
            LogWriter.Instance.WriteToLog("Viimeisimmän tapahtuman kuitti haettu", LogWriter.LogLevelType.ExtendedSaving, false);

            if (e.Results != null)
            {
                // Prefers the payer receipt, then the payee receipt, and shows an empty body if
                // both are null.
                NotificationMessageService.Instance.ShowMessageBox(
                NotificationMessageService.MessageBoxIconType.Info,
                "Viimeisimmän tapahtuman tiedot",
                ((e.Results.PayersReceipt != null) ? e.Results.PayersReceipt : ((e.Results.PayeesReceipt != null) ? e.Results.PayeesReceipt : String.Empty)));
            }
            else
            {
                // A null Results is shown as a failed retrieval with a hint to check the terminal
                // connection.
                NotificationMessageService.Instance.ShowMessageBox(NotificationMessageService.MessageBoxIconType.Info, "Viimeisimmän tapahtuman tiedot", "Tietojen haku epäonnistui.\n\nTarkista että yhteys maksupäätteeseen toimii.");
            }
        }


        public void SendTransactionBatch()
        {
            // Uses a fresh Transaction with no completion handler, so the outcome is not observed
            // here.
            new Transaction().SendTransactionBatch();
        }

        public void GetTransactionBatchReport()
        {
            // Same pattern as SendTransactionBatch: a new Transaction each call and no handler
            // attached.
            new Transaction().GetTransactionBatchReport();
        }

        private void fileTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread. The lock wait loop in fileWatcher_Created reads this flag to
            // stop retrying.
            bFileTimerElapsed = true;
        }


        #endregion

        #region File operations
        /// <summary>
        /// Detect if the file is locked
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool IsFileLocked(FileInfo file)
        {
            // Tries an exclusive read-write open. If another process has the file open, the open
            // fails with an IOException.
            FileStream stream = null;

            try
            {
                // FileNotFoundException derives from IOException, so a missing file also counts as
                // locked. Other failures, such as UnauthorizedAccessException, are not caught and
                // reach the caller.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // The test stream is closed at once so that the check itself does not keep the
                // file locked.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Detect if the file is free for reading and writing.
        /// </summary>
        /// <param name="filePath">The file to be checked.</param>
        /// <returns>True if the file is free for reading and writing and false otherwise.</returns>
        private static bool IsFileFree(string filePath)
        {
            // FileMode.OpenOrCreate creates a missing file and then reports it as free.
            try
            {
                using (FileStream stream =
                        new FileStream(filePath, FileMode.OpenOrCreate))
                {
                    //no errors means that the file is ready for reading and writing
                    return true;
                }
            }
            catch (IOException ioe)
            {
                //IO exception means that the file is still being copied or not ready for other reasons
                ioe.GetBaseException().ToString();
                // Any IOException while opening is reported as not free.
                return false;
            }

        }
        #endregion

        /// <summary>
        /// Hanlder for transaction complete
        /// </summary>
        private void transaction_TransactionCompleted(object sender, Maestro.CashRegister.TransactionCompletedEventArgs e)
        {
            // Receives both terminal results and locally built failures. It always answers through
            // the response file named in the active protocol section.
            string paymentMethod = "";
            string cardName = "";
            int index_def = 0;
            int index_end = 0;

            // The response is first saved completely to TempResponse.xml in the request directory
            // and only then copied to the response name, so the response file only ever receives a
            // document that was already fully saved.
            string path_maestro_temp_resp = Path.Combine(ehSection.MaestroFilePath, "TempResponse.xml");
            string path_maestro_resp = "";

            if (GlobalVariables.ProtocolType == ProtocolTypes.EmvLumo)
            {
                // Uses the protocol section that PollTransactionFiles loaded, so that call must
                // have run for the same protocol.
                path_maestro_resp = Path.Combine(ehSection.MaestroFilePath, emvLumoSection.ResponseFile);
            }
            else if (GlobalVariables.ProtocolType == ProtocolTypes.Point)
            {
                path_maestro_resp = Path.Combine(ehSection.MaestroFilePath, pointSection.ResponseFile);
            }


            LogWriter.Instance.WriteToLog("Suoritus valmis, kirjoitetaan paluutiedosto", LogWriter.LogLevelType.ExtendedSaving, true);

            try
            {
                // A non-null Results gets the full response with receipts. A null Results gets a
                // short failure response chosen from the branches below.
                if (e.Results != null)
                {
                    #region Payment method
                    // Maps result types to response codes: CreditCard gives "1", BankCard and
                    // CashWithdrawal give "2", Refund gives "3" and anything else gives "0".
                    if (e.Results.PaymentMethod == TransactionResult.PaymentMethodType.CreditCard)
                    {
                        paymentMethod = "1";
                    }
                    else if (e.Results.PaymentMethod == TransactionResult.PaymentMethodType.BankCard)
                    {
                        paymentMethod = "2";
                    }
                    else if (e.Results.PaymentMethod == TransactionResult.PaymentMethodType.CashWithdrawal)
                    {
                        paymentMethod = "2";
                    }
                    else if (e.Results.PaymentMethod == TransactionResult.PaymentMethodType.Refund)
                    {
                        paymentMethod = "3";
                    }
                    else
                    {
                        paymentMethod = "0";
                    }
                    #endregion

                    LogWriter.Instance.WriteToLog("Suoritus valmis, haetaan kuittitiedot", LogWriter.LogLevelType.ExtendedSaving, true);
                    #region Receipts
                    // Null receipts become empty strings so that the string operations below
                    // cannot fail.
                    string payersReceipt = ((e.Results.PayersReceipt != null) ? e.Results.PayersReceipt : String.Empty);
                    string payeesReceipt = ((e.Results.PayeesReceipt != null) ? e.Results.PayeesReceipt : String.Empty);
                    LogWriter.Instance.WriteToLog("Suoritus valmis, kuittitiedot haettu ", LogWriter.LogLevelType.ExtendedSaving, true);

                    // Point receipts break lines with "\n" and others with "\r\n". Either way each
                    // break becomes "|", so "A\r\nB" is written as "A|B".
                    if (GlobalVariables.ProtocolType == ProtocolTypes.Point)
                    {
                        payersReceipt = payersReceipt.Replace("\n", "|");
                    }
                    else
                    {
                        payersReceipt = payersReceipt.Replace("\r\n", "|");

                        #region Card definition
                        // IndexOf returns -1 when "SELITE:" is absent, which gives 6 after adding
                        // 7, so a value of 7 or more means the label was found. For example,
                        // "SELITE: VISA\r\n" yields "VISA" after Trim.
                        index_def = payeesReceipt.IndexOf("SELITE:") + 7;
                        // The search starts after the label and looks for the first "\r\n". This
                        // only works because the payee receipt keeps its line breaks until the
                        // replacement below.
                        if (index_def >= 7)
                        {
                            index_end = payeesReceipt.IndexOf("\r\n", index_def);
                        }
                        // When no line break follows the label, IndexOf returns -1, or index_end
                        // keeps 0 if the label was missing; either way the card name is empty.
                        if ((index_def >= 7) && (index_end > index_def))
                        {
                            cardName = payeesReceipt.Substring(index_def, index_end - index_def).Trim();
                        }
                        else
                        {
                            cardName = "";
                        }
                        #endregion
                    }
                    #region Replace new lines with |
                    if (GlobalVariables.ProtocolType == ProtocolTypes.Point)
                    {
                        // Done after the card name has been extracted, because that search relies
                        // on the original "\r\n" breaks.
                        payeesReceipt = payeesReceipt.Replace("\n", "|");
                    }
                    else
                    {
                        payeesReceipt = payeesReceipt.Replace("\r\n", "|");
                    }
                    #endregion

                    #region If refund, do not print payee receipt
                    // Cleared after the card name has been extracted, so a refund still fills
                    // Definition but sends an empty PayeesReceipt.
                    if (e.Results.PaymentMethod == TransactionResult.PaymentMethodType.Refund)
                        payeesReceipt = "";
                    #endregion

                    #region Debugging failing transaction (empty parameters)
                    LogWriter.Instance.WriteToLog("Suoritus valmis, tarkistetaan että tiedot löytyy", LogWriter.LogLevelType.ExtendedSaving, true);
                    // These checks only log. The response is still written, with an empty element
                    // for each missing value.
                    if (e.Results.TimeStamp == null)
                    {
                        LogWriter.Instance.WriteToLog("Timestamp tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (e.Results.PosId == null)
                    {
                        LogWriter.Instance.WriteToLog("PosId tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (e.Results.TerminalId == null)
                    {
                        LogWriter.Instance.WriteToLog("TerminalId tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (e.Results.MerchantId == null)
                    {
                        LogWriter.Instance.WriteToLog("MerchantId tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (e.Results.SettlementId == null)
                    {
                        LogWriter.Instance.WriteToLog("SettlementId tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (e.Results.CardName == null)
                    {
                        LogWriter.Instance.WriteToLog("CardName tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (e.Results.ConfirmationId == null)
                    {
                        LogWriter.Instance.WriteToLog("ConfirmationId tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (e.Results.TransactionReference == null)
                    {
                        LogWriter.Instance.WriteToLog("TransactionReference tieto puutteellinen palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (String.IsNullOrEmpty(payeesReceipt))
                    {
                        LogWriter.Instance.WriteToLog("Kauppiaan kuittitieto tyhjä palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    if (String.IsNullOrEmpty(payersReceipt))
                    {
                        LogWriter.Instance.WriteToLog("Asiakkaan kuittitieto tyhjä palautussanomassa", LogWriter.LogLevelType.ExtendedSaving, false);
                    }
                    #endregion

                    #region Write response file
                    // Create response XML
                    XDocument xmlDoc = new XDocument(
                        new XDeclaration("1.0", "utf-8", null),
                            new XElement("TransactionResponse",
                                new XElement("Result", (!e.Cancelled) ? "Success" : "Failed"),
                                new XElement("Timestamp", (e.Results.TimeStamp != null) ? e.Results.TimeStamp.ToString() : String.Empty),
                                new XElement("PosId", (e.Results.PosId != null) ? e.Results.PosId.ToString() : String.Empty),
                                new XElement("TerminalId", (e.Results.TerminalId != null) ? e.Results.TerminalId.ToString() : String.Empty),
                                new XElement("MerchantId", (e.Results.MerchantId != null) ? e.Results.MerchantId.ToString() : String.Empty),
                                new XElement("Amount", e.Results.ChargedAmount.ToString()),
                                new XElement("SettlementId", (e.Results.SettlementId != null) ? e.Results.SettlementId : String.Empty),
                                new XElement("CardName", (e.Results.CardName != null) ? e.Results.CardName.ToString() : String.Empty),
                                new XElement("ConfirmationId", (e.Results.ConfirmationId != null) ? e.Results.ConfirmationId.ToString() : String.Empty),
                                new XElement("PaymentMethod", paymentMethod),
                                new XElement("FilingCode", (e.Results.TransactionReference != null) ? e.Results.TransactionReference : String.Empty),
                                new XElement("ChipUsed", (e.Results.PrintPayeeReceipt == TransactionResult.PrintPayeeReceiptType.YesSigning) ? "Yes" : "No"),
                                new XElement("Definition", cardName),
                                new XElement("Info", (e.TransactionErrorCode != null && e.TransactionErrorCode.Length > 0) ? XElement.Parse(e.TransactionErrorCode) : new XElement("FailureInfo")),
                                new XElement("PayeesReceipt", payeesReceipt),
                                new XElement("PayersReceipt", payersReceipt)
                            )
                        );
                    #endregion
                    // Building the document before this save runs XElement.Parse on
                    // TransactionErrorCode. Malformed XML throws there, and the catch at the end
                    // then writes no response. ChipUsed is "Yes" only when PrintPayeeReceipt is
                    // YesSigning.
                    xmlDoc.Save(path_maestro_temp_resp);
                    // File.Copy without overwrite fails if the target exists, so the old response
                    // is deleted first. Deleting a missing file does not throw.
                    File.Delete(path_maestro_resp);
                    File.Copy(path_maestro_temp_resp, path_maestro_resp);
                    // The temporary file is removed once its content has been copied to the
                    // response name.
                    File.Delete(path_maestro_temp_resp);

                    #region Analytics - Send an event if the transaction succeeded
                    if (!e.Cancelled)
                    {
                        // ChargedAmount is in hundredths, so 4990 is reported as 49.9.
                        double value = e.Results.ChargedAmount / 100d;
                        var eventProps = new Dictionary<string, string>
                        {
                            { "Kortti", (e.Results.CardName != null) ? e.Results.CardName.ToString() : String.Empty }
                        };
                        var eventValues = new Dictionary<string, double>
                        {
                            { "Summa", value }
                        };

                        // The event name is the request's tapahtumaTyyppi with a suffix added, so
                        // it depends on the last dispatched request.
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi + "tapahtuma onnistui", eventProps, eventValues);
                    }
                    else
                    {
                        // The full error XML, unshortened, becomes the telemetry property.
                        string errorCode = "";
                        if (e.TransactionErrorCode != null && e.TransactionErrorCode.Length > 0)
                        {
                            errorCode = e.TransactionErrorCode;
                        }
                        var eventProps = new Dictionary<string, string>
                        {
                            { "Virhekoodi", errorCode }
                        };
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi + "tapahtuma epäonnistui", eventProps, null);
                    }
                    #endregion
                }
                else
                {
                    #region Transaction was cancelled by merchant - Write response file
                    // A Point cancellation without results gets a fixed failure response with no
                    // receipt or amount fields.
                    if (GlobalVariables.ProtocolType == ProtocolTypes.Point && e.Cancelled == true)
                    {
                        // Create response XML
                        XDocument xmlDoc = new XDocument(
                            new XDeclaration("1.0", "utf-8", null),
                                new XElement("TransactionResponse",
                                    new XElement("Result", (!e.Cancelled) ? "Success" : "Failed"),
                                    new XElement("Info", "<FailureInfo><Code></Code><Description>Tapahtuma keskeytetty</Description></FailureInfo>")
                                )
                            );
                        // Same temp, delete and copy sequence as the full response above.
                        xmlDoc.Save(path_maestro_temp_resp);
                        File.Delete(path_maestro_resp);
                        File.Copy(path_maestro_temp_resp, path_maestro_resp);
                        File.Delete(path_maestro_temp_resp);

                        LogWriter.Instance.WriteToLog("Tapahtuma keskeytetty!", LogWriter.LogLevelType.MinimumSaving, false);

                        #region Analytics - Send an event if the transaction was cancelled
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi + "tapahtuma keskeytetty", null, null);
                        #endregion
                    }
                    #endregion
                    #region Transaction error - Write response file
                    else if (GlobalVariables.ProtocolType == ProtocolTypes.Point && e.TransactionErrorCode != null)
                    {
                        //Get a substring to make sure that there are no errors wit too long strings
                        string response = "";
                        // Both the description and the telemetry value keep at most the first 1000
                        // characters, so 1500 characters of error text become 1000.
                        string errorCode = "";
                        response = "<FailureInfo>";
                        response += "<Code></Code>";
                        response += "<Description>";
                        response += (e.TransactionErrorCode.ToString().Length > 1000) ? e.TransactionErrorCode.ToString().Substring(0, 1000) : e.TransactionErrorCode.ToString();
                        errorCode = (e.TransactionErrorCode.ToString().Length > 1000) ? e.TransactionErrorCode.ToString().Substring(0, 1000) : e.TransactionErrorCode.ToString();
                        response += "</Description>";
                        response += "</FailureInfo>";

                        // The log gets the full error text, not the shortened version.
                        LogWriter.Instance.WriteToLog(e.TransactionErrorCode.ToString(), LogWriter.LogLevelType.OnlyExceptions, false);

                        // Create response XML
                        XDocument xmlDoc = new XDocument(
                            new XDeclaration("1.0", "utf-8", null),
                                new XElement("TransactionResponse",
                                    new XElement("Result", "Failed"),
                                    new XElement("Info", response)
                                )
                            );
                        // Written through the temporary file as in the other branches.
                        xmlDoc.Save(path_maestro_temp_resp);
                        File.Delete(path_maestro_resp);
                        File.Copy(path_maestro_temp_resp, path_maestro_resp);
                        File.Delete(path_maestro_temp_resp);

                        #region Analytics - Send an event if the transaction failed
                        var eventProps = new Dictionary<string, string>
                        {
                            { "Virhekoodi", errorCode }
                        };
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi + "tapahtuma virhe", eventProps, null);
                        #endregion
                    }
                    #endregion
                    #region Transaction 9999 error - Write response file
                    else
                    {
                        // Handles every remaining case: any protocol other than Point, or Point
                        // with neither a cancellation nor an error code. Code 9999 marks a failure
                        // without a specific cause.
                        string response = "";
                        string errorCode = "";
                        response = "<FailureInfo>";
                        response += "<Code>9999</Code>";
                        response += "<Description>";

                        // The error text is shortened to 1000 characters and then escaped before
                        // going into the description. The telemetry value is shortened but not
                        // escaped.
                        if (e.Error != null)
                        {
                            //Get a substring to make sure that there are no errors wit too long strings
                            // The text is escaped, since the response is parsed as XML below.
                            response += System.Security.SecurityElement.Escape((e.Error.ToString().Length > 1000) ? e.Error.ToString().Substring(0, 1000) : e.Error.ToString());
                            errorCode = (e.Error.ToString().Length > 1000) ? e.Error.ToString().Substring(0, 1000) : e.Error.ToString();
                        }
                        else
                        {
                            // The description and the telemetry value get the same fixed text when
                            // no exception object is present.
                            response += "Korttimaksun käsittelyssä tapahtui virhe. Varmista että pollerin ja maksupäätteen välinen yhteys on kunnossa. Ole hyvä ja yritä muodostaa korttimaksutapahtuma uudestaan.";
                            errorCode = "Korttimaksun käsittelyssä tapahtui virhe. Varmista että pollerin ja maksupäätteen välinen yhteys on kunnossa. Ole hyvä ja yritä muodostaa korttimaksutapahtuma uudestaan.";
                        }
                        response += "</Description>";
                        response += "</FailureInfo>";

                        // Logs the error code only when both an error code and an exception are
                        // present; otherwise it logs the built response.
                        if (e.TransactionErrorCode != null && e.Error != null)
                        {
                            LogWriter.Instance.WriteToLog((e.TransactionErrorCode != null) ? e.TransactionErrorCode.ToString() : e.Error.ToString(), LogWriter.LogLevelType.OnlyExceptions, false);
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(response, LogWriter.LogLevelType.OnlyExceptions, false);
                        }

                        // Create response XML
                        XDocument xmlDoc = new XDocument(
                            new XDeclaration("1.0", "utf-8", null),
                                new XElement("TransactionResponse",
                                    new XElement("Result", "Failed"),
                                    new XElement("Info", (e.TransactionErrorCode != null) ? XElement.Parse(e.TransactionErrorCode) : XElement.Parse(response))
                                )
                            );
                        // Info holds the parsed TransactionErrorCode when there is one, such as
                        // the failures built locally in fileWatcher_Created. Otherwise it holds
                        // the parsed 9999 response built above.
                        xmlDoc.Save(path_maestro_temp_resp);
                        File.Delete(path_maestro_resp);
                        File.Copy(path_maestro_temp_resp, path_maestro_resp);
                        File.Delete(path_maestro_temp_resp);

                        #region Analytics - Send an event if the transaction failed
                        var eventProps = new Dictionary<string, string>
                        {
                            { "Virhekoodi", errorCode }
                        };
                        // The 9999 branch gets its own event suffix, so it can be told apart from
                        // the Point error branch in telemetry.
                        Telemetry.Instance.TrackEvent(tapahtumaTyyppi + "tapahtuma 9999 virhe", eventProps, null);
                        #endregion
                    }
                    #endregion
                }
                // Reached after whichever branch ran has written its response.
                LogWriter.Instance.WriteToLog("Paluutiedosto tallennettu onnistuneesti!", LogWriter.LogLevelType.ExtendedSaving, true);
            }
            catch (Exception ex)
            {
                // A failure while building or writing the response is only logged and tracked, so
                // the requester gets no response file for this request.
                LogWriter.Instance.WriteToLog("Ohjelman suorituksessa tapahtui virhe! transaction_TransactionCompleted() - Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);

                Telemetry.Instance.TrackException(ex, null, null);
                Telemetry.Instance.Flush();
            }
        }
        #endregion

    }
}
