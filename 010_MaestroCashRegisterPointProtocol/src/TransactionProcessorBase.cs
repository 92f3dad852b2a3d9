/*
 * Runs one transaction over a serial port as a state machine on a BackgroundWorker thread.
 * Starting from the id a subclass supplies, each step is looked up in the mapper and returns the
 * next event id, until EndEventId is reached. Helper methods open and drain the port, test the
 * link with ENQ/ACK and abort a transaction. The steps set the shared port, Result and Cancel,
 * which are copied into the worker's DoWorkEventArgs after the port is disposed, whether the loop
 * ends normally or throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Maestro.CashRegister.PointProtocol.Communication;
using Maestro.CashRegister.PointProtocol.PointProtocol;

namespace Maestro.CashRegister.PointProtocol
{
    abstract class TransactionProcessorBase
    {
        /// <summary>
        /// Indexed by the event id constants below, so the names must keep the order of ids 0 to 5.
        /// An id of 6 or more throws IndexOutOfRangeException when it is logged.
        /// </summary>
        protected string[] EventStates = { "EndEvent",
                                           "OpenSerialPort",
                                           "PrepareTransaction",
                                           "SendMessage",
                                           "ReceiveTransactionMessages",
                                           "CancelTransaction" };

        protected const int EndEventId = 0;
        protected const int OpenSerialPortEvent = 1;
        protected const int PrepareTransactionEvent = 2;
        protected const int SendMessageEvent = 3;
        protected const int ReceiveTransactionMessagesEvent = 4;
        protected const int CancelTransactionEvent = 5;

        private readonly int startEventId;
        private readonly IPointConfiguration configuration;
        /// <summary>
        /// Each step receives this instance and returns the next event id. An id with no entry
        /// makes DoWork throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<int, Func<TransactionProcessorBase, int>> eventStateMapper;

        protected BackgroundWorker BGWorker { get; set; }
        protected object Result { get; set; }
        protected bool Cancel { get; set; }
        protected SerialPort SerialPort { get; set; }

        protected TransactionProcessorBase(IPointConfiguration configuration, int startEventId, Dictionary<int, Func<TransactionProcessorBase, int>> eventStateMapper)
        {
            this.configuration = configuration;
            this.startEventId = startEventId;
            this.eventStateMapper = eventStateMapper;
        }

        /// <summary>
        /// DoWork handler for the worker. Exceptions are tracked and logged but not rethrown, so
        /// the worker still completes with Result, or with false if Result was never set.
        /// </summary>
        internal void BackgroundOperation(object sender, DoWorkEventArgs e)
        {
            BGWorker = sender as BackgroundWorker;

            try
            {
                var eventId = startEventId;

                do
                {
                    // For example, a start id of 1 runs the OpenSerialPort step, which may return
                    // 2, and so on until a step returns 0. The id is logged after its step runs,
                    // so the final "EndEvent" is logged too.
                    eventId = DoWork(eventId);

                    LogWriter.Instance.WriteToLog("Event: " + EventStates[eventId], LogWriter.LogLevelType.MediumSaving);
                } while (eventId != EndEventId);
            }
            catch (Exception ex)
            {
                Telemetry.Instance.TrackException(ex);
                Telemetry.Instance.Flush();

                LogWriter.Instance.WriteToLog("BackgroundOperation reading events exception: " + ex.Message + ", stacktrace: " + ex.StackTrace, LogWriter.LogLevelType.OnlyExceptions, true);
            }
            finally
            {
                // Runs on success and on failure, so the port is released and can be opened again
                // by the next transaction.
                if (SerialPort != null)
                {
                    SerialPort.Dispose();
                    SerialPort = null;
                }

                // When this is true, the BackgroundWorker's completion args throw
                // InvalidOperationException if their Result is read, so completion handlers must
                // check Cancelled first.
                e.Cancel = Cancel;

                // Make sure we have result always
                if (Result == null)
                {
                    // Covers a run that failed early and a cancelled run, because CancelOperation
                    // sets Result to null.
                    e.Result = false;
                }
                else
                {
                    e.Result = Result;
                }
            }
        }

        protected virtual int DoWork(int eventId)
        {
            // Virtual so a subclass can run extra work around each step before or after the mapper
            // lookup.
            return eventStateMapper[eventId](this);
        }

        protected void OpenSerialPort()
        {
            SerialPort = new SerialPort(configuration.SerialPortName)
            {
                BaudRate = configuration.SerialPortBaudRate,
                ParityBits = configuration.SerialPortParity,
                DataBits = configuration.SerialPortDataBits,
                StopBits = configuration.SerialPortStopBits,
                ReadTimeout = configuration.SerialPortReadTimeout,
                WriteTimeout = configuration.SerialPortWriteTimeout
            };

            SerialPort.Open();

            SerialPort.SetComTimeouts(10); // read operation timeout 10 ms (read existing value otherwise operation will cause an error)

            // Drains up to 100 stale bytes with the short timeout, so leftovers from an earlier
            // session are not read as replies.
            var readBuffer = new byte[100];
            SerialPort.Read(readBuffer, 100, true);

            SerialPort.SetComTimeouts((uint)SerialPort.ReadTimeout); // set correct read timeout, read operation will block if timeout is 0

            // Sends ENQ and reads one reply without checking it, which confirms that the port
            // accepts traffic.
            ConnectionTest(false);
        }

        /// <summary>
        /// Abort operation
        /// </summary>
        /// <returns>true if abort was confirmed by POS, otherwise false.</returns>
        protected bool AbortOperation()
        {
            bool aborted = false;

            // Abort handshake: send abort, expect ACK, read the TransactionAborted reply, then
            // acknowledge it.
            SerialPort.Write(PointMessages.AbortTransactionMessage, PointMessages.AbortTransactionMessage.Length);

            var ackBuffer = new byte[PointMessages.ACK.Length];

            SerialPort.Read(ackBuffer, ackBuffer.Length, true);

            // A first reply other than ACK throws, and BackgroundOperation catches and logs it.
            if (!ackBuffer.SequenceEqual(PointMessages.ACK))
                throw new ArgumentException("AbortOperation, received message was not ACK. Message: " + BitConverter.ToString(ackBuffer));

            int len = PointMessages.TransactionAborted.Length;
            var receivedMessage = new byte[len];

            LogWriter.Instance.WriteToLog("Luetaan TransactionAborted", LogWriter.LogLevelType.MediumSaving);
            SerialPort.Read(receivedMessage, len, true);

            // Any reply that is not byte-for-byte TransactionAborted leaves the result false, but
            // ACK is still sent.
            if (receivedMessage.SequenceEqual(PointMessages.TransactionAborted))
                aborted = true;

            // Send ACK
            LogWriter.Instance.WriteToLog("Kirjoitetaan ACK", LogWriter.LogLevelType.MediumSaving);
            SerialPort.Write(PointMessages.ACK, PointMessages.ACK.Length);

            return aborted;
        }

        /// <summary>
        /// Send ENQ and read ACK response from POS
        /// </summary>
        /// <param name="CheckAck">Do we read ACK response from POS</param>
        /// <returns>true if CheckAck false or ACK was read, otherwise exception throwned</returns>
        protected bool ConnectionTest(bool CheckAck)
        {
            SerialPort.Write(PointMessages.ENQ, PointMessages.ENQ.Length);

            var ackBuffer = new byte[PointMessages.ACK.Length];

            SerialPort.Read(ackBuffer, ackBuffer.Length, true);

            // With CheckAck false any reply is accepted. Failure is shown only by an exception,
            // because the method never returns false.
            if (CheckAck && !ackBuffer.SequenceEqual(PointMessages.ACK))
            {
                throw new ArgumentException("ConnectionTest, received message was not ACK. Message: " + BitConverter.ToString(ackBuffer));
            }

            return true;
        }
        /// <summary>
        /// User cancel transaction
        /// </summary>
        /// <returns>true, if cancellation was successful, otherwise returns false</returns>
        protected bool CancelOperation()
        {
            // If the abort is not confirmed, Result and Cancel stay unchanged, so the transaction
            // continues to report its own outcome.
            bool ok = AbortOperation();

            if (ok)
            {
                Result = null; // This transaction is aborted, nullify result
                Cancel = true; // User cancelled current operation
            }

            return ok;
        }
    }
}
