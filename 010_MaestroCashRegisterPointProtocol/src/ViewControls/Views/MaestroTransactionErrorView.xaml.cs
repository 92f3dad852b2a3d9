/*
 * Code-behind for the transaction error user control; its constructor only loads the control's
 * XAML-defined content.
 */
using System.Windows.Controls;

namespace Maestro.CashRegister.PointProtocol.ViewControls.Views
{
    public partial class MaestroTransactionErrorView : UserControl
    {
        public MaestroTransactionErrorView()
        {
            this.InitializeComponent();
        }
    }
}
