/*
 * A reusable WPF command that passes the stored amount, options and payment restrictions, plus the
 * command parameter as a string, to the continue-transaction callback. Unlike the cancel and close
 * commands, it never disables itself; its owner switches it on and off through SetCanExecute.
 */
namespace Maestro.CashRegister.PointProtocol.Commands
{
    using System;
    using System.Windows.Input;

    internal sealed class ContinuePurchaseTransaction : ICommand
    {
        private bool canExecute = true;

        internal ContinuePurchaseTransaction()
        {
        }
        
        /// <summary>
        /// Triggered when it needs to be checked whether the command can execute
        /// </summary>
        public event EventHandler CanExecuteChanged;

        internal Action<ulong, Transaction.TransactionOptions, Transaction.PaymentMethodRestrictions, string> ContinueTransactionAction
        {
            get;
            set;
        }

        /// <summary>
        /// This is read only when Execute runs, so it can change between executions.
        /// </summary>
        internal ulong Amount
        {
            get;
            set;
        }

        internal Transaction.TransactionOptions TransactionOptions
        {
            get;
            set;
        }

        internal Transaction.PaymentMethodRestrictions PaymentMethodRestrictions
        {
            get;
            set;
        }

        public bool CanExecute(object parameter)
        {
            return this.canExecute;
        }

        public void Execute(object parameter)
        {
            if (this.ContinueTransactionAction != null)
            {
                // A parameter that is not a string arrives as null rather than throwing.
                this.ContinueTransactionAction(this.Amount, this.TransactionOptions, this.PaymentMethodRestrictions, parameter as string);
            }
        }

        /// <summary>
        /// CanExecuteChanged is raised even when the value is unchanged, so bound controls always
        /// requery.
        /// </summary>
        internal void SetCanExecute(bool value)
        {
            this.canExecute = value;
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
