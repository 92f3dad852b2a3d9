using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maestro.CashRegister.PointProtocol.PointProtocol;

namespace Maestro.CashRegister.PointProtocol
{
    /// <summary>
    /// Runs one Point terminal transaction at a time on a BackgroundWorker. Each run opens the serial
    /// port, sends one TransactionRequestEx2 message and reads status and result messages until the
    /// terminal ends the transaction, then closes the port. Status messages are reported through
    /// TransactionStateChanged, and the end through TransactionCompleted.
    /// </summary>
    internal class PointTransaction
    {
        private readonly IPointConfiguration configuration;
        private BackgroundWorker worker;
        /// <summary>
        /// Timestamp of the last first-sent purchase; a resent purchase (for example with an
        /// authorization code) carries the same timestamp.
        /// </summary>
        private DateTime purchaseTimestamp;

        internal PointTransaction(IPointConfiguration configuration)
        {
            this.configuration = configuration;
        }

        internal event PointTransactionCompletedEventHandler TransactionCompleted;

        internal event PointTransactionStateEventHandler TransactionStateChanged;

        internal bool IsActive()
        {
            return worker != null && worker.IsBusy;
        }

        /// <summary>
        /// Aborts the running transaction. With no transaction running (for example when the
        /// terminal waits for the till's decision on a suspended purchase) the abort is sent in a
        /// run of its own.
        /// </summary>
        internal void CancelTransaction()
        {
            if (IsActive())
                worker.CancelAsync();
            else
                Start(new Processor(configuration, Processor.CancelMapper, null));
        }

        internal void PurchaseTransactionAsync(ulong amount, Transaction.TransactionOptions options, Transaction.PaymentMethodRestrictions restrictions, string authorizationCode, uint cashRegisterNumber, bool firstSend)
        {
            if (firstSend)
                purchaseTimestamp = DateTime.Now;
            DateTime timestamp = purchaseTimestamp;
            StartTransaction(() => {
                var request = CreateRequest(TransactionMessage.TransactionType.NormalPurchase, cashRegisterNumber, timestamp);
                request.Amount = amount;
                request.ForceAuthorization = (options & Transaction.TransactionOptions.ForceAuthorization) != 0 ? TransactionRequestEx2Message.Enabled.Yes : TransactionRequestEx2Message.Enabled.No;
                request.HandleCardNumberManual = (options & Transaction.TransactionOptions.ManualCardNumber) != 0 ? TransactionRequestEx2Message.Enabled.Yes : TransactionRequestEx2Message.Enabled.No;
                request.PaymentMethodRestriction = (TransactionRequestEx2Message.PaymentMethodRestrictionFlags)restrictions;
                request.AuthorizationCode = authorizationCode;
                return request;
            });
        }

        internal void ReversalTransactionAsync(DateTime timestamp, string transactionId, uint cashRegisterNumber)
        {
            StartTransaction(() => {
                var request = CreateRequest(TransactionMessage.TransactionType.Reversal, cashRegisterNumber, timestamp);
                request.TransactionID = uint.Parse(transactionId);
                return request;
            });
        }

        internal void RefundTransactionAsync(ulong amount, uint cashRegisterNumber)
        {
            StartTransaction(() => {
                var request = CreateRequest(TransactionMessage.TransactionType.Refund, cashRegisterNumber, DateTime.Now);
                request.Amount = amount;
                return request;
            });
        }

        /// <summary>
        /// Asks the terminal for the result of an earlier transaction; transaction id "0" means the
        /// last one.
        /// </summary>
        internal void RetrieveTransactionAsync(DateTime timestamp, string transactionId, uint cashRegisterNumber)
        {
            StartTransaction(() => {
                var request = CreateRequest(TransactionMessage.TransactionType.Retrieve, cashRegisterNumber, timestamp);
                request.TransactionID = uint.Parse(transactionId);
                return request;
            });
        }

        private static TransactionRequestEx2Message CreateRequest(TransactionMessage.TransactionType type, uint cashRegisterNumber, DateTime timestamp)
        {
            var request = TransactionRequestEx2Message.CreateMessageByType(type);
            request.ECRNumber = cashRegisterNumber;
            request.Timestamp = timestamp;
            return request;
        }

        private void StartTransaction(Func<TransactionRequestEx2Message> createRequest)
        {
            Start(new Processor(configuration, Processor.TransactionMapper, createRequest));
        }

        private void Start(Processor processor)
        {
            var newWorker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            newWorker.DoWork += processor.BackgroundOperation;
            newWorker.ProgressChanged += (sender, e) => TransactionStateChanged?.Invoke(this, new PointTransactionStateEventArgs((TransactionStatusMessage)e.UserState));
            newWorker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker = newWorker;
            newWorker.RunWorkerAsync();
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result throws when the run was cancelled or failed, so it is read only otherwise.
            object result = (e.Cancelled || e.Error != null) ? null : e.Result;
            var args = new PointTransactionCompletedEventArgs(e.Error, e.Cancelled, null)
            {
                EndResults = result as TransactionResultExMessage,
                EndStatus = result as TransactionStatusMessage
            };
            TransactionCompleted?.Invoke(this, args);
        }

