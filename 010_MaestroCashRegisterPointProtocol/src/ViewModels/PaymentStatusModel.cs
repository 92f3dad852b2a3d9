namespace Maestro.CashRegister.PointProtocol.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Windows.Input;

    /// <summary>
    /// Model of the status view shown while the terminal runs a transaction: the phase of the last
    /// status message and the cancel command.
    /// </summary>
    internal sealed class PaymentStatusModel : INotifyPropertyChanged
    {
        private String statusText = String.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand CancelCommand { get; set; }

        public String StatusText
        {
            get { return this.statusText; }
            private set
            {
                this.statusText = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StatusText"));
            }
        }

        internal void PointTransactionStateChanged(object sender, PointTransactionStateEventArgs e)
        {
            this.StatusText = e.Status.TransactionPhase.ToString();
        }
    }
}
