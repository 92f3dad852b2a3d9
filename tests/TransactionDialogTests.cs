/*
 * Drives the WinForms transaction dialog against a terminal process and checks its return value
 * and the state, finish and receipt events the Terminal raises. It also covers operator input and
 * a hung device. Run wraps the base class's device in a Terminal and records each event under a
 * lock, because events arrive on other threads. WhenShown starts a background thread that waits
 * for a named control on the first open form before the test calls Pay, which blocks until the
 * dialog closes. Private static timing fields are changed through reflection to keep runs short
 * and are set back in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using fi.zenleren;
using fi.zenleren.EMVLumoCore;
using Xunit;

/// <summary>The WinForms transaction dialog (004) on a Terminal over a Sagem on its stand-in; needs an X display.</summary>
public class TransactionDialogTests
{
    static TransactionDialogTests()
    {
        // The result stays on screen 4 s before the dialog closes; a tenth of a second is enough here.
        typeof(EMVLumoDialog).Assembly.GetType("fi.zenleren.TransactionDialog")
            .GetField("CLOSEWINDOWTIMEOUT", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 100);
    }

    class Run : SagemOnStandIn
    {
        /// <summary>
        /// A field, not a property, because the dialog takes the terminal by ref.
        /// </summary>
        public Terminal Terminal;
        /// <summary>
        /// States also serves as the lock for all four collections and for Type, Sum and ArchiveID.
        /// </summary>
        public readonly List<byte> States = new List<byte>();
        public readonly List<string> Finishes = new List<string>();
        public readonly Dictionary<int, string> Receipts = new Dictionary<int, string>();
        public int Type, Sum;
        public string ArchiveID;

        public Run(string arguments) : base(arguments)
        {
            Terminal = new Terminal(Sagem);
            Terminal.OnTransactionStateChanged += (type, sum, archiveID, result, inputType, tvr, tsi, state, an, checkIdentity, country, syncID) =>
            {
                // Type, Sum and ArchiveID keep the values from the latest state change.
                lock (States) { States.Add(state); Type = type; Sum = sum; ArchiveID = archiveID; }
            };
            Terminal.OnPrintTransactionReceipt += (receiptType, data) => { lock (States) Receipts[receiptType] = data; };
            // Each entry is the status in two hex digits plus the result, e.g. status 0x80 and
            // result 0 give "80 0".
            Terminal.OnTransactionFinished += (status, result, an) => { lock (States) Finishes.Add(status.ToString("X2") + " " + result); };
        }

        public bool Pay(Terminal.TransactionTypes type, int amount, string archiveID)
        {
            Hashtable results = new Hashtable();
            // Blocks until the dialog closes and returns whether it reports the transaction
            // accepted.
            return new EMVLumoDialog().TransactionDialog(ref Terminal, type, amount, archiveID, 0, false, false, "fi", false, ref results);
        }
    }

    /// <summary>Acts on the dialog's control as an operator would, a moment after the control is on screen.</summary>
    static void WhenShown(string control, Action<Control> action)
    {
        new Thread(() =>
        {
            // Polls every 100 ms for about 10 s; the sleep sits in the increment, so the first
            // check runs at once.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                // The lookup and the Visible check run on the UI thread through Invoke;
                // IsHandleCreated is checked first because Invoke needs a window handle.
                if (form != null && form.IsHandleCreated && (bool)form.Invoke((Func<bool>)(() => form.Controls.Find(control, true)[0].Visible)))
                {
                    // The extra 300 ms lets the dialog settle before the action runs.
                    Thread.Sleep(300);
                    form.Invoke((MethodInvoker)(() => action(form.Controls.Find(control, true)[0])));
                    return;
                }
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>The dialog's buttons act on a mouse press.</summary>
    static void Press(Control button)
    {
        // OnMouseDown is protected, so reflection calls it with a single left press at (5, 5).
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(button, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
    }

    [Fact]
    public void AnAcceptedPurchaseIsAcceptedWithItsReceipts()
    {
        using (Run run = new Run("--card-delay 0.3"))
        {
            Assert.True(run.Pay(Terminal.TransactionTypes.Purchase, 1250, "A1"));
            // One accepted finish, "80 0"; receipt 1 shows 1250 as "12,50 EUR", and receipt 0
            // carries the approval text.
            Assert.Equal(new[] { "80 0" }, run.Finishes);
            Assert.Contains("12,50 EUR", run.Receipts[1]);
            Assert.Contains("OSTO HYVÄKSYTTY", run.Receipts[0]);
        }
    }

    [Fact]
    public void APurchaseTheTerminalDeclinesIsNotAccepted()
    {
        using (Run run = new Run("--card-delay 0.3 --limit 50000"))
        {
            // With --limit 50000 the script declines 60000, giving finish "80 1" and a declined
            // receipt.
            Assert.False(run.Pay(Terminal.TransactionTypes.Purchase, 60000, "B2"));
            Assert.Equal(new[] { "80 1" }, run.Finishes);
            Assert.Contains("HYLÄTTY", run.Receipts[1]);
        }
    }

    [Fact]
    public void TheCancelButtonCancelsWhileWaitingForTheCard()
    {
        using (Run run = new Run("--card-delay 10"))
        {
            // Armed before Pay, since Pay blocks. The 10 s card delay ensures the cancel comes
            // first, and the payment must end within 8 s with states 0x00 then 0xF0.
            WhenShown("btnCancel", Press);
            DateTime start = DateTime.Now;
            Assert.False(run.Pay(Terminal.TransactionTypes.Purchase, 1250, "C3"));
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(8));
            Assert.Equal(new byte[] { 0x00, 0xF0 }, run.States.ToArray());
            Assert.Equal(new[] { "F0 1" }, run.Finishes);
        }
    }

    [Fact]
    public void APaymentTheTerminalNeverAnswersEndsAsNotAccepted()
    {
        // EVENTCHANGETICKS is the dialog's watchdog period; it is lowered to 1000 so the hung
        // terminal is caught quickly, and set to 20000 again in finally.
        FieldInfo watchdog = typeof(EMVLumoDialog).Assembly.GetType("fi.zenleren.TransactionDialog")
            .GetField("EVENTCHANGETICKS", BindingFlags.NonPublic | BindingFlags.Static);
        using (Run run = new Run(""))
        {
            Process.Start("kill", "-STOP " + run.Device.Process.Id).WaitForExit();   // the terminal hangs
            watchdog.SetValue(null, 1000);
            try
            {
                Assert.False(run.Pay(Terminal.TransactionTypes.Purchase, 1250, "D4"));
                Assert.Empty(run.States);
                // No state change arrives, and the failure info records a communication error.
                Assert.Contains((int)Terminal.FailureCodes.EMVLUMO_COMMUNICATION_ERROR, run.Terminal.FailureReasonInfo.Values.Cast<int>());
            }
            finally
            {
                watchdog.SetValue(null, 20000);
            }
        }
    }

    [Fact]
    public void ATerminalSilentAfterAReaderModeSwitchEndsThePaymentOnce()
    {
        FieldInfo watchdog = typeof(EMVLumoDialog).Assembly.GetType("fi.zenleren.TransactionDialog")
            .GetField("EVENTCHANGETICKS", BindingFlags.NonPublic | BindingFlags.Static);
        using (Run run = new Run("--card-delay 30"))
        {
            // The terminal confirms the cancel of the switch and then hangs.
            run.Terminal.OnTransactionFinished += (status, result, an) => Process.Start("kill", "-STOP " + run.Device.Process.Id).WaitForExit();
            // Checking the manual radio button switches reader mode mid-payment. The dialog
            // cancels the running transaction ("F0 1"), the terminal then stops answering, and the
            // 1.5 s watchdog must end the payment.
            WhenShown("radioButtonManual", c => ((RadioButton)c).Checked = true);
            watchdog.SetValue(null, 1500);
            try
            {
                Assert.False(run.Pay(Terminal.TransactionTypes.Purchase, 1250, "E5"));
                Assert.Equal(new[] { "F0 1" }, run.Finishes);
                // The communication error must be recorded exactly once.
                Assert.Single(run.Terminal.FailureReasonInfo.Values.Cast<int>(), c => c == (int)Terminal.FailureCodes.EMVLUMO_COMMUNICATION_ERROR);
            }
            finally
            {
                watchdog.SetValue(null, 20000);
            }
        }
    }

    [Fact]
    public void TheOperatorsAnswerToAHotCardActionReachesTheTerminal()
    {
        using (Run run = new Run("--card-delay 0.3 --hot-card"))
        {
            // --hot-card makes the script request a hot card action; pressing noButton refuses it,
            // and the script prints a line confirming what it received.
            WhenShown("noButton", Press);
            Assert.False(run.Pay(Terminal.TransactionTypes.Purchase, 1250, "F6"));
            Assert.Equal("hot card action refused", run.Device.Process.StandardOutput.ReadLine());
        }
    }

    [Fact]
    public void ARefundWithoutArchiveIDAsksForIt()
    {
        using (Run run = new Run("--card-delay 0.3"))
        {
            // With an empty archive ID the dialog asks for one; the handler types a 12-digit ID
            // and confirms with noButton, and the refund then reports that ID and the
            // Refund_Cancel type.
            WhenShown("codeBox", c =>
            {
                c.Text = "123456789012";
                Press(c.FindForm().Controls.Find("noButton", true)[0]);
            });
            Assert.True(run.Pay(Terminal.TransactionTypes.CANCEL_REFUND, 2500, ""));
            Assert.Equal("123456789012", run.ArchiveID);
            Assert.Equal((int)Terminal.TransactionTypes.Refund_Cancel, run.Type);
            Assert.Contains("PALAUTUS HYVÄKSYTTY", run.Receipts[1]);
        }
    }

    [Fact]
    public void AMultiCurrencyPaymentIsAccepted()
    {
        using (Run run = new Run("--card-delay 0.3"))
        {
            // Amounts are keyed by currency code; the single EUR entry of 1234 must come back as
            // the reported Sum.
            Hashtable amounts = new Hashtable { { (int)Terminal.CurrencyCodes.EUR, 1234 } };
            Assert.True(new EMVLumoDialog().MultiCurrencyTransactionDialog(ref run.Terminal, Terminal.TransactionTypes.Purchase,
                amounts, "", null, false, false, "fi", false, false));
            Assert.Equal(1234, run.Sum);
            Assert.Equal(new[] { "80 0" }, run.Finishes);
        }
    }
}
