/*
 * Code-behind for the confirm-request user control; its constructor only loads the control's
 * XAML-defined content.
 */
using System.Windows.Controls;

namespace Maestro.CashRegister.PointProtocol.ViewControls.Views
{
    public partial class MaestroConfirmRequestView : UserControl
    {
        public MaestroConfirmRequestView()
        {
            this.InitializeComponent();
        }
    }
}
