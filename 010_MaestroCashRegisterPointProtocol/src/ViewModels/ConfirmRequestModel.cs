namespace Maestro.CashRegister.PointProtocol.ViewModels
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// Model of the view that asks the till to continue or cancel a suspended purchase.
    /// </summary>
    internal sealed class ConfirmRequestModel
    {
        public ICommand CancelCommand { get; set; }

        public ICommand ContinueCommand { get; set; }

        public String RequestText { get; set; }
    }
}
