/*
 * A one-shot WPF command: executing it disables it, raises CanExecuteChanged and passes the preset
 * CloseArguments to the assigned close callback.
 */
namespace Maestro.CashRegister.PointProtocol.Commands
{
    using System;
    using System.Windows.Input;

    internal sealed class CloseCommand : ICommand
    {
        private bool canExecute = true;

        internal CloseCommand()
        {
        }
        
        /// <summary>
        /// Triggered when it needs to be checked whether the command can execute
        /// </summary>
        public event EventHandler CanExecuteChanged;

        internal Action<TransactionCompletedEventArgs> CloseCommandAction
        {
            get;
            set;
        }

         /// <summary>
         /// Set this before Execute runs; whatever it holds at that moment, including null, is what
         /// the callback receives.
         /// </summary>
         internal TransactionCompletedEventArgs CloseArguments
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
            // The flag is cleared before the callback runs, so each instance closes at most once;
            // no member resets it.
            this.canExecute = false;

            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }

            if (this.CloseCommandAction != null)
            {
                this.CloseCommandAction(this.CloseArguments);
            }
        }
    }
}
