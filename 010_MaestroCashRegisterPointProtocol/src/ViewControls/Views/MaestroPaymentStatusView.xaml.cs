/*
 * Code-behind for the payment status user control; its constructor loads the XAML-defined content
 * and does nothing else.
 */
using System.Windows.Controls;

namespace Maestro.CashRegister.PointProtocol.ViewControls.Views
{
    public partial class MaestroPaymentStatusView : UserControl
    {
        public MaestroPaymentStatusView()
        {
            this.InitializeComponent();
        }
    }
}
