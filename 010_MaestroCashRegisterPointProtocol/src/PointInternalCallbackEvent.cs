using System;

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

}
