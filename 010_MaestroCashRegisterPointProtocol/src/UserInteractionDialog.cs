/*
 * A window whose Close only hides it, by cancelling Closing and clearing WPF's private _isClosing
 * flag, so it can be shown again; it really closes only after OnMainWindowClosing sets
 * shuttingDown.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace Maestro.CashRegister.PointProtocol
{
  public class UserInteractionDialog : Window
  {
    private bool shuttingDown;

    public UserInteractionDialog()
    {
      shuttingDown = false;
      Closing += UserInteractionDialog_Closing;
    }

    private void OnMainWindowClosing(object sender, CancelEventArgs e)
    {
      shuttingDown = true;
      Close();
    }

    private void UserInteractionDialog_Closing(object sender, CancelEventArgs e)
    {
      if (!shuttingDown)
      {
        typeof(Window).GetField("_isClosing", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, false);
        e.Cancel = true;
        this.Hide();
      }
    }
  }
}
