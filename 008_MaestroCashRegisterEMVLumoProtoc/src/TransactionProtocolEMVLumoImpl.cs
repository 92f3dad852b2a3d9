/*
 * Runs card, bonus-card, receipt and batch operations on a payment terminal through a LumoAPI
 * agent object, and reports each outcome through the TransactionCompleted event. Each public async
 * method packs its arguments into a six-item tuple and starts the single BackgroundWorker. On the
 * worker thread, RunTransactionAsync dispatches to one blocking Make method. That method starts an
 * agent call, then waits on two static AutoResetEvents: the terminal-state callback sets one when
 * the terminal reports idle, and the transaction-finished callback sets the other. Other callbacks
 * fill shared fields (receipts, bonus data, refund answers, signature and identity flags), and
 * SaveTransactionData reads them to build the event arguments. The constructor connects to the
 * agent. A repeating 90-second keep-alive timer disconnects and reinitialises when it runs out
 * while no transaction is running.
 */
namespace Maestro.CashRegister.EMVLumoProtocol
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Timers;
    using System.Xml.Linq;
    using Maestro.CashRegister.EMVLumoProtocol.Configuration;
    using fi.zenleren.EMVLumo;
    using fi.zenleren.EMVLumoUtil.Storage;

    /// <summary>
    /// <see cref="TransactionProtocol"/> implementation that does the transactions through the EMVLumo agent.
    /// </summary>
    internal class TransactionProtocolEMVLumoImpl : TransactionProtocol
    {
        /// <summary>
        /// This event is fired when a transaction has completed.
        /// </summary>
        public override event TransactionCompletedEventHandler TransactionCompleted;

        /// <summary>
        /// This method is called to cancel current transaction in case ECR wants to cancel it.
        /// </summary>
        public override void CancelTransaction()
        {
            // CancelAsync only sets CancellationPending, and RunTransactionAsync checks that once,
            // before it dispatches. A transaction already started is therefore stopped only by the
            // terminal-side call below, not by the worker.
            this.bgWorker.CancelAsync();
            // A transaction already waiting on the terminal is cancelled there, and ends as failed.
            this.emvLumo.CancelTransaction();
        }

        /// <summary>
        /// This method must return <c>true</c> when the transaction protocol is doing a transaction
        /// and is not yet ready.
        /// </summary>
        /// <returns>Is the protocol currently doing a transaction or not.</returns>
        public override bool IsActive()
        {
            // IsBusy is true from RunWorkerAsync in DoTransactionAsync until the worker has
            // finished. ReversalTransactionAsync and RetrieveTransactionAsync use this to refuse
            // calls during a transaction, and isAliveTimer_Elapsed reads bgWorker.IsBusy directly
            // for the same purpose.
            return bgWorker.IsBusy;
        }

        /// <summary>
        /// Method for executing purchase request.
        /// </summary>
        /// <param name="amount">Amount of purchase in cents.</param>
        /// <param name="options">Method selection.</param>
        /// <param name="restrictions">Payment method restrictions.</param>
        /// <param name="transactionArgs">Arguments for transaction completed event.</param>
        public void MakePurchaseTransaction(ulong amount, Transaction.TransactionOptions options, Transaction.PaymentMethodRestrictions restrictions, ref TransactionCompletedEventArgs transactionArgs)
        {
            // Runs on the worker thread and blocks it. After MakeTransaction accepts the request,
            // the method waits for the idle signal and then for the transaction-finished signal
            // before it reads TransactionResult. Both WaitOne calls have no timeout, so the worker
            // stays busy until both callbacks have arrived. The outcome reaches the caller only
            // through transactionArgs, which SaveTransactionData rebuilds.
            bool retValue = false;
            // Cleared before the transaction so that the identity and signature callbacks raised
            // during it start from false. SaveTransactionData reads both flags again from the
            // agent when it picks the receipt print type.
            checkIdentity = false;
            checkReceiptSignature = false;
            // Convert.ToInt32 throws OverflowException for amounts above int.MaxValue cents. That
            // exception leaves through RunTransactionAsync, is captured by the BackgroundWorker,
            // and reaches TransactionCompleted as the error.
            emvLumo.Amount = Convert.ToInt32(amount);
            System.Threading.Thread.Sleep(10);

            // Restrict only debit cards for this transaction. DebitPurchaseOnly and CardEntryMode
            // stay on the emvLumo object, so both are set on every purchase.
            emvLumo.DebitPurchaseOnly = restrictions.HasFlag(Transaction.PaymentMethodRestrictions.Debit);
            System.Threading.Thread.Sleep(10);

            // Start transaction manually without PIN-code (eg. Contactless card).
            emvLumo.CardEntryMode = options.HasFlag(Transaction.TransactionOptions.ManualTransaction) ? LumoAPI.CardEntryModes.Tap : LumoAPI.CardEntryModes.CombinedReader;
            System.Threading.Thread.Sleep(10);

            emvLumo.TransactionType = LumoAPI.TransactionTypes.Purchase;
            System.Threading.Thread.Sleep(10);

            // Converts cents to whole units for the log line only; for example 1250 becomes 12.5.
            // ToString uses the current culture, so the decimal separator in the log depends on
            // it.
            decimal amountInEur = (decimal)amount / 100;
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - Aloitetaan ostostapahtuma. Summa: " + amountInEur.ToString(), LogWriter.LogLevelType.MediumSaving);

            // Start transaction.
            retValue = emvLumo.MakeTransaction(LumoAPI.TransactionTypes.Purchase);

            // True means only that the agent accepted the request. The transaction result itself
            // arrives later through the callbacks and is read from TransactionResult.
            if (retValue == true) // Asynchronous call succeeded, wait for the results.
            {
                // Both events are AutoResetEvents, so a Set made before its WaitOne stays pending
                // and is not lost, and each WaitOne consumes exactly one signal. The order is idle
                // first, then the finish event set by emvLumo_OnTransactionFinished.
                waitforIdle.WaitOne();
                waitTransactionFinished.WaitOne();
                // TransactionResult 0 is the only value treated as success here, which matches the
                // last case of the failure-flag choice in SaveTransactionData.
                if (emvLumo.TransactionResult == 0) // Transaction succeeded.
                {
                    retValue = true;
                }
                else // Transaction failed.
                {
                    retValue = false;
                }
            }
            else // Asynchronous call failed.
            {
                // On rejection no wait is made, so no idle or finish signal is consumed by this
                // call. SaveTransactionData still runs and builds a failed result with blank
                // receipt fields.
                retValue = false;
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - Tapahtuma hylätty", LogWriter.LogLevelType.MediumSaving);
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - TransactionResult = " + emvLumo.TransactionResult.ToString(), LogWriter.LogLevelType.ExtendedSaving);
                // The same FailureInfo text is copied into TransactionErrorCode by
                // SaveTransactionData, with &lt; and &gt; unescaped.
                if (!string.IsNullOrEmpty(emvLumo.FailureInfo))
                {
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - FailureInfo = " + emvLumo.FailureInfo, LogWriter.LogLevelType.MediumSaving);
                }
            }
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - Ostostapahtuma valmis", LogWriter.LogLevelType.MediumSaving);
            // Passing bBonusInfo false selects the receipt-parsing branch of SaveTransactionData.
            // retValue decides whether the receipts, reference and card fields are filled in or
            // blanked.
            transactionArgs = SaveTransactionData(ref this.emvLumo, transactionArgs, false, retValue);
        }

        /// <summary>
        /// Method for executing cashback request.
        /// </summary>
        /// <param name="amount">Amount of cashback in cents.</param>
        /// <param name="transactionArgs">Arguments for transaction completed event.</param>
        public void MakeCashbackTransaction(ulong amount, ref TransactionCompletedEventArgs transactionArgs)
        {
            // Follows the same wait-and-read flow as MakePurchaseTransaction. It clears no
            // identity or signature flags and sets no card entry mode or debit restriction, so
            // those agent properties keep whatever an earlier operation set on the emvLumo object.
            bool retValue = false;
            emvLumo.Amount = Convert.ToInt32(amount);
            System.Threading.Thread.Sleep(10);
            emvLumo.AmountOther = Convert.ToInt32(amount);
            System.Threading.Thread.Sleep(10);
            emvLumo.TransactionType = LumoAPI.TransactionTypes.Cashback;
            System.Threading.Thread.Sleep(10);

            decimal amountInEur = (decimal)amount / 100;
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeCashbackTransaction - Aloitetaan Cashback. Summa: " + amountInEur.ToString(), LogWriter.LogLevelType.MediumSaving);

            //Start transaction.
            retValue = emvLumo.MakeTransaction(LumoAPI.TransactionTypes.Cashback);

            if (retValue == true) //Asynchronous call succeeded, wait for the results.
            {
                waitforIdle.WaitOne();
                waitTransactionFinished.WaitOne();
                if (emvLumo.TransactionResult == 0) //Transaction succeeded.
                {
                    retValue = true;
                }
                else //Transaction failed.
                {
                    retValue = false;
                }
            }
            else //Asynchronous call failed.
            {
                retValue = false;
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeCashbackTransaction - Tapahtuma hylätty", LogWriter.LogLevelType.MediumSaving);
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeCashbackTransaction - TransactionResult = " + emvLumo.TransactionResult.ToString(), LogWriter.LogLevelType.ExtendedSaving);
                if (!string.IsNullOrEmpty(emvLumo.FailureInfo))
                {
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - FailureInfo = " + emvLumo.FailureInfo, LogWriter.LogLevelType.MediumSaving);
                }
            }
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeCashbackTransaction - Cashback valmis", LogWriter.LogLevelType.MediumSaving);
            // ChargedAmount in the result comes from emvLumo.Amount, which holds the cashback
            // cents set at the start of this method.
            transactionArgs = SaveTransactionData(ref this.emvLumo, transactionArgs, false, retValue);
        }

        /// <summary>
        /// Method for executing refund, optionally targeted to bonus.
        /// </summary>
        /// <param name="amount">Amount of purchase in cents.</param>
        /// <param name="filingCode">Archive id for transaction.</param>
        /// <param name="bonus">Confirm that this is refund for bonus transaction.</param>
        /// <param name="transactionArgs">Arguments for transaction completed event.</param>
        public void MakeRefundTransaction(ulong amount, string filingCode, bool bonus, ref TransactionCompletedEventArgs transactionArgs)
        {
            // Has two paths. With bonus true, the bonus card is read first and a bonus refund is
            // created from its data. Otherwise a plain cancel-or-refund is run against the archive
            // id. Each path blocks the worker on the same idle and finish events as a purchase.
            bool retValue = false;

            checkIdentity = false;
            checkReceiptSignature = false;

            if (bonus == true) // Make refund for bonus transaction.
            {
                // These three flags are written by the bonus callback and the refund-request
                // callback during this call. Clearing them first keeps answers from an earlier
                // call from being read as this card's answers.
                bBonusRead = false;
                bRefundReady = false;
                bRefundAccepted = false;
                decimal amountInEur = (decimal)amount / 100;
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - Aloitetaan bonuskortin luku. Summa: " + amountInEur.ToString() + ", arkistoviite: " + filingCode, LogWriter.LogLevelType.MediumSaving);

                // Initialize values related with bonus fetching.
                waitforIdle.Reset();

                // The pending idle signal was cleared just above, so the WaitOne below returns
                // only once the terminal reports idle again after this bonus read.
                emvLumo.ReadBonusInformation();
                waitforIdle.WaitOne();
                // emvLumo_OnBonusInformationReaden sets bBonusRead even when the card number is
                // empty. True here means the callback ran before the idle signal, not that a card
                // number was recognised.
                if (bBonusRead)
                {
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - Bonuskortti luettu", LogWriter.LogLevelType.MediumSaving);

                    // The bonus transaction type, manual card entry, archive id and amount are set
                    // on the agent before CreateBonusTransaction is called.
                    emvLumo.BonusTransactionType = LumoAPI.TransactionTypes.CancelOrRefund;
                    System.Threading.Thread.Sleep(10);
                    emvLumo.CardEntryMode = LumoAPI.CardEntryModes.ManualEntry;
                    System.Threading.Thread.Sleep(10);
                    emvLumo.ArchiveID = filingCode;
                    System.Threading.Thread.Sleep(10);
                    emvLumo.Amount = Convert.ToInt32(amount);
                    System.Threading.Thread.Sleep(10);

                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - Lähetetään bonustiedot", LogWriter.LogLevelType.MediumSaving);

                    // The card number, the raw bonus type and the validity come from the
                    // BonusInformation instance built by the bonus callback. The amount is passed
                    // in cents.
                    retValue = emvLumo.CreateBonusTransaction(bonusInformation.pan,
                                                              this.bonusInformation.bonusTypeAsInt,
                                                              (int)amount,
                                                              this.bonusInformation.validity);
                    // This is a second idle wait. The idle signal taken after the bonus read was
                    // already consumed by that WaitOne, so this one needs a new idle report.
                    if (retValue == true) // Asynchronous call succeeded, wait for the results.
                    {
                        waitforIdle.WaitOne();
                        waitTransactionFinished.WaitOne();
                        if (emvLumo.TransactionResult == 0) // Transaction succeeded.
                        {
                            retValue = true;
                        }
                        else // Transaction failed.
                        {
                            retValue = false;
                        }
                    }
                    else // Asynchronous call failed.
                    {
                        retValue = false;
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction/Bonus - Tapahtuma hylätty", LogWriter.LogLevelType.MediumSaving);
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction/Bonus - TransactionResult = " + emvLumo.TransactionResult.ToString(), LogWriter.LogLevelType.ExtendedSaving);
                        if (!string.IsNullOrEmpty(emvLumo.FailureInfo))
                        {
                            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - FailureInfo = " + emvLumo.FailureInfo, LogWriter.LogLevelType.MediumSaving);
                        }
                    }

                    // When the agent asked, through emvLumo_OnRefundRequest, whether to allow a
                    // refund with no matching archive entry, the user's first answer replaces the
                    // agent outcome. A declined answer fails the refund even if TransactionResult
                    // was 0, and an accepted one succeeds even if the agent call failed.
                    if (this.bRefundReady)
                    {
                        retValue = this.bRefundAccepted;
                    }

                    if (retValue == true)
                    {
                        // On success the requested cents are passed so that the bonus branch of
                        // SaveTransactionData reports them as ChargedAmount. The failure branch
                        // below passes 0.
                        transactionArgs = this.SaveTransactionData(ref this.emvLumo, transactionArgs, true, retValue, true, amount);
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - Bonustiedot tallennettu välitettäväksi Maestroon", LogWriter.LogLevelType.MediumSaving);
                    }
                    else if (retValue == false)
                    {
                        transactionArgs = this.SaveTransactionData(ref this.emvLumo, transactionArgs, true, retValue, true, 0);
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - Bonustietojen lähetys ei onnistunut", LogWriter.LogLevelType.MediumSaving);
                    }
                }
                else // Bonus reading was broken
                {
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - Bonuksen hyvitys keskeytyi. Bonuskorttia ei tunnistettu.", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.OnlyExceptions);
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - CancelReadBonusInformation aloitus", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                    // The pending bonus read is cancelled on the agent before the failure result
                    // is built.
                    emvLumo.CancelReadBonusInformation();
                    // With no amount and bSuccess false, the bonus branch of SaveTransactionData
                    // fills only default bonus-card fields with a zero amount.
                    transactionArgs = this.SaveTransactionData(ref this.emvLumo, transactionArgs, true, false);
                    Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Bonuksen hyvitys keskeytyi!", "Bonuskorttia ei tunnistettu.");
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - CancelReadBonusInformation valmis", LogWriter.LogLevelType.MediumSaving);
                }
            }
            else
            {
                // On the plain refund path, the transaction type, archive id and amount are set on
                // the agent, then MakeTransaction is called with the same type.
                emvLumo.TransactionType = LumoAPI.TransactionTypes.CancelOrRefund;
                System.Threading.Thread.Sleep(10);
                emvLumo.ArchiveID = filingCode;
                System.Threading.Thread.Sleep(10);
                emvLumo.Amount = Convert.ToInt32(amount);
                System.Threading.Thread.Sleep(10);

                decimal amountInEur = (decimal)amount / 100;
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - MakeTransaction aloitus. Summa: " + amountInEur.ToString() + ", arkistoviite: " + filingCode, LogWriter.LogLevelType.MediumSaving);
                retValue = emvLumo.MakeTransaction(LumoAPI.TransactionTypes.CancelOrRefund);
                if (retValue == true) // Asynchronous call succeeded, wait for the results.
                {
                    waitforIdle.WaitOne();
                    waitTransactionFinished.WaitOne();
                    if (emvLumo.TransactionResult == 0) // Transaction succeeded.
                    {
                        retValue = true;
                    }
                    else // Transaction failed.
                    {
                        retValue = false;
                    }
                }
                else // Asynchronous call failed.
                {
                    retValue = false;
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction/Transaction - Tapahtuma hylätty", LogWriter.LogLevelType.MediumSaving);
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction/Transaction - TransactionResult = " + emvLumo.TransactionResult.ToString(), LogWriter.LogLevelType.ExtendedSaving);
                    if (!string.IsNullOrEmpty(emvLumo.FailureInfo))
                    {
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - FailureInfo = " + emvLumo.FailureInfo, LogWriter.LogLevelType.MediumSaving);
                    }
                }

                // With bBonusInfo false, a successful refund gets its card name, confirmation id,
                // payment method and timestamp parsed from the merchant receipt, the same as a
                // purchase.
                transactionArgs = this.SaveTransactionData(ref this.emvLumo, transactionArgs, false, retValue);
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeRefundTransaction - MakeTransaction valmis", LogWriter.LogLevelType.MediumSaving);
            }
        }

        /// <summary>
        /// Method for fetching bonus information.
        /// </summary>
        /// <param name="amount">Bonus amount fetched from card.</param>
        /// <param name="bReadOnlyIdentification">Indicator that only identification information is asked from card.</param>
        /// <param name="transactionArgs">Arguments for transaction completed event.</param>
        public void MakeBonusTransaction(ulong amount, bool bReadOnlyIdentification, ref TransactionCompletedEventArgs transactionArgs)
        {
            // Reads the bonus card and, unless only identification is requested, charges the bonus
            // through CreateBonusTransaction. The call ends in one of four ways: identification
            // only, empty card number, bonus transaction attempted, or card read not completed.
            // Each way sets transactionArgs through SaveTransactionData with bBonusInfo true.
            bool retValue = false;
            emvLumo.BonusTransactionType = LumoAPI.TransactionTypes.Purchase;
            System.Threading.Thread.Sleep(10);

            // Cleared so that only a bonus callback raised during this call can make the check
            // after the idle wait true.
            bBonusRead = false;
            decimal amountInEur = (decimal)amount / 100;
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Aloitetaan bonuskortin luku. Summa: " + amountInEur.ToString(), LogWriter.LogLevelType.MediumSaving);

            // Initialize values related with bonus fetching.
            waitforIdle.Reset();

            // Start reading bonus from card.
            retValue = emvLumo.ReadBonusInformation();
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Odotetaan idle-statusta", LogWriter.LogLevelType.MediumSaving, true);
            // bBonusRead is tested right after this wait, so a bonus callback that arrives only
            // after the idle signal counts as no read.
            waitforIdle.WaitOne();
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Idle status saatu, jatketaan", LogWriter.LogLevelType.MediumSaving, true);
            if (bBonusRead) // Bonus reading succesful
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Bonus luettu", LogWriter.LogLevelType.MediumSaving, true);
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Bonuskortti luettu", LogWriter.LogLevelType.MediumSaving);

                // Requested only identification information. Don't start transaction to get bonus.
                if (bReadOnlyIdentification == true)
                {
                    // retValue here is the result of ReadBonusInformation. With no amount
                    // argument, SaveTransactionData fills the card name from the bonus type and
                    // the confirmation id from the customer segment, and reports ChargedAmount as
                    // 0. A card whose raw bonus type is 0 is still reported as failed, by the
                    // second case of the failure-flag choice.
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Henkilökuntatiedon palautus", LogWriter.LogLevelType.MediumSaving);
                    transactionArgs = SaveTransactionData(ref this.emvLumo, transactionArgs, true, retValue);
                    return;
                }
                // An empty card number ends the call as failed without CreateBonusTransaction. The
                // bonus callback has already shown its own error tooltip for that case.
                if (string.IsNullOrEmpty(this.bonusInformation.pan))
                {
                    transactionArgs = SaveTransactionData(ref this.emvLumo, transactionArgs, true, false);
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Bonuksen luku epäonnistui! Bonuskorttia ei pystytty lukemaan, palautui tyhjä korttinumero.", LogWriter.LogLevelType.OnlyExceptions);
                    return;
                }

                // The requested cents are sent to the agent here, and on success the same value
                // becomes ChargedAmount in the result.
                retValue = emvLumo.CreateBonusTransaction(this.bonusInformation.pan,
                                                          this.bonusInformation.bonusTypeAsInt,
                                                          (int)amount,
                                                          this.bonusInformation.validity);
                if (retValue == true) // Asynchronous call succeeded, wait for the results.
                {
                    // This is the second idle wait of the call; the first was consumed right after
                    // the bonus read.
                    waitforIdle.WaitOne();
                    waitTransactionFinished.WaitOne();
                    if (emvLumo.TransactionResult == 0) // Transaction succeeded.
                    {
                        retValue = true;
                    }
                    else // Transaction failed.
                    {
                        retValue = false;
                    }
                }
                else // Asynchronous call failed.
                {
                    retValue = false;
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Tapahtuma hylätty" + emvLumo.TransactionResult.ToString(), LogWriter.LogLevelType.MediumSaving);
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - TransactionResult = " + emvLumo.TransactionResult.ToString(), LogWriter.LogLevelType.ExtendedSaving);
                    if (!string.IsNullOrEmpty(emvLumo.FailureInfo))
                    {
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakePurchaseTransaction - FailureInfo = " + emvLumo.FailureInfo, LogWriter.LogLevelType.MediumSaving);
                    }
                }

                // The success branch passes the amount so that it is reported as ChargedAmount;
                // the failure branch passes 0.
                if (retValue == true)
                {
                    transactionArgs = this.SaveTransactionData(ref this.emvLumo, transactionArgs, true, retValue, false, amount);
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Bonustiedot tallennettu välitettäväksi Maestroon", LogWriter.LogLevelType.MediumSaving);
                }
                else if (retValue == false)
                {
                    transactionArgs = this.SaveTransactionData(ref this.emvLumo, transactionArgs, true, retValue, false, 0);
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Bonustietojen välitys epäonnistui", LogWriter.LogLevelType.MediumSaving);
                }
            }
            else // Bonus reading was broken
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - Bonuksen luku keskeytyi. Bonuskorttia ei tunnistetu.", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.OnlyExceptions);
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - CancelReadBonusInformation aloitus", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                // The return value of CancelReadBonusInformation only chooses the log line. The
                // call ends as failed either way.
                if (emvLumo.CancelReadBonusInformation() == true)
                {
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - CancelReadBonusInformation suoritettu onnistuneesti", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                }
                else
                {
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - CancelReadBonusInformation suoritus epäonnistui", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                }
                transactionArgs = this.SaveTransactionData(ref this.emvLumo, transactionArgs, true, false, false, 0);
                Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Bonuksen luku keskeytyi!", "Bonuskorttia ei tunnistettu");
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeBonusTransaction - CancelReadBonusInformation valmis", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
            }
        }

        /// <summary>
        /// Method for fetching receipt from previously done transaction.
        /// </summary>
        /// <param name="transactionArgs">Arguments for transaction completed event.</param>
        public void MakeTransactionReceipt(ref TransactionCompletedEventArgs transactionArgs)
        {
            // Fetches the receipt of the previous transaction and shows it to the user instead of
            // returning it. transactionArgs carries only whether GetTransactionReceipt was
            // accepted, with no TransactionResult. On the device type tested below, the receipt is
            // awaited from the receipt callback; on other types it is read from the agent's
            // receipt properties.
            bool retValue = false;
            // Cleared so that only a merchant receipt callback raised after this request can end
            // the wait on the ML30 device type.
            bReceiptRead = false;
            Telemetry.Instance.TrackEvent("Edellisen tapahtuman kuitti");
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeGetTransactionReceipt - Pyydetty edellisen onnistuneen tapahtuman kuittia.", LogWriter.LogLevelType.MediumSaving);
            retValue = emvLumo.GetTransactionReceipt();
            // Waits for the idle signal before choosing which receipt source to read.
            waitforIdle.WaitOne();
            if (retValue == true)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeGetTransactionReceipt - Tapahtuman tiedot haettu", LogWriter.LogLevelType.MediumSaving);
                if (emvLumoDevice == TerminalDeviceTypes.Ingenico_ML30)
                {
                    bTimerElapsed = false;
                    // Creates a new 10-second timer for each call; its Elapsed handler sets
                    // bTimerElapsed. AutoReset keeps the timer firing, but the flag only ever
                    // changes from false to true.
                    System.Timers.Timer waitTimer = new System.Timers.Timer(10000); // counter 10s for ML30
                    waitTimer.AutoReset = true;
                    waitTimer.Elapsed += new ElapsedEventHandler(waitTimer_Elapsed);
                    waitTimer.Start();
                    // Odotetaan kuitin tietojen saapumista
                    while (bTimerElapsed == false && bReceiptRead == false)
                    {
                    }
                    // The spin above ends when the receipt callback sets bReceiptRead or the
                    // 10-second timer sets bTimerElapsed. A received receipt is shown as the
                    // merchant copy. On timeout, both stored receipt fields are shown; they may
                    // still hold the empty strings set by RunTransactionAsync.
                    if (bReceiptRead == true)
                    {
                        Singleton<NotificationMessageService>.Instance.ShowMessageBox(0, "Edellisen tapahtuman kauppiaan kuitti", merchantReceipt);
                    }
                    else if (bTimerElapsed == true)
                    {
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeGetTransactionReceipt - Kutsu päättyi onnistuneesti, mutta kuitin tietoja ei saapunut", LogWriter.LogLevelType.MediumSaving);
                        Singleton<NotificationMessageService>.Instance.ShowMessageBox(0, "Edellisen tapahtuman kaup kuitti", merchantReceipt);
                        Singleton<NotificationMessageService>.Instance.ShowToolTip(0, "Edellisen tapahtuman as kuitti", customerReceipt);
                    }
                    // Releases this call's timer; each call creates and wires its own timer.
                    waitTimer.Close();
                }
                else if (string.IsNullOrEmpty(this.emvLumo.ReceiptMerchant))
                {
                    // With no merchant receipt, all three receipt properties are shown as
                    // tooltips, so any part that did arrive is still visible.
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeGetTransactionReceipt - Kutsu päättyi onnistuneesti, mutta kuitin tietoja ei saapunut", LogWriter.LogLevelType.MediumSaving);
                    Singleton<NotificationMessageService>.Instance.ShowToolTip(0, "Edellisen tapahtuman kuitti", emvLumo.ReceiptGeneral);
                    Singleton<NotificationMessageService>.Instance.ShowToolTip(0, "Edellisen tapahtuman kaup kuitti", emvLumo.ReceiptMerchant);
                    Singleton<NotificationMessageService>.Instance.ShowToolTip(0, "Edellisen tapahtuman as kuitti", emvLumo.ReceiptCustomer);
                }
                else
                {
                    // On other device types the merchant receipt is read directly from the agent
                    // property once the terminal is idle.
                    Singleton<NotificationMessageService>.Instance.ShowMessageBox(0, "Edellisen tapahtuman kauppiaan kuitti", emvLumo.ReceiptMerchant);
                }
            }
            else
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeGetTransactionReceipt - Kuitin tietoja ei pystytty hakemaan", LogWriter.LogLevelType.MediumSaving);
                Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Edellisen tapahtuman kuitti", "Edellisen tapahtuman kuittia ei löytynyt päätteeltä");
            }

            // A null error and !retValue: a rejected request marks the event as not completed, and
            // no result data is attached.
            transactionArgs = new TransactionCompletedEventArgs(null, !retValue);
        }

        /// <summary>
        /// Method for creating transaction batch.
        /// </summary>
        /// <param name="transactionArgs">Arguments for transaction completed event.</param>
        public void MakeTransactionBatch(ref TransactionCompletedEventArgs transactionArgs)
        {
            // Asks the agent to close the transaction batch and reports the outcome to the user.
            // The report can arrive through the transmission-receipt callback while bShowReceipt
            // is true, or from ReceiptTransmission after the idle signal. Either way it is shown
            // and appended to a daily file under batchDir.
            bool retValue = false;
            string failureInfo = "";
            bTimerElapsed = false;
            bReceiptRead = false;
            // While this is true, emvLumo_OnPrintTransmissionReceipt shows and saves any report.
            // It is set back to false at the end, so reports outside the batch methods only set
            // bReceiptRead.
            bShowReceipt = true;
            Telemetry.Instance.TrackEvent("Lähetä tapahtumat");
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatch - Pyydetty tapahtumien erälukitusta.", LogWriter.LogLevelType.MediumSaving);
            retValue = emvLumo.SendTransactionsBatch(LumoAPI.TransactionBatchMethods.ToBatch);
            waitforIdle.WaitOne();
            // The report is taken from ReceiptTransmission only when the agent accepted the
            // request and the property is not empty.
            if (retValue && !string.IsNullOrEmpty(this.emvLumo.ReceiptTransmission))
            {
                // The name is batchDir, today's date in yyyy-MM-dd form, an underscore and
                // batchFile, so all reports of one day go into one file.
                string filePath = batchDir + DateTime.Now.ToString("yyyy-MM-dd") + "_" + batchFile;
                Singleton<NotificationMessageService>.Instance.ShowMessageBox(0, "Eräraportti", emvLumo.ReceiptTransmission);
                // If the batch directory is missing, the report has been shown but is not saved.
                if (!Directory.Exists(batchDir))
                {
                    // Setting bReceiptRead selects the success log below even though nothing was
                    // saved.
                    bReceiptRead = true;
                }
                else
                {
                    // FileMode.Append creates the file if it is missing and writes at its end.
                    // Both using blocks dispose their streams, so the file is closed even when a
                    // write throws.
                    using (System.IO.FileStream fs = System.IO.File.Open(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
                    {
                        // Each entry is a millisecond time of day, a tab and the report text,
                        // followed by an empty line as a separator.
                        sw.WriteLine(string.Format("{0}\t{1}", DateTime.Now.ToString("HH:mm:ss.fff"), emvLumo.ReceiptTransmission));
                        sw.WriteLine("");
                    }
                }
            }

            if (!string.IsNullOrEmpty(emvLumo.FailureInfo))
            {
                failureInfo = emvLumo.FailureInfo;
                // Only &lt; and &gt; are unescaped, so any other XML entities stay as they are in
                // the text shown to the user.
                failureInfo = failureInfo.Replace("&lt;", "<");
                failureInfo = failureInfo.Replace("&gt;", ">");
            }

            // The outcomes are tested in order: a received report, then failure text, then the
            // agent's accept flag. For example, failure text with retValue true still shows the
            // error box, because failure info is tested before retValue.
            if (bReceiptRead)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatch - Lukitus onnistui ja raportti saatiin", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
            }
            else if (!string.IsNullOrEmpty(failureInfo))
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatch - Lukituksessa tapahtui virheitä, raporttia ei saatu", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                Singleton<NotificationMessageService>.Instance.ShowMessageBox(NotificationMessageService.MessageBoxIconType.Error, "Erien lukitseminen", "Erien lukitsemisessa ilmeni virheitä!" + "\n" + "\n" + "Virheraportti:" + "\n" + failureInfo);
            }
            else if (retValue)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatch - Lukitus onnistui, mutta raporttia ei saatu", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                Singleton<NotificationMessageService>.Instance.ShowToolTip(0, "Erien lukitseminen", "Erät lukittu onnistuneesti!");
            }
            else if (!retValue)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatch - Erien lukitus ei onnistunut", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Erien lukitseminen", "Erien lukitus ei onnistunut!");
            }
            transactionArgs = new TransactionCompletedEventArgs(null, !(retValue));
            bShowReceipt = false;
        }

        /// <summary>
        /// Method for fetching receipt from created transaction batch.
        /// </summary>
        /// <param name="transactionArgs">Arguments for transaction completed event.</param>
        public void MakeTransactionBatchReport(ref TransactionCompletedEventArgs transactionArgs)
        {
            // Requests the batch report with the same agent call as MakeTransactionBatch. While
            // bShowReceipt is true, the transmission-receipt callback shows and saves any report
            // that arrives.
            bool retValue = false;
            string failureInfo = "";
            bReceiptRead = false;
            bShowReceipt = true;
            Telemetry.Instance.TrackEvent("Hae tapahtumaraportti");
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatchReport - Pyydetty raporttia tapahtumien erälukituksesta.", LogWriter.LogLevelType.MediumSaving);
            retValue = emvLumo.SendTransactionsBatch(LumoAPI.TransactionBatchMethods.ToBatch);
            waitforIdle.WaitOne();
            // In this method bReceiptRead depends only on whether ReceiptTransmission is non-empty
            // after the idle wait; any value the callback set before is overwritten.
            if (string.IsNullOrEmpty(this.emvLumo.ReceiptTransmission))
            {
                bReceiptRead = false;
            }
            else
            {
                bReceiptRead = true;
            }

            if (!string.IsNullOrEmpty(this.emvLumo.FailureInfo))
            {
                failureInfo = emvLumo.FailureInfo;
                failureInfo = failureInfo.Replace("&lt;", "<");
                failureInfo = failureInfo.Replace("&gt;", ">");
            }

            if (bReceiptRead)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatchReport - Raportti saatiin", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
            }
            else if (!string.IsNullOrEmpty(failureInfo))
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatchReport - Hakemisessa tapahtui virheitä, raporttia ei saatu", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                Singleton<NotificationMessageService>.Instance.ShowMessageBox(NotificationMessageService.MessageBoxIconType.Error, "Eräraportti", "Raportin hakemisessa ilmeni virheitä!" + "\n" + "\n" + "Virheraportti:" + "\n" + failureInfo);
            }
            else if (retValue)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatchReport - Pyyntö onnistui, mutta raporttia ei saatu", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                Singleton<NotificationMessageService>.Instance.ShowToolTip(0, "Eräraportti", "Uutta raporttia ei ollut saatavilla!");
            }
            else if (!retValue)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MakeTransactionBatchReport - Raportin haku ei onnistunut", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Eräraportti", "Raportin haku ei onnistunut!");
            }

            transactionArgs = new TransactionCompletedEventArgs(null, !(retValue));
            bShowReceipt = false;
        }

        /// <summary>
        /// Callback for bonus information request initialized by server
        /// </summary>
        /// <param name="PAN">CardNumber</param>
        /// <param name="BonusType">BonusType (0-3)</param>
        /// <param name="SettlementInfo">Customer id in Loyalty Server</param>
        private void emvLumo_OnBonusInformationReaden(string PAN,            //CardNumber
                                                      int BonusType,         //Bonus type
                                                      string SettlementInfo, // CustomerID
                                                      string CustomerSegment,// Customer Segment
                                                      string Validity)       // Card End Date
        {
            // Runs when the agent delivers bonus card data. It builds a new BonusInformation, so
            // no field from an earlier card survives, and it sets bBonusRead, which
            // MakeBonusTransaction and MakeRefundTransaction test after their idle wait.
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("emvLumo_OnBonusInformationReaden()", LogWriter.LogLevelType.ExtendedSaving);
            bonusInformation = new BonusInformation();
            bonusInformation.pan = PAN;
            
            // Raw types 1, 2 and 3 map to enum members whose flag values are 1, 2 and 4. Any other
            // raw value leaves bonusType at None from the new instance. bonusTypeAsInt below keeps
            // the raw number, and that number is what gets sent to CreateBonusTransaction.
            if (BonusType == 0)
            {
                bonusInformation.bonusType = BonusTypes.None;
            }
            else if (BonusType == 1)
            {
                bonusInformation.bonusType = BonusTypes.YkkosBonus;
            }
            else if (BonusType == 2)
            {
                bonusInformation.bonusType = BonusTypes.SBonus;
            }
            else if (BonusType == 3)
            {
                bonusInformation.bonusType = BonusTypes.Plussa;
            }
            bonusInformation.bonusTypeAsInt = BonusType;
            bonusInformation.settlementInfo = SettlementInfo;
            bonusInformation.customerSegment = CustomerSegment;
            bonusInformation.validity = Validity;
            
            // Set even for an empty card number; the callers check pan themselves.
            bBonusRead = true;
            if (string.IsNullOrEmpty(PAN))
            {
                Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Bonuksen luku epäonnistui", "Asiakkuutta ei tunnistettu!");
            }
            else
            {
                Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Info, "Bonus luettu", "Bonuskortin voi poistaa!");
            }
        }

        /// <summary>
        /// Background worker method that runs the requested transaction type and stores
        /// the transaction completed event arguments as the result.
        /// </summary>
        /// <param name="sender">The background worker.</param>
        /// <param name="eventArgs">Event arguments, argument type is the tuple created in <see cref="DoTransactionAsync"/>.</param>
        private void RunTransactionAsync(object sender, DoWorkEventArgs eventArgs)
        {
            // BackgroundWorker runs DoWork on a thread-pool thread. This method calls one blocking
            // Make method and stores its transactionArgs in eventArgs.Result, wrapped in a
            // one-item tuple that bgWorker_RunWorkerCompleted unwraps.
            BackgroundWorker worker = sender as BackgroundWorker;
            // Starting value with a null error and the flag set; it is passed by ref into the Make
            // method chosen below, which replaces it.
            TransactionCompletedEventArgs transactionArgs = new TransactionCompletedEventArgs(null, true);
            var argument = eventArgs.Argument as Tuple<fi.zenleren.EMVLumo.TransactionTypes, ulong, string, bool, Transaction.TransactionOptions, Transaction.PaymentMethodRestrictions>;
            // Cancellation is checked only here. Once a Make method has started, a later
            // CancelAsync does not reach it.
            if (!worker.CancellationPending)
            {
                try
                {
                    // The receipt fields are cleared before each operation so that receipt text
                    // from a previous transaction cannot be copied into this result or shown by
                    // MakeTransactionReceipt.
                    this.customerReceipt = string.Empty;
                    this.merchantReceipt = string.Empty;
                    // The order of the Utils tests matters: Item2 above 0 selects the receipt
                    // fetch, otherwise Item4 true selects the batch report, otherwise the batch.
                    // For example, GetTransactionReceiptAsync passes 10, which selects the
                    // receipt; GetTransactionBatchReportAsync passes 0 and true, which selects the
                    // report; SendTransactionBatchAsync passes 0 and false, which selects the
                    // batch.
                    if (argument.Item1 == fi.zenleren.EMVLumo.TransactionTypes.Purchase)
                    {
                        MakePurchaseTransaction(argument.Item2, argument.Item5, argument.Item6, ref transactionArgs);
                    }
                    else if (argument.Item1 == fi.zenleren.EMVLumo.TransactionTypes.Cashback)
                    {
                        MakeCashbackTransaction(argument.Item2, ref transactionArgs);
                    }
                    else if (argument.Item1 == fi.zenleren.EMVLumo.TransactionTypes.Refund)
                    {
                        MakeRefundTransaction(argument.Item2, argument.Item3, argument.Item4, ref transactionArgs);
                    }
                    else if (argument.Item1 == fi.zenleren.EMVLumo.TransactionTypes.Bonus)
                    {
                        MakeBonusTransaction(argument.Item2, argument.Item4, ref transactionArgs);
                    }
                    else if (argument.Item1 == fi.zenleren.EMVLumo.TransactionTypes.Utils && argument.Item2 > 0)
                    {
                        MakeTransactionReceipt(ref transactionArgs);
                    }
                    else if (argument.Item1 == fi.zenleren.EMVLumo.TransactionTypes.Utils && argument.Item4 == true)
                    {
                        MakeTransactionBatchReport(ref transactionArgs);
                    }
                    else if (argument.Item1 == fi.zenleren.EMVLumo.TransactionTypes.Utils)
                    {
                        MakeTransactionBatch(ref transactionArgs);
                    }
                    else
                    {
                        // Raised for a type with no Make method; the catch below handles it like
                        // any other exception.
                        throw new InvalidOperationException("No function defined for this type of transaction type: " + argument.Item1);
                    }
                    eventArgs.Result = new Tuple<TransactionCompletedEventArgs>(transactionArgs);
                }
                catch (Exception ex)
                {
                    Telemetry.Instance.TrackException(ex);
                    Telemetry.Instance.Flush();
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Ohjelman suorituksessa tapahtui virhe! RunTransactionAsync() - Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
                    // The new exception makes the BackgroundWorker put it in e.Error, so
                    // subscribers of TransactionCompleted receive it as the error and no result is
                    // read.
                    throw new Exception("RunTransactionAsync " + ex.ToString());
                }
            }
            else
            {
                // Setting Cancel makes e.Cancelled true in the completion handler, which then
                // reports a cancelled event without touching Result.
                eventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Method to do transaction to EMVLumo-Agent.
        /// </summary>
        /// <param name="transactionType">Type of transaction.</param>
        /// <param name="amount">Amount of transaction in cents.</param>
        /// <param name="filingCode">Archive id to use when getting reference data from transaction.</param>
        /// <param name="bReadOnlyIdOrBonusInfo">Indicator that is used when reading bonus information.
        /// If true then only identification information is requested. Otherwise bonus itself is requested with card information.</param>
        /// <param name="options">Transaction options used when ECR wants to add some additional options.</param>
        /// <param name="restrictions">Payment method restrictions</param>
        public void DoTransactionAsync(fi.zenleren.EMVLumo.TransactionTypes transactionType,
                                       ulong amount,
                                       string filingCode,
                                       bool bReadOnlyIdOrBonusInfo,
                                       Transaction.TransactionOptions options,
                                       Transaction.PaymentMethodRestrictions restrictions)
        {
            // Item1 to Item6 follow the parameter order. RunTransactionAsync reads them by these
            // positions, so the two methods must change together.
            var argument = new Tuple<fi.zenleren.EMVLumo.TransactionTypes, ulong, string, bool, Transaction.TransactionOptions, Transaction.PaymentMethodRestrictions>(transactionType, amount, filingCode, bReadOnlyIdOrBonusInfo, options, restrictions);
            // RunWorkerAsync throws InvalidOperationException while the worker is still busy, so a
            // second request during a transaction fails at the caller instead of being queued.
            this.bgWorker.RunWorkerAsync(argument);
        }

        /// <summary>
        /// Called when the background worker has finished. Fires the
        /// <see cref="TransactionCompleted"/> event with the transaction results.
        /// </summary>
        /// <param name="sender">Unused.</param>
        /// <param name="e">Results of the background worker.</param>
        public void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // The results are built only when the event has a subscriber; CancelAsync below
                // runs either way.
                if(this.TransactionCompleted != null)
                {
                    // The default arguments carry the worker's error, cancel flag and user state.
                    TransactionCompletedEventArgs results = new TransactionCompletedEventArgs(e.Error, e.Cancelled, e.UserState);
                    // e.Result is read only when the work was not cancelled and had no error,
                    // because BackgroundWorker's Result getter throws in those two cases.
                    if (!e.Cancelled && e.Error == null && e.Result != null)
                    {
                        results = (e.Result as Tuple<TransactionCompletedEventArgs>).Item1;
                    }
                    this.TransactionCompleted(this, results);
                }
                bgWorker.CancelAsync();
            }
            catch (Exception ex)
            {
                // An exception thrown by a subscriber is logged and sent to telemetry here, and is
                // not rethrown.
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Ohjelman suorituksessa tapahtui virhe! bgWorker_RunWorkerCompleted() - Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
                Telemetry.Instance.TrackException(ex);
                Telemetry.Instance.Flush();
            }
        }

        /// <summary>
        /// Returns the element's text, or an empty string when the element is missing. This lets
        /// callers test DeviceInfo fields with string.IsNullOrEmpty and no null check.
        /// </summary>
        protected static string GetValue(XElement element)
        {
            string result = "";
            if (element != null)
            {
                result = element.Value;
            }
            return result;
        }

        /// <summary>
        /// Create transaction result with given transaction complete event arguments.
        /// </summary>
        /// <param name="emvLumoData">EMVLUMO data that contains transaction data.</param>
        /// <param name="transactionArgs">Transaction event data.</param>
        /// <returns>Transaction result data</returns>
        private TransactionCompletedEventArgs SaveTransactionData(ref LumoAPI.LumoAPI emvLumoData,
                                                                  TransactionCompletedEventArgs transactionArgs,
                                                                  bool bBonusInfo,
                                                                  bool bSuccess,
                                                                  bool bRefund = false,
                                                                  ulong amount = 0)
        {
            // Builds the TransactionResult and the completed-event arguments from the agent's
            // current properties and the fields set by callbacks. It takes the terminal, merchant
            // and POS ids from the DeviceInfo XML; sets the receipts and reference when
            // successful; fills either bonus fields or card fields parsed from the merchant
            // receipt; and finally chooses the failure flag and error text. An exception before
            // that final step leaves the incoming transactionArgs unchanged in the return value.
            int startIndex = 0;
            int endIndex = 0;
            TransactionResult resultData = new TransactionResult();
            // Name of the POS element; the merchant and terminal element names come from fields.
            XName pos = "POS";
            string archiveId = string.Empty;
            string failureInfo = string.Empty;
            string deviceInfo = string.Empty;

            string settlementId = string.Empty;
            try
            {
                // All agent values are read from the emvLumo field.
                deviceInfo = emvLumo.DeviceInfo;
                archiveId = emvLumo.ArchiveID;
                failureInfo = emvLumo.FailureInfo;
                settlementId = emvLumo.TransactionReceiverAN;
                if (!string.IsNullOrEmpty(deviceInfo))
                {
                    // XDocument.Parse throws on malformed DeviceInfo; the catch below logs that
                    // and returns transactionArgs as far as it was built.
                    XElement deviceInfoValue = XDocument.Parse(deviceInfo).Root;
                    // Use previous terminal and merchant if EMVAgent returns empty string.
                    if (string.IsNullOrEmpty(GetValue(deviceInfoValue.Element(this.terminal))))
                    {
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("TerminalId tieto tyhjä DeviceInfossa!", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.OnlyExceptions);
                        resultData.TerminalId = this.terminalId;
                    }
                    else
                    {
                        // A non-empty terminal id is used as is and is cached only when none is
                        // cached yet, so the first id seen stays the fallback. For example, with
                        // terminalId already set at connect, a different value here is reported
                        // but not stored.
                        resultData.TerminalId = GetValue(deviceInfoValue.Element(this.terminal));
                        if (string.IsNullOrEmpty(this.terminalId))
                        {
                            this.terminalId = GetValue(deviceInfoValue.Element(this.terminal));
                        }
                    }

                    if (string.IsNullOrEmpty(GetValue(deviceInfoValue.Element(this.merchant))))
                    {
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("MerchantId tieto tyhjä DeviceInfossa!", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.OnlyExceptions);
                        resultData.MerchantId = this.merchantId;
                    }
                    else
                    {
                        resultData.MerchantId = GetValue(deviceInfoValue.Element(this.merchant));
                        if (string.IsNullOrEmpty(this.merchantId))
                        {
                            this.merchantId = GetValue(deviceInfoValue.Element(this.merchant));
                        }
                    }
                    resultData.PosId = GetValue(deviceInfoValue.Element(pos));

                    // The receipts come from the fields filled by the receipt callback. On failure
                    // they are blanked together with the transaction reference.
                    if (bSuccess)
                    {
                        if (!bBonusInfo)
                        {
                            resultData.TransactionReference = archiveId;
                            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Tapahtuman arkistoviite: " + archiveId, LogWriter.LogLevelType.MediumSaving);
                        }
                        resultData.PayersReceipt = this.customerReceipt;
                        resultData.PayeesReceipt = this.merchantReceipt;
                    }
                    else
                    {
                        resultData.PayeesReceipt = string.Empty;
                        resultData.PayersReceipt = string.Empty;
                        resultData.TransactionReference = string.Empty;
                    }
                }
                else
                {
                    // Without DeviceInfo only the cached ids are set; the receipts and reference
                    // keep the defaults of the new TransactionResult.
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("DeviceInfoa ei pystytty lukemaan!", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.OnlyExceptions);
                    resultData.MerchantId = this.merchantId;
                    resultData.TerminalId = this.terminalId;
                }

                // Now get the transaction data from the received merchant receipt.
                if (bBonusInfo)
                {
                    // Needs both a BonusInformation from a bonus callback and a successful
                    // operation; bonusInformation stays null until the first callback.
                    if (bonusInformation != null & bSuccess)
                    {
                        // CardName is the enum member name of the bonus type, which is None when
                        // the raw type was unmapped. ConfirmationId carries the customer segment,
                        // and SettlementId carries the agent's TransactionReceiverAN.
                        resultData.CardName = this.bonusInformation.bonusType.ToString();
                        resultData.TransactionReference = this.bonusInformation.settlementInfo;
                        resultData.PaymentMethod = TransactionResult.PaymentMethodType.BonusCard;
                        resultData.ChargedAmount = (int)amount;
                        resultData.ConfirmationId = this.bonusInformation.customerSegment;
                        resultData.SettlementId = settlementId;
                        resultData.TransactionReference = archiveId;
                        resultData.TimeStamp = DateTime.Now;
                        resultData.PrintPayeeReceipt = TransactionResult.PrintPayeeReceiptType.No;
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Tapahtuman arkistoviite: " + archiveId, LogWriter.LogLevelType.MediumSaving);
                    }
                    else
                    {
                        resultData.CardName = "";
                        resultData.TransactionReference = "";
                        resultData.PaymentMethod = TransactionResult.PaymentMethodType.BonusCard;
                        resultData.ChargedAmount = 0;
                        resultData.ConfirmationId = "";
                        resultData.TimeStamp = DateTime.Now;
                        resultData.PrintPayeeReceipt = TransactionResult.PrintPayeeReceiptType.No;
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Bonustapahtuman palautus oletustiedoilla, koska kortin luku ei onnistunut", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving);
                    }
                }
                else
                {
                    if (bSuccess)
                    {
                        // Each field is read as the text after a label up to the next CRLF.
                        // IndexOf returns -1 for a missing label, so -1 + 7 = 6 fails the test.
                        // For example, "KORTTI:" at index 20 gives startIndex 27, and a CRLF at
                        // index 35 gives the 8 characters in between, trimmed.
                        startIndex = resultData.PayeesReceipt.IndexOf("KORTTI:") + 7;
                        if (startIndex > 7)
                        {
                            endIndex = resultData.PayeesReceipt.IndexOf("\r\n", startIndex);
                        }
                        if (startIndex > 7 && endIndex > startIndex)
                        {
                            resultData.CardName = resultData.PayeesReceipt.Substring(startIndex, endIndex - startIndex).Trim();
                        }
                        else
                        {
                            resultData.CardName = string.Empty;
                        }
                        // Same pattern with a 5-character label. A missing label gives -1 + 5 = 4
                        // and an empty ConfirmationId.
                        startIndex = resultData.PayeesReceipt.IndexOf("VARM:") + 5;
                        if (startIndex > 5)
                        {
                            endIndex = resultData.PayeesReceipt.IndexOf("\r\n", startIndex);
                        }
                        if (startIndex > 5 && endIndex > startIndex)
                        {
                            resultData.ConfirmationId = resultData.PayeesReceipt.Substring(startIndex, endIndex - startIndex).Trim();
                        }
                        else
                        {
                            resultData.ConfirmationId = string.Empty;
                        }
                        // "KÄYTTÖTAPA:" is 11 characters long, hence the offset and the test. The
                        // value is upper-cased before comparison, so the match ignores case;
                        // anything unmatched, or a missing label, gives UnknownCard.
                        startIndex = resultData.PayeesReceipt.IndexOf("KÄYTTÖTAPA:") + 11;
                        if (startIndex > 11)
                        {
                            endIndex = resultData.PayeesReceipt.IndexOf("\r\n", startIndex);
                        }
                        if (startIndex > 11 && endIndex > startIndex)
                        {
                            string sTemp = resultData.PayeesReceipt.Substring(startIndex, endIndex - startIndex).Trim();

                            if (sTemp.ToUpper().Equals("PANKKIKORTTI"))
                            {
                                resultData.PaymentMethod = TransactionResult.PaymentMethodType.BankCard;
                            }
                            else if (sTemp.ToUpper().Equals("LUOTTOKORTTI"))
                            {
                                resultData.PaymentMethod = TransactionResult.PaymentMethodType.CreditCard;
                            }
                            else
                            {
                                resultData.PaymentMethod = TransactionResult.PaymentMethodType.UnknownCard;
                            }
                        }
                        else
                        {
                            resultData.PaymentMethod = TransactionResult.PaymentMethodType.UnknownCard;
                        }
                        // If this label is missing, endIndex still holds the value from the
                        // previous field, but the startIndex test stops it from being used. A
                        // label with no CRLF after it gives endIndex -1 and falls back to the
                        // current time.
                        startIndex = resultData.PayeesReceipt.IndexOf("TOSITE:") + 7;
                        if (startIndex > 7)
                        {
                            endIndex = resultData.PayeesReceipt.IndexOf("\r\n", startIndex);
                        }
                        // The receipt timestamp is read as "dd.MM.yyyy HH:mm:ss", for example
                        // "05.03.2024 14:07:09". A missing one, or one in any other format, gives the
                        // current time.
                        DateTime receiptTime;
                        // A null format provider makes TryParseExact use the current culture's
                        // formatting data.
                        if (startIndex > 7 && endIndex > startIndex && DateTime.TryParseExact(resultData.PayeesReceipt.Substring(startIndex, endIndex - startIndex).Trim(), "dd.MM.yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out receiptTime))
                        {
                            resultData.TimeStamp = receiptTime;
                        }
                        else
                        {
                            resultData.TimeStamp = DateTime.Now;
                        }
                        resultData.SettlementId = settlementId;
                        // The charged amount comes from the agent's Amount property, not from the
                        // receipt text.
                        resultData.ChargedAmount = emvLumo.Amount;
                        // The agent's flags replace whatever the OnCheckIdentity and
                        // OnCheckSignature callbacks set. Identity is tested first, so with both
                        // flags true the receipt type is YesSigningCheckIdentity.
                        checkIdentity = emvLumo.CheckIdentity;
                        System.Threading.Thread.Sleep(20);
                        checkReceiptSignature = emvLumo.CheckReceiptSignature;
                        System.Threading.Thread.Sleep(20);
                        if (checkIdentity)
                        {
                            resultData.PrintPayeeReceipt = TransactionResult.PrintPayeeReceiptType.YesSigningCheckIdentity;
                        }
                        else if (checkReceiptSignature)
                        {
                            resultData.PrintPayeeReceipt = TransactionResult.PrintPayeeReceiptType.YesSigning;
                        }
                        else
                        {
                            resultData.PrintPayeeReceipt = TransactionResult.PrintPayeeReceiptType.No;
                        }
                    }
                    else
                    {
                        resultData.CardName = string.Empty;
                        resultData.ConfirmationId = string.Empty;
                        resultData.PaymentMethod = TransactionResult.PaymentMethodType.UnknownCard;
                        resultData.TimeStamp = DateTime.Now;
                        resultData.SettlementId = string.Empty;
                        resultData.ChargedAmount = 0;
                        resultData.PrintPayeeReceipt = TransactionResult.PrintPayeeReceiptType.No;
                    }
                }

                // An incoming error code is kept unless the bonus message or FailureInfo replaces
                // it below.
                string sErrorCode = "";
                if ((transactionArgs.TransactionErrorCode != null) && (transactionArgs.TransactionErrorCode.Length > 0))
                {
                    sErrorCode = transactionArgs.TransactionErrorCode;
                }

                // The order of cases decides the flag. A successful bonus with a mapped type is
                // completed. A bonus with raw type 0 fails with a fixed message in FailureInfo
                // form. Any other failure fails. Otherwise, TransactionResult 0 means completed.
                // For example, a successful read whose callback gave type 0 fails at the second
                // case.
                if (bBonusInfo & bSuccess && this.bonusInformation.bonusType != BonusTypes.None)
                {
                    transactionArgs = new TransactionCompletedEventArgs(null, false);
                }
                else if (bBonusInfo && bonusInformation != null && this.bonusInformation.bonusTypeAsInt == 0)
                {
                    transactionArgs = new TransactionCompletedEventArgs(null, true);
                    sErrorCode = "<FailureInfo><Description>Bonuskortin luku epäonnistui! Bonuskorttia ei tunnistettu</Description></FailureInfo>";
                }
                else if (!bSuccess)
                {
                    transactionArgs = new TransactionCompletedEventArgs(null, true);
                }
                else if (emvLumo.TransactionResult == 0)
                {
                    transactionArgs = new TransactionCompletedEventArgs(null, false);
                }
                else
                {
                    transactionArgs = new TransactionCompletedEventArgs(null, true);
                }
                // FailureInfo from the agent, when present, replaces any earlier text, including
                // the bonus message. Only &lt; and &gt; are unescaped.
                if (!string.IsNullOrEmpty(failureInfo))
                {
                    sErrorCode = failureInfo;
                    sErrorCode = sErrorCode.Replace("&lt;", "<");
                    sErrorCode = sErrorCode.Replace("&gt;", ">");
                }
                transactionArgs.TransactionErrorCode = sErrorCode;
                transactionArgs.Results = resultData;
            }
            catch (Exception ex)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Ohjelman suorituksessa tapahtui virhe! SaveTransactionData() - Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
                Telemetry.Instance.TrackException(ex);
                Telemetry.Instance.Flush();
            }

            return transactionArgs;
        }

        /// <summary>
        /// Initialize EMVLumo parameters.
        /// </summary>
        /// <returns>True when the connection to the EMVLumo agent was established.</returns>
        public bool InitializeEmvLumo()
        {
            // Creates a new agent object, connects it and wires its callbacks. It returns true on
            // success and otherwise throws ApplicationException: any failure inside the try is
            // logged, and the method then throws after the catch. The constructor calls it, and
            // isAliveTimer_Elapsed calls it again to reconnect, so each successful call replaces
            // emvLumo and starts a new keep-alive timer.
            bool initializationStatus = false;
            bool connectionStatus = false;
            try
            {
                // The configuration supplies the device type, the log level and how long the
                // connection is retried.
                EMVLumoSection section = EMVLumoSection.GetConfig();
                DataStorage dataStorage = new DataStorage(section.DataStoragePath);
                this.emvLumoDevice = section.GetDeviceType();
                this.emvLumo = new LumoAPI.LumoAPI();
                this.emvLumo.LoggingFolder = "C:\\EMVPOLLER\\LOG";
                LogWriter.Instance.maxLogLevel = section.GetLogLevel();
                // The waiting timer below sets bTimerElapsed through waitTimer_Elapsed, and the
                // retry loop ends when that flag is set.
                bTimerElapsed = false;
                System.Timers.Timer waitTimer = new System.Timers.Timer(section.GetWaitingTime());
                waitTimer.AutoReset = true;
                waitTimer.Elapsed += new ElapsedEventHandler(waitTimer_Elapsed);
                waitTimer.Start();
                bShowReceipt = false;
                LogWriter.Instance.WriteToLog("InitializeSystem() - Alkaa", LogWriter.LogLevelType.MediumSaving);
                // Retries Initialize until it succeeds, then Connect. Once both hold, the body
                // returns from inside the loop, so the loop ends either through that return or
                // through the timer flag. For example, with a configured wait of 5000 ms and an
                // agent that never answers, the loop spins for about five seconds and then reaches
                // the timeout exception.
                while ((initializationStatus == true && connectionStatus == true) || bTimerElapsed == false)
                {
                    if (initializationStatus == false)
                    {
                        initializationStatus = emvLumo.Initialize("127.0.0.1", 1234, false);
                    }
                    if (initializationStatus == true && connectionStatus == false)
                    {
                        connectionStatus = emvLumo.Connect();
                    }
                    if (initializationStatus == true && connectionStatus == true)
                    {
                        // The handlers are attached to the newly created agent object, so after a
                        // reconnect the callbacks come from the new connection.
                        emvLumo.OnStatusUpdateReceived += new LumoAPI.LumoAPI.StatusUpdateReceivedHandler(emvLumo_OnStatusUpdateReceived);
                        emvLumo.OnTerminalStateChanged += new LumoAPI.LumoAPI.TerminalStateChangedHandler(emvLumo_OnTerminalStateChanged);
                        emvLumo.MessagesInTransactionDialog = true;
                        System.Threading.Thread.Sleep(10);
                        emvLumo.MerchantInformationOnReceipt = false;
                        System.Threading.Thread.Sleep(10);
                        if (!string.IsNullOrEmpty(this.emvLumo.DeviceInfo))
                        {
                            // If DeviceInfo is not well-formed XML, Parse throws after the status
                            // and terminal-state handlers are already attached. The catch then
                            // logs it and the method ends with ApplicationException.
                            XElement deviceInfoValue = XDocument.Parse(this.emvLumo.DeviceInfo).Root;
                            // The ids read here become the fallbacks that SaveTransactionData uses
                            // when DeviceInfo later lacks them.
                            merchantId = GetValue(deviceInfoValue.Element(this.merchant));
                            terminalId = GetValue(deviceInfoValue.Element(this.terminal));
                        }
                        emvLumo.OnTransactionFinished += new LumoAPI.LumoAPI.TransactionFinishedHandler(emvLumo_OnTransactionFinished);
                        emvLumo.OnPrintTransmissionReceipt += new LumoAPI.LumoAPI.PrintTransmissionReceiptHandler(emvLumo_OnPrintTransmissionReceipt);
                        emvLumo.OnBonusInformationReaden += new LumoAPI.LumoAPI.BonusInformationReadenHandler(emvLumo_OnBonusInformationReaden);
                        emvLumo.OnPrintTransactionReceipt += new LumoAPI.LumoAPI.PrintTransactionReceiptHandler(emvLumo_OnPrintTransactionReceipt);
                        emvLumo.OnRefundRequest += new LumoAPI.LumoAPI.RefundRequestHandler(emvLumo_OnRefundRequest);
                        emvLumo.OnCheckIdentity += new LumoAPI.LumoAPI.CheckIdentityHandler(emvLumo_OnCheckIdentity);
                        emvLumo.OnCheckSignature += new LumoAPI.LumoAPI.CheckSignatureHandler(emvLumo_OnCheckSignature);
                        Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("InitializeSystem() - Yhteys muodostettu", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MinimumSaving);
                        waitTimer.Stop();
                        waitTimer.Close();
                        // Only isAliveTimer_Elapsed sets bIsAliveTimerElapsed, so this notice
                        // appears only when the connection was restored through the keep-alive
                        // path, not at startup.
                        if (bIsAliveTimerElapsed)
                        {
                            bIsAliveTimerElapsed = false;
                            Telemetry.Instance.TrackEvent("LumoAgentti yhteys kadonnut, yhteys muodostettu uudestaan");
                            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Yhteys LumoAgenttiin kadotettiin, yhteys on nyt muodostettu uudestaan", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.OnlyExceptions);
                            Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Info, "Yhteys LumoAgenttiin muodostettu", "Yhteys LumoAgenttiin katosi, yhteys muodostettiin uudestaan.");
                        }
                        // Each successful connect creates a new repeating 90-second timer, and
                        // emvLumo_OnStatusUpdateReceived restarts its count.
                        isAliveTimer = new System.Timers.Timer(90000); // counter 90s
                        isAliveTimer.AutoReset = true;
                        isAliveTimer.Elapsed += new ElapsedEventHandler(isAliveTimer_Elapsed);
                        isAliveTimer.Start();
                        return true;
                    }
                }
                if (bTimerElapsed == true)
                {
                    waitTimer.Stop();
                    Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("InitializeSystem() - Yhteyden muodostus päätelaitteeseen ei onnistunut annetussa ajassa", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MinimumSaving);
                    // This throw is caught by the catch below, logged, and replaced by the same
                    // message at the end of the method.
                    throw new ApplicationException("EMVLumoAgenttiin ei saada muodostettua yhteyttä. Ole hyvä ja tarkista että EMVLumoAgent on käynnissä sekä päätelaite on valmis käytettäväksi tai käynnistä päätelaite uudestaan");
                }
            }
            catch (Exception ex)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("Ohjelman suorituksessa tapahtui virhe! InitializeSystem() - Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
                Telemetry.Instance.TrackException(ex);
                Telemetry.Instance.Flush();
            }
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("InitializeSystem() - Yhteyden muodostus EMVLumoAgenttiin ei onnistunut, InitializeSystem epäonnistui.", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MinimumSaving);
            // Reached after the timeout or after any exception in the try. The constructor and the
            // keep-alive handler both receive this ApplicationException.
            throw new ApplicationException("EMVLumoAgenttiin ei saada muodostettua yhteyttä. Ole hyvä ja tarkista että EMVLumoAgent on käynnissä sekä päätelaite on valmis käytettäväksi tai käynnistä päätelaite uudestaan");
        }

        private void emvLumo_OnCheckSignature()
        {
            // Set by the agent during a transaction; SaveTransactionData later overwrites it from
            // emvLumo.CheckReceiptSignature.
            this.checkReceiptSignature = true;
        }

        private void emvLumo_OnCheckIdentity()
        {
            // Set by the agent during a transaction; SaveTransactionData later overwrites it from
            // emvLumo.CheckIdentity.
            this.checkIdentity = true;
        }

        /// <summary>
        /// Answers the agent's question about a bonus refund whose archive reference was not found.
        /// The two ref parameters return the user's answers to the agent. bRefundAccepted and
        /// bRefundReady let MakeRefundTransaction use the first answer as its own result.
        /// </summary>
        private void emvLumo_OnRefundRequest(ref bool RefundAccepted,
                                             ref bool FullRefund)
        {
            Singleton<NotificationMessageService>.Instance.ShowQuestionMessageBox("Bonustapahtuman hyvitys", "Tapahtumaa ei löytynyt arkistoviitteellä." + "\n" + "\n" + "Sallitaanko hyvitys siitä huolimatta?");
            // Spins until the message service reports that the user has answered, so this callback
            // does not return to the agent until then.
            while (Singleton<NotificationMessageService>.Instance.ResultReady == false)
            {
            }
            RefundAccepted = Singleton<NotificationMessageService>.Instance.Result;
            Singleton<NotificationMessageService>.Instance.ShowQuestionMessageBox("Bonustapahtuman hyvitys", "Onko hyvitys sama kuin alkuperäinen summa?");
            while (Singleton<NotificationMessageService>.Instance.ResultReady == false)
            {
            }
            FullRefund = Singleton<NotificationMessageService>.Instance.Result;
            bRefundAccepted = RefundAccepted;
            bRefundReady = true;
        }

        /// <summary>
        /// Only type 0 ends the receipt wait in MakeTransactionReceipt. Type 1 is stored for the
        /// result but does not set bReceiptRead, and any other type is ignored.
        /// </summary>
        private void emvLumo_OnPrintTransactionReceipt(int ReceiptType,
                                                       string ReceiptData)
        {
            if (ReceiptType == 0) //Merchant receipt
            {
                // The merchant text is what MakeTransactionReceipt shows and what
                // SaveTransactionData parses for the card name, confirmation id, payment method
                // and timestamp.
                merchantReceipt = ReceiptData;
                bReceiptRead = true; // Joko kauppias- tai asiakastapahtumakuitin tietojen tullessa merchantReceipt on luotu ja kuitti luettu -> noudetaan vain yksi kuitti
            }
            else if (ReceiptType == 1) //Customer receipt
            {
                // The customer text becomes PayersReceipt of a successful result.
                customerReceipt = ReceiptData;
            }
        }

        private void emvLumo_OnPrintTransmissionReceipt(string ReceiptData)
        {
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("emvLumo_OnPrintTransmissionReceipt()", LogWriter.LogLevelType.ExtendedSaving);
            // True only while MakeTransactionBatch or MakeTransactionBatchReport runs; reports at
            // other times are neither shown nor saved.
            if (bShowReceipt) //TransmissionReceipt
            {
                string filePath = batchDir + DateTime.Now.ToString("yyyy-MM-dd") + "_" + batchFile;
                Singleton<NotificationMessageService>.Instance.ShowMessageBox(0, "Eräraportti", ReceiptData);

                // File.Open throws when the folder is missing, so without the folder the report is
                // only shown.
                if (!Directory.Exists(batchDir))
                {
                    bReceiptRead = true;
                    return;
                }

                using (System.IO.FileStream fs = System.IO.File.Open(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
                {
                    // Uses the same entry format that MakeTransactionBatch writes: time, tab,
                    // report text, then an empty line.
                    sw.WriteLine(string.Format("{0}\t{1}", DateTime.Now.ToString("HH:mm:ss.fff"), ReceiptData));
                    sw.WriteLine("");
                }
            }

            bReceiptRead = true; // Kuitti tietojen tulo lopettaa kyselyparametrin, jolla kuitin tietoseryksiä pyydetään
        }

        private void emvLumo_OnTerminalStateChanged(int TerminalState)
        {
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("emvLumo_OnTerminalStateChanged(" + TerminalState + ")", LogWriter.LogLevelType.ExtendedSaving);
            // Only the idle state releases waitforIdle, and every state is stored in
            // CurrentTerminalState. Because the event is auto-reset, an idle report with no waiter
            // stays pending and releases the next WaitOne at once, which is why the bonus paths
            // reset the event before reading.
            if (TerminalState == (int)LumoAPI.TerminalStates.TerminalInIdleState)
            {
                waitforIdle.Set();
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("TerminalStateChanged - Idle status saatu", Maestro.CashRegister.EMVLumoProtocol.LogWriter.LogLevelType.MediumSaving, true);
            }
            CurrentTerminalState = (LumoAPI.TerminalStates)TerminalState;
        }

        private void isAliveTimer_Elapsed(object sender,
                                          ElapsedEventArgs e)
        {
            // A running transaction keeps its agent object. The timer repeats, so the reconnect is
            // tried again after it.
            if (bgWorker.IsBusy)
            {
                return;
            }
            // Makes InitializeEmvLumo show the reconnect notice once it succeeds.
            bIsAliveTimerElapsed = true;
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("IsAlive viestiä ei ole saatu ajoissa. Katkaistaan yhteys LumoAgenttiin ja yritetään muodostaa yhteyttä uudestan", LogWriter.LogLevelType.OnlyExceptions);
            Singleton<NotificationMessageService>.Instance.ShowToolTip(NotificationMessageService.ToolTipIconType.Error, "Yhteys LumoAgenttiin kadonnut", "Yhteys LumoAgenttiin kadonnut, yritetään muodostaa yhteys uudestaan.");
            Telemetry.Instance.TrackEvent("Yhteys LumoAgenttiin kadonnut");
            // The timer is stopped before reconnecting. InitializeEmvLumo creates a new
            // isAliveTimer; if it cannot connect, the one stopped here is started again to retry.
            isAliveTimer.Stop();
            // Disconnects the old agent object; InitializeEmvLumo then replaces emvLumo with a new
            // one.
            emvLumo.Disconnect();
            try
            {
                // With no SynchronizingObject set, Elapsed runs on a thread-pool thread, so the
                // retry loop and its configured wait block that thread and not a transaction
                // caller.
                InitializeEmvLumo();
            }
            catch (ApplicationException)
            {
                isAliveTimer.Start();
            }
        }

        private void emvLumo_OnStatusUpdateReceived(int StatusCode,
                                                    string StatusInfo)
        {
            // Every status update is logged; only one code affects the keep-alive timer.
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("emvLumo_OnStatusUpdateReceived(" + StatusCode + ", " + StatusInfo + ")", LogWriter.LogLevelType.ExtendedSaving);
            if (StatusCode == 1000)
            {
                // Setting Interval on a running System.Timers.Timer restarts its count, so the
                // keep-alive handler fires only after 90 seconds with no status code 1000.
                isAliveTimer.Interval = 90000;
            }
        }

        private void emvLumo_OnTransactionFinished(byte StatusCode,
                                                   int Result,
                                                   string TransactionReceiverAN)
        {
            // Releases the second wait in the Make methods. StatusCode, Result and
            // TransactionReceiverAN are only logged; the outcome is read from the agent's
            // properties afterwards.
            waitTransactionFinished.Set();
            Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("emvLumo_OnTransactionFinished(" + StatusCode + ", " + Result + ", " + TransactionReceiverAN + ")", LogWriter.LogLevelType.ExtendedSaving);
        }

        private void waitTimer_Elapsed(object sender,
                                       ElapsedEventArgs e)
        {
            // The connection retry loop and the receipt wait share this flag, and any waiting
            // timer that fires sets it.
            bTimerElapsed = true;
        }

        public TerminalDeviceTypes GetTerminalDeviceType(string terminalDevice)
        {
            // A null terminalDevice also falls through to the default case.
            switch (terminalDevice)
            {
                // Any other string, including letter-case variants, maps to none.
                case "ML30":
                    return TerminalDeviceTypes.Ingenico_ML30;
                case "930B":
                    return TerminalDeviceTypes.ID930B;
                case "930":
                    return TerminalDeviceTypes.ID930;
                default:
                    return TerminalDeviceTypes.none;
            }
        }

        /// <summary>
        /// Reversal is not supported by this protocol; throws when a transaction is in progress.
        /// </summary>
        /// <param name="timestamp">POS-time of the transaction.</param>
        /// <param name="transactionId">Id of the transaction (receiptId).</param>
        public override void ReversalTransactionAsync(DateTime timestamp,
                                                      string transactionId)
        {
            // When idle, nothing happens and no TransactionCompleted event is raised, so the
            // caller gets no reply.
            if (IsActive())
            {
                throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// <b>Asynchronous method</b> for creating a purchase transaction.
        /// </summary>
        /// <param name="amount">The amount for the transaction in cents.</param>
        /// <param name="options">Method selection.</param>
        /// <param name="restrictions">Payment method restrictions.</param>
        public override void PurchaseTransactionAsync(ulong amount, Transaction.TransactionOptions options, Transaction.PaymentMethodRestrictions restrictions)
        {
            // Each public entry point only builds the tuple through DoTransactionAsync; the work
            // and the TransactionCompleted event follow later on the worker.
            DoTransactionAsync(TransactionTypes.Purchase, amount, null, false, options, restrictions);
        }

        /// <summary>
        /// <b>Asynchronous method</b> for creating a cashback transaction.
        /// </summary>
        /// <param name="amount">The amount for the transaction in cents.</param>
        public override void CashbackTransactionAsync(ulong amount)
        {
            // RunTransactionAsync does not pass options or restrictions to the cashback method, so
            // the None values here have no effect.
            DoTransactionAsync(TransactionTypes.Cashback, amount, null, false, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
        }

        /// <summary>
        /// <b>Asynchronous method</b> for creating a refund transaction.
        /// </summary>
        /// <param name="amount">The amount for the transaction in cents.</param>
        /// <param name="filingCode">Archive id of the original transaction.</param>
        /// <param name="bonus">Refund is targeted to bonus.</param>
        public override void RefundTransactionAsync(ulong amount, string filingCode, bool bonus)
        {
            // bonus travels in Item4 and selects the bonus refund path in MakeRefundTransaction.
            DoTransactionAsync(TransactionTypes.Refund, amount, filingCode, bonus, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
        }

        /// <summary>
        /// <b>Asynchronous method</b> for creating bonus transaction.
        /// </summary>
        /// <param name="amount">Asked amount</param>
        public override void ReadBonusTransactionAsync(ulong amount, bool bReadOnlyIdentification)
        {
            // bReadOnlyIdentification travels in Item4 and stops MakeBonusTransaction after the
            // card read.
            DoTransactionAsync(TransactionTypes.Bonus, amount, null, bReadOnlyIdentification, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
        }

        /// <summary>
        /// <b>Asynchronous method</b> for creating receipt transaction.
        /// </summary>
        public override void GetTransactionReceiptAsync()
        {
            // The amount 10 is not charged. Any value above 0 makes RunTransactionAsync choose the
            // receipt fetch over the two batch methods.
            DoTransactionAsync(TransactionTypes.Utils, 10, null, false, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
        }

        /// <summary>
        /// <b>Asynchronous method</b> for creating batch transaction.
        /// </summary>
        public override void SendTransactionBatchAsync()
        {
            // Amount 0 with false in Item4 selects MakeTransactionBatch.
            DoTransactionAsync(TransactionTypes.Utils, 0, null, false, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
        }

        /// <summary>
        /// <b>Asynchronous method</b> for creating report transaction.
        /// </summary>
        public override void GetTransactionBatchReportAsync()
        {
            // Amount 0 with true in Item4 selects MakeTransactionBatchReport.
            DoTransactionAsync(TransactionTypes.Utils, 0, null, true, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None);
        }

        /// <summary>
        /// Retrieving a transaction is not supported by this protocol; throws when a transaction is in progress.
        /// </summary>
        /// <param name="timestamp">POS-time of the query.</param>
        /// <param name="transactionId">Id of the transaction (receiptId).</param>
        public override void RetrieveTransactionAsync(DateTime timestamp, string transactionId)
        {
            if (IsActive())
            {
                throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Dispose all objects.
        /// </summary>
        public override void Dispose()
        {
            if (isAliveTimer != null)
            {
                isAliveTimer.Dispose();
            }

            if (this.bgWorker != null && this.bgWorker.IsBusy)
            {
                this.bgWorker.CancelAsync();
                this.bgWorker.Dispose();
                this.bgWorker = null;
            }

            if (emvLumo != null)
            {
                Maestro.CashRegister.EMVLumoProtocol.LogWriter.Instance.WriteToLog("emvLumo.CloseConnection()", LogWriter.LogLevelType.MinimumSaving);
                emvLumo.Disconnect();
            }
            base.Dispose();
        }

        /// <summary>
        /// Holds card data from the latest bonus callback. Each callback replaces the whole
        /// instance, and the Make methods read it after their idle wait.
        /// </summary>
        private class BonusInformation
        {
            internal string pan;
            /// <summary>
            /// bonusType is the mapped enum value; bonusTypeAsInt keeps the agent's raw number.
            /// </summary>
            internal BonusTypes bonusType;
            internal string settlementInfo;
            internal string customerSegment;
            internal string validity;
            internal int bonusTypeAsInt;
        }

        /// <summary>
        /// The flag values are 1, 2 and 4, while the agent's raw types are 1, 2 and 3. Only the
        /// mapping in emvLumo_OnBonusInformationReaden connects the two, and CardName reports the
        /// member name.
        /// </summary>
        [Flags]
        public enum BonusTypes
        {
            None = 0,
            YkkosBonus = 1,
            SBonus = 2,
            Plussa = 4,
        }

        /// <summary>
        /// Message generated by the emvLumo object that is used to generate transaction
        /// receipts.
        /// </summary>
        private string merchantReceipt;

        /// <summary>
        /// Message generated by the emvLumo object that is used to generate transaction
        /// receipts.
        /// </summary>
        private string customerReceipt;

        /// <summary>
        /// Names of the child elements looked up under the DeviceInfo XML root.
        /// </summary>
        private XName merchant = "Merchant";
        private XName terminal = "Terminal";
        /// <summary>
        /// Fallback ids, set at connect and by the first non-empty DeviceInfo value.
        /// SaveTransactionData uses them when DeviceInfo is empty or lacks the element.
        /// </summary>
        private string merchantId = "";
        private string terminalId = "";
        /// <summary>
        /// Set from configuration at connect; MakeTransactionReceipt reads it to choose the
        /// callback wait.
        /// </summary>
        private fi.zenleren.EMVLumo.TerminalDeviceTypes emvLumoDevice;
        private LumoAPI.LumoAPI emvLumo;
        private LumoAPI.TerminalStates CurrentTerminalState;
        /// <summary>
        /// Set by the keep-alive handler and cleared by the next successful InitializeEmvLumo.
        /// </summary>
        private bool bIsAliveTimerElapsed = false;
        /// <summary>
        /// Replaced by a new timer on each successful InitializeEmvLumo.
        /// </summary>
        private System.Timers.Timer isAliveTimer;
        /// <summary>
        /// Static, so all instances share these two events; each Set releases one WaitOne.
        /// </summary>
        private static EventWaitHandle waitforIdle = new AutoResetEvent(false);
        private static EventWaitHandle waitTransactionFinished = new AutoResetEvent(false);
        private TransactionProtocolEMVLumoImpl.BonusInformation bonusInformation;
        /// <summary>
        /// Folder and file-name suffix for batch reports; a report is saved only when the folder
        /// exists.
        /// </summary>
        private static string batchDir = "C:\\EMVPOLLER\\BATCH\\";
        private static string batchFile = "MaestroBatchLog.txt";
        /// <summary>
        /// Set by waitTimer_Elapsed. The connect loop and the receipt wait each clear it before
        /// starting their timer.
        /// </summary>
        private bool bTimerElapsed;
        /// <summary>
        /// Set by the bonus callback, and cleared by the bonus and bonus-refund paths before they
        /// read a card.
        /// </summary>
        private bool bBonusRead;
        /// <summary>
        /// Set by the merchant receipt callback and the transmission report callback; the receipt
        /// and batch methods clear it and then read it.
        /// </summary>
        private bool bReceiptRead;
        /// <summary>
        /// Decides whether the transmission report callback shows and saves the report.
        /// </summary>
        private bool bShowReceipt;
        /// <summary>
        /// Written by emvLumo_OnRefundRequest. MakeRefundTransaction clears both flags and lets
        /// them override its result.
        /// </summary>
        private bool bRefundReady;
        private bool bRefundAccepted;
        /// <summary>
        /// Set by the identity and signature callbacks and reloaded from the agent in
        /// SaveTransactionData; identity is checked first when the receipt print type is chosen.
        /// </summary>
        private bool checkIdentity = false;
        private bool checkReceiptSignature = false;

        /// <summary>
        /// Asynchronous worker that is used to do the actual transactions.
        /// </summary>
        private BackgroundWorker bgWorker;

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal TransactionProtocolEMVLumoImpl()
        {
            // The worker is wired before connecting. A failed connection throws
            // ApplicationException out of the constructor, so no instance exists without a
            // connected agent.
            bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(RunTransactionAsync);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);
            // CancelAsync throws InvalidOperationException unless WorkerSupportsCancellation is
            // true, so CancelTransaction and the completion handler depend on this setting.
            bgWorker.WorkerSupportsCancellation = true;
            InitializeEmvLumo();
        }
    }
}
