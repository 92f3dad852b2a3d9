using System;
using System.ComponentModel;
using Maestro.CashRegister.PointProtocol.PointProtocol;

namespace Maestro.CashRegister.PointProtocol
{
    /// <summary>
    /// Event for Point protocol transaction completion
    /// </summary>
    /// <param name="sender">An object which generated the event.</param>
    /// <param name="e">Point protocol transaction completed event parameter.</param>
    internal delegate void PointTransactionCompletedEventHandler(Object sender, PointTransactionCompletedEventArgs e);

    /// <summary>
    /// Event for Point protocol transaction state event
    /// </summary>
    /// <param name="sender">An object which generated the event.</param>
    /// <param name="e">Point protocol transaction state event parameter.</param>
    internal delegate void PointTransactionStateEventHandler(object sender, PointTransactionStateEventArgs e);

    /// <summary>
    /// Point protocol transaction completed event parameter. EndResults holds the terminal's result
    /// message and EndStatus the status message that ended the transaction; both are null when the
    /// transaction was cancelled or failed.
    /// </summary>
    internal class PointTransactionCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal PointTransactionCompletedEventArgs(Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
        }

        internal TransactionResultExMessage EndResults { get; set; }

        internal TransactionStatusMessage EndStatus { get; set; }
    }

    /// <summary>
    /// Point protocol transaction state event parameter: the status message the terminal sent.
    /// </summary>
    internal class PointTransactionStateEventArgs : EventArgs
    {
        internal PointTransactionStateEventArgs(TransactionStatusMessage status)
        {
            Status = status;
        }

        internal TransactionStatusMessage Status { get; private set; }
    }
}
