/*
 * Runs a payment transaction through a modal TransactionDialog and reports whether it was
 * accepted. Each public method creates a new dialog for the given terminal and UI language and
 * passes it this object's error handlers. It then sets up the dialog with a single amount or with
 * per-currency amount tables, shows it and reads Accepted. Errors go out through HasErrorMessage,
 * or to EMVLumoUtil.Debugging.BreakHere when nobody subscribed, and are then rethrown.
 */
using System;
using System.Runtime.CompilerServices;
using fi.zenleren.EMVLumoCore;

namespace fi.zenleren {
    public class EMVLumoDialog {
        private EMVLumoErrors.ErrorMessageEventHandler HasErrorMessageHandlers;
        /// <summary>
        /// Add and remove are synchronized on this instance, so concurrent subscriptions do not
        /// lose handlers.
        /// </summary>
        public event EMVLumoErrors.ErrorMessageEventHandler HasErrorMessage {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                HasErrorMessageHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                HasErrorMessageHandlers -= value;
            }
        }
        /// <summary>
        /// Reports a failure with "EMVLumoDialog" as the source. With no subscribers, the message
        /// is tagged "[Event not handled]" and sent to the debugging helper instead.
        /// </summary>
        private void OnErrors(string functionName, string errorMessage) {
            if (HasErrorMessageHandlers != null)
                HasErrorMessageHandlers("EMVLumoDialog", functionName, errorMessage);
            else
                EMVLumoUtil.Debugging.BreakHere("EMVLumoDialog", functionName, "[Event not handled] " + errorMessage);
        }

        public EMVLumoDialog () {

        }

        public bool TransactionDialog(ref Terminal m_Device,
            Terminal.TransactionTypes PaymentType,
            int Amount,
            string ArchiveID,
            int AmountOther,
            bool Bonus,
            bool ManualInput,
            string UILanguageID,
            bool DebitPurchaseOnly,
            ref System.Collections.Hashtable TransactionHT)
        {
            bool retVal = false;
            TransactionDialog TranDialog = null;

            try {

                TranDialog = new TransactionDialog(ref m_Device, UILanguageID);
                // Attaches only the handlers subscribed at this moment; handlers added to this
                // object later do not reach the current dialog.
                TranDialog.HasErrorMessage += HasErrorMessageHandlers;
                // TransactionHT is passed on by ref, so the caller's variable ends up holding
                // whatever table NormalTransaction leaves in it.
                TranDialog.NormalTransaction(PaymentType, 
                    Amount, 
                    ArchiveID,
                    AmountOther,
                    Bonus,
                    ManualInput,
                    DebitPurchaseOnly,
                    ref TransactionHT);

                TranDialog.ShowDialog();

                // Accepted is read before the finally block disposes the dialog. If anything
                // throws, the method rethrows instead of returning false.
                retVal = TranDialog.Accepted;

            } catch (Exception E) {
                this.OnErrors("TransactionDialog", E.Message);
                // TranDialog is still null here if its constructor threw, hence the check.
                if (TranDialog != null) TranDialog.TopMost = false;
                throw;
            } finally {
                if (TranDialog != null) TranDialog.Dispose();
                TranDialog = null;
            }

            return retVal;
        }
        public bool MultiCurrencyTransactionDialog(ref Terminal m_Device,
            Terminal.TransactionTypes PaymentType,
            System.Collections.Hashtable Amount,
            string ArchiveID,
            System.Collections.Hashtable AmountOther,
            bool Bonus,
            bool ManualInput,
            string UILanguageID,
            bool DebitPurchaseOnly,
            bool RFP) {
            
            bool retVal = false;
            TransactionDialog TranDialog = null;


            try {

                TranDialog = new TransactionDialog(ref m_Device, UILanguageID);
                TranDialog.HasErrorMessage += HasErrorMessageHandlers;

                // Same flow as TransactionDialog, but the amounts come as Hashtables and RFP is
                // forwarded. No transaction table is handed back to the caller.
                TranDialog.MultiCurrencyTransaction(PaymentType, 
                    Amount,
                    ArchiveID,
                    AmountOther,
                    Bonus,
                    ManualInput,
                    DebitPurchaseOnly,
                    RFP);

                TranDialog.ShowDialog();

                retVal = TranDialog.Accepted;

            } catch (Exception E) {
                this.OnErrors("MultiCurrencyTransactionDialog", E.Message);
                if (TranDialog != null) TranDialog.TopMost = false;
                throw;
            } finally {
                if (TranDialog != null) TranDialog.Dispose();
                TranDialog = null;
            }

            return retVal;      
        }
    }
}
