/*
 * A one-shot WPF command: executing it disables it, tells bound controls to requery, and then
 * calls the cancel callback that the owner assigned.
 */
namespace Maestro.CashRegister.PointProtocol.Commands
{
    using System;
    using System.Windows.Input;

    internal sealed class CancelTransaction : ICommand
    {
        private bool canExecute = true;

        internal CancelTransaction()
        {
        }

        /// <summary>
        /// Triggered when it needs to be checked whether the command can execute
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// If this is left null, Execute still disables the command but cancels nothing.
        /// </summary>
        internal Action CancelTransactionAction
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
            // The command is disabled before the callback runs, so a second click sees CanExecute
            // false; no member here enables it again.
            this.canExecute = false;

            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }

            if (this.CancelTransactionAction != null)
            {
                this.CancelTransactionAction();
            }
        }
    }
}
