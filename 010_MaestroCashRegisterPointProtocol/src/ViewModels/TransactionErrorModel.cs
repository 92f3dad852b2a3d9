namespace Maestro.CashRegister.PointProtocol.ViewModels
{
    using System.Windows.Input;
    using Maestro.CashRegister.PointProtocol.PointProtocol;

    /// <summary>
    /// Model of the view that shows an interrupted or declined transaction until it is closed.
    /// </summary>
    internal sealed class TransactionErrorModel
    {
        public TransactionStatusMessage TransactionStatus { get; set; }

        public ICommand CloseCommand { get; set; }
    }
}