        /// <summary>
        /// The steps of one run: OpenSerialPort, PrepareTransaction, SendMessage and
        /// ReceiveTransactionMessages, or OpenSerialPort and CancelTransaction for an abort alone.
        /// </summary>
        private sealed class Processor : TransactionProcessorBase
        {
            internal static readonly Dictionary<int, Func<TransactionProcessorBase, int>> TransactionMapper = new Dictionary<int, Func<TransactionProcessorBase, int>>
            {
                { OpenSerialPortEvent, p => ((Processor)p).Open(PrepareTransactionEvent) },
                { PrepareTransactionEvent, p => ((Processor)p).PrepareTransaction() },
                { SendMessageEvent, p => ((Processor)p).SendMessage() },
                { ReceiveTransactionMessagesEvent, p => ((Processor)p).ReceiveTransactionMessages() },
                { CancelTransactionEvent, p => ((Processor)p).CancelTransaction(ReceiveTransactionMessagesEvent) }
            };

            internal static readonly Dictionary<int, Func<TransactionProcessorBase, int>> CancelMapper = new Dictionary<int, Func<TransactionProcessorBase, int>>
            {
                { OpenSerialPortEvent, p => ((Processor)p).Open(CancelTransactionEvent) },
                { CancelTransactionEvent, p => ((Processor)p).CancelTransaction(EndEventId) }
            };

            private const int SendTryCount = 3;
            private readonly Func<TransactionRequestEx2Message> createRequest;
            private TransactionRequestEx2Message request;
            private TransactionResultExMessage resultMessage;
            private int sendCount;
            private bool abortSent;

            internal Processor(IPointConfiguration configuration, Dictionary<int, Func<TransactionProcessorBase, int>> eventStateMapper, Func<TransactionRequestEx2Message> createRequest)
                : base(configuration, OpenSerialPortEvent, eventStateMapper)
            {
                this.createRequest = createRequest;
            }

            private int Open(int nextEventId)
            {
                OpenSerialPort();
                return nextEventId;
            }

            private int PrepareTransaction()
            {
                request = createRequest();
                return SendMessageEvent;
            }

            /// <summary>
            /// Sends the request and reads the terminal's answer; a NAK sends it again, up to three
            /// times.
            /// </summary>
            private int SendMessage()
            {
                byte[] message = request.PointMessage;
                SerialPort.Write(message, message.Length);
                sendCount++;

                var answer = new byte[PointMessages.ACK.Length];
                SerialPort.Read(answer, answer.Length, true);
                if (answer[0] == PointMessages.NAK[0] && sendCount < SendTryCount)
                    return SendMessageEvent;
                if (answer[0] != PointMessages.ACK[0])
                    throw new ArgumentException("SendMessage, received message was not ACK. Message: " + BitConverter.ToString(answer));
                return ReceiveTransactionMessagesEvent;
            }

            /// <summary>
            /// Reads one message frame. Each frame is acknowledged (NAK if it is not valid). An
            /// informational status or a result segment with more to follow reads again; any other
            /// status or the last result segment ends the run with that message as its result.
            /// </summary>
            private int ReceiveTransactionMessages()
            {
                if (BGWorker.CancellationPending && !abortSent)
                    return CancelTransactionEvent;

                var buffer = new byte[PointMessages.MaxPointTransactionMessageSize];
                int length = SerialPort.Read(buffer, buffer.Length, false);
                if (length == 0)
                    return ReceiveTransactionMessagesEvent;

                try
                {
                    if (resultMessage != null || TransactionResultExMessage.IsFirstResultMessage(buffer))
                    {
                        if (resultMessage == null)
                            resultMessage = new TransactionResultExMessage();
                        bool moreSegments = resultMessage.AddData(buffer, length);
                        SerialPort.Write(PointMessages.ACK, PointMessages.ACK.Length);
                        if (moreSegments)
                            return ReceiveTransactionMessagesEvent;
                        Result = resultMessage;
                        return EndEventId;
                    }

                    TransactionStatusMessage status = TransactionStatusMessage.CreateMessage(buffer, length);
                    SerialPort.Write(PointMessages.ACK, PointMessages.ACK.Length);
                    BGWorker.ReportProgress(0, status);
                    if (status.IsInformational)
                        return ReceiveTransactionMessagesEvent;
                    Result = status;
                    return EndEventId;
                }
                catch (ArgumentException)
                {
                    LogWriter.Instance.WriteToLog("Virheellinen sanoma: " + BitConverter.ToString(buffer, 0, length), LogWriter.LogLevelType.MediumSaving);
                    SerialPort.Write(PointMessages.NAK, PointMessages.NAK.Length);
                    return ReceiveTransactionMessagesEvent;
                }
            }

            /// <summary>
            /// Sends the abort. When the terminal refuses it, a transaction goes on reading.
            /// </summary>
            private int CancelTransaction(int notAbortedEventId)
            {
                abortSent = true;
                return CancelOperation() ? EndEventId : notAbortedEventId;
            }
        }
    }
}
