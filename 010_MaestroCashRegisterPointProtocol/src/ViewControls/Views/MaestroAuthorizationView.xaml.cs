/*
 * Builds the authorization view, then fills its two title text blocks with translations looked up
 * by key from the named translations resource; this happens after InitializeComponent has created
 * the named elements.
 */
using System.Windows.Controls;

namespace Maestro.CashRegister.PointProtocol.ViewControls.Views
{
    public partial class MaestroAuthorizationView : UserControl
    {
        public MaestroAuthorizationView()
        {
            this.InitializeComponent();

            const string localizationFile = "Maestro.CashRegister.PointProtocol.ViewControls.Resources.Translations";
            var localization = new Localization(localizationFile);
            this.XamlPointCashRegisterAuthorizationPhoneNumberTitle.Text = localization.Translate("PointCashRegisterAuthorizationPhoneNumberTitle");
            this.XamlPointCashRegisterAuthorizationCodeTitle.Text = localization.Translate("PointCashRegisterAuthorizationCodeTitle");
        }
    }
}
