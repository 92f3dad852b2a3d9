using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;

using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoCore;

namespace fi.zenleren
{
	internal partial class TransactionDialog : System.Windows.Forms.Form
	{
		public event EMVLumoErrors.ErrorMessageEventHandler HasErrorMessage;
		
		/// <summary>
		/// Without a subscriber, errors go to Debugging.BreakHere with an "[Event not handled]"
		/// prefix.
		/// </summary>
		private void OnErrors(string functionName, string errorMessage)
		{
			if (HasErrorMessage != null)
				HasErrorMessage("TransactionDialog", functionName, errorMessage);
			else
				Debugging.BreakHere("TransactionDialog", functionName, "[Event not handled] " + errorMessage);
		}
		
		/// <summary>
		/// Timer intervals are in milliseconds.
		/// </summary>
		private static int ACTIVATEWINDOWTICKS = 2000;
		private static int EVENTCHANGETICKS = 20000;
		private static int CLOSEWINDOWTIMEOUT = 4000;
		private static int CANCELTIMEOUT = 10000;

		/// <summary>
		/// -1 means no transaction state has arrived since the last restart; otherwise this holds
		/// the last state byte.
		/// </summary>
		private int m_State = -1;

		#region Attributes

		private EMVLumoUtil.Storage.DataStorage m_Storage;
		private bool m_Result;
		private Terminal term;
		private Terminal.TransactionTypes m_PaymentType;
		private int m_Amount;
		private string m_ArchiveID;
		private int m_AmountOther;
		private Hashtable m_MulticurrencyAmount;
		private Hashtable m_MulticurrencyAmountOther;
		private bool m_MulticurrencyTransaction;
		private bool m_DebitPurchaseOnly;
		private bool m_Bonus;
		private bool m_ManualInput;
		private Hashtable m_TransactionHT;
		private bool m_Cancelled;
		private string m_AuthorizationCode;
		private int m_TransactionResult;
		private int m_NotificationResize;
		private int m_StatusPanelOrigWidth;
		private bool m_RFP;
		private string m_LangID;
		private Translator m_Lang;
		private bool m_WaitForInput;
		private bool m_ChangedReaderMode;
		private bool m_CloseWindowStarted;
		private bool m_EndOfTransaction;
		private Thread m_Action;
		private bool m_EscPressed;
		public bool Finished;
		public bool Accepted;
		private bool m_GotCustomerReceipt;
		private Hashtable m_FailureReason = new Hashtable();

		private System.Windows.Forms.Timer m_CloseWindowTimer = new System.Windows.Forms.Timer();
		private System.Windows.Forms.Timer m_ActivateWindowTimer = new System.Windows.Forms.Timer();
		private System.Windows.Forms.Timer m_EventChangeWindowTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// When true, the status and log toggle buttons are hidden.
		/// Default value: true
		/// </summary>
		public bool DisableEventLog { get { return m_DisableEventLog; } set { m_DisableEventLog = value; } }
		private bool m_DisableEventLog = true;

		public int TransactionResult { get { return m_TransactionResult; } }
		
		#endregion


		#region Structs and delegates
		
		private delegate void SetReaderButtonsCallback(bool disable);
		private delegate void addStatusBoxTextCallback(string text);
		private delegate void setStatusLabelCallback(string text);
		private delegate void setNotificationLabelCallback(string text);
		private delegate void hideElementsCallback();
		private delegate void ManualAuthorizationCallback();
		private delegate void ManualAuthorizationDoneCallback();
		private delegate void CloseWindowCallback();
		private delegate void SetYesNoButtonsCallback();
		private delegate void SetControlBoxCallback(bool Enabled);
		private delegate void CheckIdentityCallback();
		
		#endregion


		#region Initialization

		public TransactionDialog(ref Terminal t, string UILanguageID)
		{
			m_Storage = t.DataStorage;
			m_Lang = t.Translator;
			m_LangID = UILanguageID;
			term = t;
			
			InitializeComponent();
			// The hidden log box gets its handle now: without one Mono's InvokeRequired is false, the
			// terminal thread writes the final text directly and a queued state text overwrites it.
			IntPtr statusBoxHandle = statusBox.Handle;
			if (m_RFP)
				this.WindowState = System.Windows.Forms.FormWindowState.Minimized;

			btnCancel.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "CancelTransaction", "Keskeytä");
			radioButtonManual.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "CardEntryManual", "Näppäilemällä");
			radioButtonHybrid.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "CardEntryHybrid", "Yhdistelmälukija");
			lblReaderMode.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "ChooseCardEntryMode", "Valitse kortin lukutapa");
		}

		public void NormalTransaction(Terminal.TransactionTypes PaymentType, int Amount, string ArchiveID, int AmountOther, bool Bonus, bool ManualInput, bool DebitPurchaseOnly, ref Hashtable TransactionHT)
		{
			m_PaymentType = PaymentType;
			m_Amount = Amount;
			m_ArchiveID = ArchiveID;
			m_AmountOther = AmountOther;
			m_Bonus = Bonus;
			m_ManualInput = ManualInput;
			m_DebitPurchaseOnly = DebitPurchaseOnly;
			m_MulticurrencyTransaction = false;
			m_TransactionHT = TransactionHT;

			// UseRFP must hold a boxed bool, because any other type throws on the cast. RFP
			// minimizes the dialog.
			if (TransactionHT.ContainsKey("UseRFP"))
				m_RFP = (Boolean)TransactionHT["UseRFP"];
			if (m_RFP)
				this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
		}

		public void MultiCurrencyTransaction(Terminal.TransactionTypes PaymentType, Hashtable MulticurrencyAmount, string ArchiveID, Hashtable MulticurrencyAmountOther, bool Bonus, bool ManualInput, bool DebitPurchaseOnly, bool RFP)
		{
			m_PaymentType = PaymentType;
			m_MulticurrencyAmount = MulticurrencyAmount;
			m_ArchiveID = ArchiveID;
			m_MulticurrencyAmountOther = MulticurrencyAmountOther;
			m_Bonus = Bonus;
			m_ManualInput = ManualInput;
			m_DebitPurchaseOnly = DebitPurchaseOnly;
			m_MulticurrencyTransaction = true;
			m_RFP = RFP;
			if (m_RFP)
				this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
		}

		#endregion

		private void setInitialLayout()
		{
			lblInfo.Font = new System.Drawing.Font(lblInfo.Font.Name, 14, lblInfo.Font.Style);

			codeBox.Top = pnlInputType.Top + 10;
			codeBox.Left = this.Width / 2 - codeBox.Width / 2;
			pnlYesNo.Top = pnlInputType.Top;
			pnlYesNo.Left = this.Width / 2 - pnlYesNo.Width / 2;
			if (m_MulticurrencyTransaction)
			{
				lblAmount.Font = new System.Drawing.Font("Tahoma", 16, System.Drawing.FontStyle.Bold);
				// The enlarged label takes over the space of lblCurrency, which is hidden below.
				// It becomes 207 + 82 = 289 px wide and 41 + 10 = 51 px tall, right-aligned so the
				// amounts line up.
				lblAmount.Size = new System.Drawing.Size(lblAmount.Size.Width+82, lblAmount.Size.Height+10);
				lblAmount.Top = 10;
				lblAmount.TextAlign = System.Drawing.ContentAlignment.TopRight;
				lblCurrency.Hide();

				try
				{
					lblAmount.Text = "";
					foreach (DictionaryEntry de in m_MulticurrencyAmount)
					{
						// Keys must be boxed ints (currency codes) and values boxed ints. Any
						// other type throws, and the catch below leaves the label with the lines
						// built so far. Enum.Parse accepts an undefined number and returns it as
						// digits, so the IsDefined check below decides whether the line is shown.
						string cur = ((Terminal.CurrencyCodes)(Enum.Parse(typeof(Terminal.CurrencyCodes), ((int)de.Key).ToString(), true))).ToString();
						string tmpAmount = "";
						if (Enum.IsDefined(typeof(Terminal.CurrencyCodes), Convert.ToInt32(de.Key)))
						{
							// The last two digits become decimals. Padding to three digits keeps
							// at least one digit before the point: 5 → "005" → "0.05", and 1234 →
							// "12.34". Each currency goes on its own line.
							tmpAmount = ((int)de.Value).ToString().PadLeft(3, '0');
							lblAmount.Text = lblAmount.Text
								+ " " + tmpAmount.Substring(0, tmpAmount.Length - 2) + "." + tmpAmount.Substring(tmpAmount.Length - 2, 2) + " " + cur;
							lblAmount.Text += System.Environment.NewLine;
						}
					}
				}
				catch (Exception e)
				{
					OnErrors("setInitialLayout", e.Message);
				}
			}
			else
			{
				// This uses the same formatting as the multicurrency branch: 7 → "0.07", and
				// 150000 → "1500.00".
				string tmpAmount = m_Amount.ToString().PadLeft(3, '0');
				lblAmount.Text = tmpAmount.Substring(0, tmpAmount.Length - 2) + "." + tmpAmount.Substring(tmpAmount.Length - 2, 2);
			}

			lblReaderMode.Font = new System.Drawing.Font(lblReaderMode.Font.FontFamily, 11, lblReaderMode.Font.Style);

			this.notificationLabel.Padding = new Padding(0, 1, 0, 0);

			// Normal info mode
			setInfoMode(true);

			if (m_PaymentType == Terminal.TransactionTypes.CANCEL_REFUND)
				statusLabel.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "StatusLabel.CANCEL_REFUND", "Hyvitys / Peruutus");
			else
				statusLabel.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "StatusLabel.WELCOME", "Tervetuloa");

			btnStatus.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "StatusButtonText", "Tapahtuman tila");
			btnLog.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "StatusLogText", "Tapahtumaloki");

			if (m_DisableEventLog)
			{
				// No event log available so hide status toggle buttons
				btnStatus.Visible = false;
				btnLog.Visible = false;
			}
			
			this.Left = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 2 - this.Width / 2;
			this.Top = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 2 - this.Height / 2;
			this.statusLabel.Width = this.statusBox.Width;
			
			if (m_ManualInput)
				this.radioButtonManual.Checked = true; 
			if ( ! m_RFP)
			{
				// Outside RFP the dialog keeps itself in front. It sets TopMost now and
				// re-activates every ACTIVATEWINDOWTICKS (2 s) until CloseWindowTimerProcessor
				// stops the timer.
				this.Activate();
				this.m_ActivateWindowTimer.Tick += new EventHandler(this.ActivateWindowTimerProcessor);
				m_ActivateWindowTimer.Interval = ACTIVATEWINDOWTICKS;
				TopMost = true;
				this.m_ActivateWindowTimer.Start();
			}
		}

		// called for querying if the transaction result has arrived -
		// used for the situation when the bank's communication device doesn't seem to work
		// and it has left into unstable state
		// do not change window status when transaction result has already been received
		private void EventChangeWindowTimer(object myObject, EventArgs myEventArgs)
		{
			// m_State stays -1 from RestartPayment until the first state callback, so this fires
			// only if the terminal has reported nothing for EVENTCHANGETICKS (20 s). It then
			// cancels and finishes locally with status 0xff, result 1 and a communication error.
			// That shows the interrupted text and closes the dialog as declined.
			if (this.m_State == -1) // if the transaction hasn't been fully completed
			{
				// The timer is stopped first so a later tick cannot run a second local finish.
				m_EventChangeWindowTimer.Stop();
				// Keys are the table's current Count, so codes are stored under 0, 1, 2 … and
				// Hashtable.Add, which throws on a repeated key, never meets one while nothing is
				// removed.
				m_FailureReason.Add(this.m_FailureReason.Count, Terminal.FailureCodes.EMVLUMO_COMMUNICATION_ERROR);
				term.CancelTransaction();
				this.term_TransactionFinished(0xff, 1, "");
			}
		}
		
		private void ActivateWindowTimerProcessor(object myObject, EventArgs myEventArgs)
		{
			this.TopMost = true;
			this.Focus();
			this.Activate();
		}

		#region Processors
		
		private void TransactionDialog_Load(object sender, System.EventArgs e)
		{
			setInitialLayout();
			InitPaymentEvents();
			
			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			// This appends the executing assembly's four-part version to the caption.
			this.Text += " " + version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;

			// The logo image is shown everywhere except Windows CE, which keeps the text label.
			if (System.Environment.OSVersion.Platform != PlatformID.WinCE)
			{
				this.lblInfo.Visible = false;
				this.picLogo.Visible = true;
			}
			if (m_PaymentType == Terminal.TransactionTypes.CANCEL_REFUND)
			{
				// GetArchiveID waits for the operator's entry, so RestartPayment below runs only
				// once the reference is in m_ArchiveID.
				if (m_ArchiveID == "" || m_ArchiveID == null)
				{
					// Archive ID need must be done via local task, external RFP caller should provide ArchiveID
					// Asked once the window is on screen: under Mono a form is mapped only after Load returns.
					if (!m_RFP)
					{
						BeginInvoke(new MethodInvoker(delegate { GetArchiveID(); RestartPayment(); }));
						return;
					}
				}
			}
			RestartPayment();
		}

		private void RestartPayment()
		{
			this.Cursor = Cursors.WaitCursor;
			// The previous Pay thread is aborted so at most one runs at a time.
			if (m_Action != null)
				m_Action.Abort();

			m_Action = new Thread(new ThreadStart(Pay));
			m_Action.IsBackground = true;
			m_Action.Start();

			if (this.radioButtonHybrid.InvokeRequired)
			{
				SetReaderButtonsCallback d = new SetReaderButtonsCallback(SetReaderButtons);
				this.Invoke(d, new object[] { false });
			}
			else
			{
				SetReaderButtons(false);
			}
			this.Cursor = Cursors.Default;
			// check that the system got response in time, show error message then
			
			if ( ! this.term.TerminalDeviceInSlowMode)
			{
				// m_State is reset so the watchdog can tell whether any state arrives after this
				// restart.
				this.m_State = -1;
				if (m_EventChangeWindowTimer.Enabled)
					m_EventChangeWindowTimer.Stop();
				m_EventChangeWindowTimer.Tick -= new EventHandler(this.EventChangeWindowTimer);
				m_EventChangeWindowTimer.Tick += new EventHandler(this.EventChangeWindowTimer);
				m_EventChangeWindowTimer.Interval = TransactionDialog.EVENTCHANGETICKS;
				m_EventChangeWindowTimer.Start();
			}
		}

		/// <summary>
		/// This method is executed as a thread.
		/// </summary>
		private void Pay()
		{
			// Start transaction.
			try
			{
				// This flag is used to see if state is available at all
				m_State = -1;
				bool Started = false;
				
				// Multicurrency uses StartPaymentH with the amount tables. Otherwise StartPayment
				// is used, which also receives m_TransactionHT by reference.
				if (m_MulticurrencyTransaction)
				{
					Started = term.StartPaymentH(m_PaymentType,  m_MulticurrencyAmount, m_ArchiveID, m_MulticurrencyAmountOther,
						m_Bonus, m_ManualInput, m_DebitPurchaseOnly, false);
				}
				else
				{
					ChangeableTexts changeables = new ChangeableTexts();
					Started = term.StartPayment( m_PaymentType,  m_Amount, m_ArchiveID, m_AmountOther,
					                            m_Bonus,  m_ManualInput, false, false,
					                            m_DebitPurchaseOnly, false, ref changeables, ref m_TransactionHT);
				}

				// A payment that does not start ends at once with the same local finish (status
				// 0xff, result 1) and a communication error.
				if ( ! Started)
				{
					// the problem could be in the terminal, it is possible that the level is not set correctly or there is no connection
					m_FailureReason.Add(this.m_FailureReason.Count, Terminal.FailureCodes.EMVLUMO_COMMUNICATION_ERROR);
					term_TransactionFinished(0xff, 1, "");
				}
			}
			catch (Exception e)
			{
				OnErrors("Pay", e.Message);
				// Any exception ends the transaction locally as declined, with a generic error
				// code.
				m_FailureReason.Add(this.m_FailureReason.Count, Terminal.FailureCodes.EMVLUMO_ERROR);
				term_TransactionFinished(0xff, 1, "");
			}
		}

		
		private void SetControlBox(bool Enabled)
		{
			this.ControlBox = Enabled;
		}

		private void SetYesNoButtons()
		{
			this.Focus();
			pnlYesNo.Visible = true;
			// The yes button is centered at one third and the no button at two thirds of the form
			// width.
			this.noButton.Left = this.Width/3 * 2 - noButton.Width/2; 
			noButton.Visible = true;
			noButton.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "Button.NO", "&Ei");
			this.yesButton.Left = this.Width/3 - yesButton.Width/2; 
			yesButton.Visible = true;
			yesButton.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "Button.YES", "&Kyllä");
			yesButton.Focus();
			Application.DoEvents();
		}

		/// <summary>
		/// Unknown state bytes give "State unknown" followed by the decimal value, so 0x99 gives
		/// "State unknown 153". The fallback text for 0x60 is empty.
		/// </summary>
		private string GetStateText(byte State)
		{
			string stateText = "";
			
			switch(State)
			{
				case 0x00:
					if (m_ManualInput)
					{
						stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_ENTER_CARDNUMBER", "Anna kortinnumero maksupäätteelle");
					}
					else
					{
						stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_INSERT_CARD", "Syötä kortti");
					}
					break;
				case 0x01:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_SEARCHING_FOR_CANCELLING_TRANSACTION", "Etsitään tapahtumaa");
					break;
				case 0x10:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_SELECT_LANGUAGE", "Valitse kieli");
					break;
				case 0x20:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_SELECT_APP", "Sovellusvalinta");
					break;
				case 0x30:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_READING_CARD", "Luetaan korttia");
					break;			
				case 0x40:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_ENTER_PIN", "Anna tunnusluku");
					break;
				case 0x41:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_INCORRECT_PIN", "PIN väärin");
					break;
				case 0x42:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_LAST_PIN_TRY", "Viimeinen PIN yritys");
					break;
				case 0x43:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_PIN_LOCKED", "PIN lukittu");
					break;
				case 0x45:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_PIN_ENTRY_COMPLETED", "Pin syötetty");
					break;
				case 0x50:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_AUTHORIZING", "Varmennetaan tapahtumaa...");
					break;
				case 0x51:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_AUTHORIZING_2", "Varmennetaan tapahtumaa...(2)");
					break;
				case 0x52:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_AUTHORIZING_3", "Varmennetaan tapahtumaa...(3)");
					break;
				case 0x53:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_CANCELLING_AUTHORIZATION", "Peruutetaan varmennus...");
					break;
				case 0x54:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_CANCELLING_AUTHORIZATION_2", "Peruutetaan varmennus...(2)");
					break;
				case 0x55:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_CANCELLING_AUTHORIZATION_3", "Peruutetaan varmennus...(3)");
					break;
				case 0x60:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_AUTHORIZED", "");
					break;
				case 0x70:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_PRINTING_RECEIPTS", "Tulostetaan kuitteja...");
					break;
				case 0x80:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_COMPLETED", "Tapahtuma valmis.");
					break;
				case 0x81:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_COMPLETED_AND_CARD_REMOVED", "Kortti poistettu.");
					break;
				case 0x90:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_SENDING_BATCHES", "Lähetetään tapahtumia...");
					break;
				case 0x91:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_SENDING_BATCHES_DONE", "Tapahtumat lähetetty");
					break;
				case 0xf0:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_INTERRUPTED", "Tapahtuma keskeytetty");
					break;
				case 0xF1:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_FALLBACK", "Lue mg-raita");
					break;
				case 0xF2:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_TRANSACTION_ALREADY_CANCELLED", "Tapahtuma on jo peruutettu");
					break;
				case 0xF3:
					stateText = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "STATE_CHECKSUM_MISMATCH", "Tarkiste ei täsmää");
					break;
				default:
					stateText = "State unknown " + State;
					break;
			}
			return stateText;
		}

		/// <summary>
		/// This subscribes the dialog to every terminal callback. Each handler added here needs a
		/// matching removal in RemovePaymentEvents.
		/// </summary>
		private void InitPaymentEvents()
		{
			term.OnTransactionStateChanged += new Terminal.TransactionStateEventHandler(term_TransactionStateChanged);
			term.OnPrintTransactionReceipt += new Terminal.TransactionReceiptHandler(term_PrintTransactionReceipt);
			term.OnTransactionFinished += new Terminal.TransactionFinishedHandler(term_TransactionFinished);
			term.OnBypassPINRequest += new Terminal.PINBypassRequestHandler(term_BypassPINRequest);
			term.OnCheckIdentity += new Terminal.CheckIdentityHandler(term_CheckIdentity);
			term.OnManualAuthorization += new Terminal.ManualAuthorizationHandler(term_ManualAuthorization);
			term.OnPrintTransmissionReceipt += new Terminal.TransmissionReceiptHandler(term_PrintTransmissionReceipt);
			term.OnRefundRequest += new Terminal.RefundRequestHandler(term_RefundRequest);
			term.OnPrintGenericReceipt += new Terminal.GenericPrintHandler(term_PrintGenericReceipt);
			term.OnVisualIdentificationRequest += new Terminal.VisualIdentificationHandler(term_VisualIdentification);
			term.OnHotCardAction += new Terminal.HotCardActionHandler(term_HotCardAction);
			term.OnIsCardPresent += new Terminal.IsCardPresentHandler(term_IsCardPresent);
			term.OnTerminalStateChanged += new Terminal.TerminalStateChangedHandler(this.term_OnTerminalStateChanged);
		}

		private void term_OnTerminalStateChanged(Terminal.TerminalState State)
		{
			// A lost connection or unplugged device finishes the transaction locally as declined
			// instead of waiting for the terminal.
			if (State == Terminal.TerminalState.TERMINAL_CONNECTION_DOWN
				|| State == Terminal.TerminalState.TERMINAL_DEVICE_NOT_CONNECTED)
			{
				m_FailureReason.Add(this.m_FailureReason.Count, Terminal.FailureCodes.EMVLUMO_COMMUNICATION_ERROR);
				term_TransactionFinished(0xff, 1, "");
			}
		}

		/// <summary>
		/// Removing with a fresh delegate works because delegates compare equal by target and
		/// method. The list must match InitPaymentEvents one for one, or a handler stays attached
		/// to the terminal.
		/// </summary>
		private void RemovePaymentEvents()
		{
			term.OnTransactionStateChanged -= new Terminal.TransactionStateEventHandler(term_TransactionStateChanged);
			term.OnPrintTransactionReceipt -= new Terminal.TransactionReceiptHandler(term_PrintTransactionReceipt);
			term.OnTransactionFinished -= new Terminal.TransactionFinishedHandler(term_TransactionFinished);
			term.OnBypassPINRequest -= new Terminal.PINBypassRequestHandler(term_BypassPINRequest);
			term.OnCheckIdentity -= new Terminal.CheckIdentityHandler(term_CheckIdentity);
			term.OnManualAuthorization -= new Terminal.ManualAuthorizationHandler(term_ManualAuthorization);
			term.OnPrintTransmissionReceipt -= new Terminal.TransmissionReceiptHandler(term_PrintTransmissionReceipt);
			term.OnRefundRequest -= new Terminal.RefundRequestHandler(term_RefundRequest);
			term.OnPrintGenericReceipt -= new Terminal.GenericPrintHandler(term_PrintGenericReceipt);
			term.OnVisualIdentificationRequest -= new Terminal.VisualIdentificationHandler(term_VisualIdentification);
			term.OnHotCardAction -= new Terminal.HotCardActionHandler(term_HotCardAction);
			term.OnIsCardPresent -= new Terminal.IsCardPresentHandler(term_IsCardPresent);
			term.OnTerminalStateChanged -= new Terminal.TerminalStateChangedHandler(this.term_OnTerminalStateChanged);
		}

		/// <summary>
		/// This returns yyyyMMdd for any type other than 0, and yyyyMMddHHmmss for type 0.
		/// </summary>
		private string DateTimeNow(int DateType)
		{
			string now = "";
			now += DateTime.Now.Year;
			now += DateTime.Now.Month.ToString().PadLeft(2, '0');
			now += DateTime.Now.Day.ToString().PadLeft(2, '0');

			// 0=TIME+DATE, 1=DATE
			if (DateType == 0)
			{
				now += DateTime.Now.Hour.ToString().PadLeft(2, '0');
				now += DateTime.Now.Minute.ToString().PadLeft(2, '0');
				now += DateTime.Now.Second.ToString().PadLeft(2, '0');
			}
			return now;
		}

		private void CloseWindow()
		{
			m_CloseWindowStarted = true;
			Cursor.Current = Cursors.WaitCursor;

			// In RFP mode an accepted payment closes only after the customer receipt (receipt type
			// 1) has been flagged in term_PrintTransactionReceipt. The loop pumps messages every
			// 100 ms and has no timeout.
			if (m_RFP && Accepted)
			{
				// Wait for customer receipt!
				while ( ! m_GotCustomerReceipt)
				{
					Application.DoEvents();
					Thread.Sleep(100);
				}
			}

			Application.DoEvents();
			m_CloseWindowTimer.Tick += new EventHandler(CloseWindowTimerProcessor);
			// RFP closes almost at once (1 ms). Otherwise the result stays on screen for
			// CLOSEWINDOWTIMEOUT (4 s) before closing.
			if (m_RFP)
				m_CloseWindowTimer.Interval = 1;
			else
				m_CloseWindowTimer.Interval = CLOSEWINDOWTIMEOUT;
			m_CloseWindowTimer.Start();
			// This stops the no-response watchdog so it cannot report a second, local failure
			// after the real result.
			m_EventChangeWindowTimer.Stop();
		}

		private void CloseWindowTimerProcessor(object myObject, EventArgs myEventArgs)
		{
			m_CloseWindowTimer.Stop();
			this.m_ActivateWindowTimer.Stop();
			Cursor.Current = Cursors.Default;
			// Handlers are removed before Close so terminal events no longer reach the closed
			// form.
			RemovePaymentEvents();
			Close();
		}

		private void hideElements()
		{
			pnlYesNo.Visible = false;
			notificationLabel.Visible = false;
			noButton.Visible = false;
			yesButton.Visible = false;
			btnKeyb.Visible = false;
			codeBox.Visible = false;
			Application.DoEvents();
		}
		
		private void setStatusLabel(string text)
		{
			statusLabel.Text = text;
			Application.DoEvents();
		}
		
		private void setNotificationLabel(string text)
		{
			notificationLabel.Visible = true;
			notificationLabel.Text = text;
			Application.DoEvents();
		}

		private void addStatusBoxText(string text)
		{
			statusBox.Text = statusBox.Text + text + "\r\n";
			statusBox.SelectionStart = statusBox.Text.Length;
			statusBox.ScrollToCaret();
			statusBox.Refresh();
			Application.DoEvents();
		}

		private void term_HotCardAction(Int32 ActionCode, String Instructions, String Question, ref Int32 Result)
		{
			if (this.radioButtonHybrid.InvokeRequired)
			{
				SetReaderButtonsCallback d = new SetReaderButtonsCallback(SetReaderButtons);
				this.Invoke(d, new object[] { false });
			}
			else
			{
				SetReaderButtons(false);
			}
			addStatusBoxTextCallback adderDelegate = new addStatusBoxTextCallback(this.addStatusBoxText);
			this.Invoke(adderDelegate, new object[] { "Hotcard Action" });

			SetYesNoButtonsCallback setYesNo = new SetYesNoButtonsCallback(SetYesNoButtons);
			this.Invoke(setYesNo);

			setNotificationLabelCallback lbldelegate2 = new setNotificationLabelCallback(setNotificationLabel);
			this.Invoke(lbldelegate2, new object[] { Instructions + "\n" + Question });

			waitForInput();
			// 0 answers yes: the terminal takes 0 as the action accepted and any other value as refused.
			Result = this.m_Result ? 0 : 1;

			hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
			this.Invoke(hideElements);
		}

		private void term_VisualIdentification(String CardName, ref Boolean Accepted)
		{
			if (this.radioButtonHybrid.InvokeRequired)
			{
				SetReaderButtonsCallback d = new SetReaderButtonsCallback(SetReaderButtons);
				this.Invoke(d, new object[] { false });
			}
			else
			{
				SetReaderButtons(false);
			}
			addStatusBoxTextCallback adderDelegate = new addStatusBoxTextCallback(this.addStatusBoxText);
			this.Invoke(adderDelegate, new object[] { "Card visual identification" });

			SetYesNoButtonsCallback setYesNo = new SetYesNoButtonsCallback(SetYesNoButtons);
			this.Invoke(setYesNo);
			

			setNotificationLabelCallback setNotification = new setNotificationLabelCallback(setNotificationLabel);
			string text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "ConfirmCardVisualIdenfication", "Onko kortti varmasti");
			this.Invoke(setNotification, new object[] { text + " " + CardName + " ?" });

			this.waitForInput();
			// Accepted here is the ref parameter, which hides the public field of the same name;
			// the field is not touched.
			Accepted = this.m_Result;

			hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
			this.Invoke(hideElements);
		}

		private void term_IsCardPresent(ref Boolean Result)
		{
			if (this.radioButtonHybrid.InvokeRequired)
			{
				SetReaderButtonsCallback d = new SetReaderButtonsCallback(SetReaderButtons);
				this.Invoke(d, new object[] { false });
			}
			else
			{
				SetReaderButtons(false);
			}
			addStatusBoxTextCallback adderDelegate = new addStatusBoxTextCallback(this.addStatusBoxText);
			this.Invoke(adderDelegate, new object[] { "Is card present" });

			SetYesNoButtonsCallback setYesNo = new SetYesNoButtonsCallback(SetYesNoButtons);
			this.Invoke(setYesNo);

			setNotificationLabelCallback setNotification = new setNotificationLabelCallback(setNotificationLabel);
			string text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "ConfirmIsCardPresent", "Onko kortti läsnä ?");
			this.Invoke(setNotification, new object[] { text });

			// if m_Result is false, the operator has selected that the card is not present
			this.waitForInput();
			Result = m_Result;

			hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
			this.Invoke(hideElements);
		}


		private void term_PrintTransmissionReceipt(string ReceiptData)
		{
			addStatusBoxTextCallback adderDelegate = new addStatusBoxTextCallback(this.addStatusBoxText);
			this.Invoke(adderDelegate, new object[] { ReceiptData });
		}
		
		private void term_PrintGenericReceipt(string ReceiptData)
		{
			addStatusBoxTextCallback adderDelegate = new addStatusBoxTextCallback(this.addStatusBoxText);
			this.Invoke(adderDelegate, new object[] { ReceiptData });
			// Finished is cleared here and set again by term_PrintTransactionReceipt and
			// term_TransactionFinished.
			Finished = false;
		}

		private void ManualAuthorizationCallbackFunction()
		{
			addStatusBoxText(m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_CALL", "Soittovarmennus"));
			
			// This grows notificationLabel upward to the top of statusLabel. With the designer
			// positions, 188 − 78 − 40 = 70, so the height goes from 53 to 123 and the top from
			// 188 to 118. ManualAuthorizationDoneCallbackFunction undoes exactly this amount, so the
			// two must run in pairs.
			m_NotificationResize = this.notificationLabel.Top - this.pnlStatus.Top - statusLabel.Top;
			this.notificationLabel.Height = this.notificationLabel.Height + (m_NotificationResize);
			this.notificationLabel.Top -= m_NotificationResize;
			this.notificationLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			pnlYesNo.Visible = true;
			this.noButton.Visible = true;
			this.btnKeyb.Visible = true;
			this.noButton.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "Button.READY", "OK");
			this.noButton.Focus();

			this.codeBox.Left = this.Width / 3 - codeBox.Width / 2;
			this.noButton.Left = this.Width / 3 * 2 - noButton.Width / 2;
			this.btnKeyb.Left = this.Width - 67;
			this.codeBox.Visible = true;
			this.codeBox.BringToFront();
			Application.DoEvents();
			codeBox.Focus();
		}

		private void ManualAuthorizationDoneCallbackFunction()
		{
			// The on-screen keypad is hidden first so its panel width and font are restored before
			// the label is resized.
			if (pnlAmount.Visible)
				ToggleVirtualKeyboard();
			
			// This reverses the resize from ManualAuthorizationCallbackFunction by the same stored
			// amount.
			this.notificationLabel.Height = this.notificationLabel.Height - (m_NotificationResize);
			this.notificationLabel.Top += m_NotificationResize;
			this.notificationLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;

			// The code is read after waitForInput and trimmed. Enter in codeBox only accepts
			// non-empty text, but the OK button accepts an empty box.
			m_AuthorizationCode = this.codeBox.Text.Trim();
			Application.DoEvents();
		}
		
		private void GetArchiveID()
		{
			int maxLenTemp = this.codeBox.MaxLength;
			this.codeBox.Left -= 30;
			this.codeBox.Width += 30;
			// The archive reference takes up to 12 characters, so the box is widened for it.
			// Position, width and MaxLength are restored at the end of the method.
			this.codeBox.MaxLength = 12;
			this.Show();
			
			if (statusLabel.InvokeRequired)
			{
				try
				{
					setStatusLabelCallback d = new setStatusLabelCallback(setStatusLabel);
					this.BeginInvoke(d, new object[] { m_Lang.GetTranslation(m_LangID, "TransactionDialog", "ARCHIVE_ID", "Arkistoviite") });
				}
				catch (Exception e)
				{
					OnErrors("GetArchiveID", e.Message);
				}
			}
			else
				setStatusLabel(m_Lang.GetTranslation(m_LangID, "TransactionDialog", "ARCHIVE_ID", "Arkistoviite"));
			
			string archiveIDPrompt = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "GET_ARCHIVE_ID", "Anna arkistoviite");

			ManualAuthorizationCallback manualHandler = new ManualAuthorizationCallback(ManualAuthorizationCallbackFunction);
			this.Invoke(manualHandler);

			setNotificationLabelCallback delegater = new setNotificationLabelCallback(setNotificationLabel);
			// The five line breaks put the prompt on the same row as the last line of the manual
			// authorization prompt, which shares this layout.
			this.Invoke(delegater, new object[] { "\n\n\n\n\n" + archiveIDPrompt });

			waitForInput();

			if (pnlAmount.Visible)
				ToggleVirtualKeyboard();

			ManualAuthorizationDoneCallback manualDoneHandler = new ManualAuthorizationDoneCallback(ManualAuthorizationDoneCallbackFunction);
			this.Invoke(manualDoneHandler);
			this.m_ArchiveID = m_AuthorizationCode;

			hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
			this.Invoke(hideElements);
			this.codeBox.Left += 30;
			this.codeBox.Width -= 30;
			this.codeBox.MaxLength = maxLenTemp;
		}
		
		// should be actually called only from legacy RFP-host-managed mode
		private void term_ManualAuthorization(String MerchantID, String PAN,
		                                      String Amount, String PhoneNumber,
		                                      ref String AuthorizationCode)
		{
			if (statusLabel.InvokeRequired)
			{
				try
				{
					setStatusLabelCallback d = new setStatusLabelCallback(setStatusLabel);
					this.BeginInvoke(d, new object[] { m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_CALL", "Soittovarmennus") });
				}
				catch (Exception e)
				{
					OnErrors("term_ManualAuthorization", e.Message);
				}
			}
			else
				setStatusLabel(m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_CALL", "Soittovarmennus"));
			
			string phoneNumberCaption = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_CALL_NUMBER", "Soita numeroon") + "                    ";
			string merchantIDCaption = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_MERCHANT_ID", "Anna liiketunnus") + "                    ";
			string cardNumberCaption = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_CARD_NBR", "Anna kortin nro") + "                    ";
			string amountCaption = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_AMOUNT", "Anna maksusumma") + "                    ";
			string authorizationCodeCaption = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "MANUAL_AUTH_CODE", "Anna saatu varmennustunnus") + "                    ";

			// Each caption is padded with 20 spaces and cut to exactly 20 characters, so the
			// values that follow start in one column in the monospaced notificationLabel font.
			// Longer translations are truncated.
			phoneNumberCaption = phoneNumberCaption.Substring(0, 20);
			merchantIDCaption = merchantIDCaption.Substring(0, 20);
			cardNumberCaption = cardNumberCaption.Substring(0, 20);
			amountCaption = amountCaption.Substring(0, 20);
			authorizationCodeCaption = authorizationCodeCaption.Substring(0, 20);

			ManualAuthorizationCallback manualHandler = new ManualAuthorizationCallback(ManualAuthorizationCallbackFunction);
			this.Invoke(manualHandler);

			setNotificationLabelCallback delegater = new setNotificationLabelCallback(setNotificationLabel);
			this.Invoke(delegater, new object[] { phoneNumberCaption + PhoneNumber + "\n" + 
			                              	merchantIDCaption + MerchantID + "\n" + 
			                              	cardNumberCaption + PAN + "\n" + 
			                              	amountCaption + Amount + "\n\n" + 
			                              	authorizationCodeCaption });

			waitForInput();

			ManualAuthorizationDoneCallback manualDoneHandler = new ManualAuthorizationDoneCallback(ManualAuthorizationDoneCallbackFunction);
			this.Invoke(manualDoneHandler);
			AuthorizationCode = this.m_AuthorizationCode ?? ""; // could be null -> if null, mustn't call Length
			// The code is limited to 6 characters, the same as codeBox's default MaxLength.
			if (AuthorizationCode.Length > 6)
				AuthorizationCode = AuthorizationCode.Substring(0, 6);

			hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
			this.Invoke(hideElements);
		}

		private void CheckIdentityCallbackFunction()
		{
			pnlYesNo.Visible = true;
			this.noButton.Visible = true;
			this.btnKeyb.Visible = true;
			this.noButton.Text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "Button.OK", "OK");
			Application.DoEvents();
			this.noButton.Focus();
		}

		private void SetReaderButtons(bool enable)
		{
			this.btnCancel.Visible = enable;
			this.radioButtonHybrid.Enabled = enable;
			this.radioButtonManual.Enabled = enable;
			this.pnlInputType.Visible = enable;
			Application.DoEvents();
		}
		
		private void term_CheckIdentity()
		{
			// In RFP mode the identity check is skipped and the callback returns at once. In the
			// other mode only an OK button (noButton) is shown, so the answer is not used.
			if ( ! m_RFP)
			{
				CheckIdentityCallback checkIdentity = new CheckIdentityCallback(CheckIdentityCallbackFunction);
				this.Invoke(checkIdentity);
				setNotificationLabelCallback setNotification = new setNotificationLabelCallback(setNotificationLabel);
				string text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "IdentityCheckRequest", "Tarkista henkilöllisyys!");
				this.Invoke(setNotification, new object[] { text });
				
				waitForInput();
				hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
				this.Invoke(hideElements);
			}
		}
		
		private void term_TransactionStateChanged(int TransactionType, int Sum, String ArchiveID, int Result,
		                                          int InputType, String TVR, String TSI, Byte State,
		                                          string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode,
		                                          string TransactionSyncID)
		{
			try
			{
				m_State = State;
				// Any state other than 0xF0 and 0x80 clears m_Cancelled, which ends a running
				// CancelTransaction wait loop.
				if (State != (byte)Terminal.TransactionState.TransactionInterrupted && State != (byte)Terminal.TransactionState.Completed)
					m_Cancelled = false;
				
				// 0x00 (waiting for a card or card number) and 0xF1 (fallback) are the only states
				// where the reader-mode choice, cancel button and control box are available.
				// btnCancel_Click and Esc also act only in these two states.
				if (State == (byte)Terminal.TransactionState.InsertCard || State == (byte)Terminal.TransactionState.FallbackToMagStripe)
				{
					if (this.radioButtonHybrid.InvokeRequired)
					{
						SetReaderButtonsCallback d = new SetReaderButtonsCallback(SetReaderButtons);
						// BeginInvoke queues the UI update, so the terminal callback returns
						// without waiting for the UI thread.
						this.BeginInvoke(d, new object[] { true });

						SetControlBoxCallback f = new SetControlBoxCallback(SetControlBox);
						this.BeginInvoke(f, new object[] { true });
					}
					else
					{
						SetReaderButtons(true);
						this.ControlBox = true;
					}
				}
				else
				{
					if (this.radioButtonHybrid.InvokeRequired)
					{
						SetReaderButtonsCallback d = new SetReaderButtonsCallback(SetReaderButtons);
						this.BeginInvoke(d, new object[] { false });

						SetControlBoxCallback f = new SetControlBoxCallback(SetControlBox);
						this.BeginInvoke(f, new object[] { false });
					}
					else
					{
						SetReaderButtons(false);
						this.ControlBox = false;
					}
				}

				if (statusBox.InvokeRequired)
				{
					addStatusBoxTextCallback d = new addStatusBoxTextCallback(addStatusBoxText);
					this.BeginInvoke(d, new object[] { "State changed " + GetStateText(State) });
				}
				else
					addStatusBoxText("State changed " + GetStateText(State));

				if (statusLabel.InvokeRequired)
				{
					setStatusLabelCallback setStatusLabel = new setStatusLabelCallback(this.setStatusLabel);
					this.BeginInvoke(setStatusLabel, new object[] { GetStateText(State) });
				}
				else
					setStatusLabel(GetStateText(State));
			}
			catch (Exception e)
			{
				OnErrors("term_TransactionStateChanged", e.Message);
			}
		}
		
		private void term_RefundRequest(ref bool RefundAccepted, ref bool FullRefund)  
		{
			SetYesNoButtonsCallback setYesNo = new SetYesNoButtonsCallback(SetYesNoButtons);
			this.Invoke(setYesNo);
			setNotificationLabelCallback setNotification = new setNotificationLabelCallback(setNotificationLabel);
			string text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "ArchiveIDNotFoundAcceptAnywway", "Tapahtumaa ei löytynyt arkistoviitteellä. \n Sallitaanko hyvitys siitä huolimatta?");
			this.Invoke(setNotification, new object[] { text });
			
			waitForInput();
			// FullRefund is asked only after the operator allows the refund. On No, FullRefund
			// keeps the caller's value.
			if (m_Result) // YES - accept refund anyway
			{
				RefundAccepted = true;
				setNotification = new setNotificationLabelCallback(setNotificationLabel);
				text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "IsAmountSameAsOriginal", "Onko hyvitys sama kuin alkuperäinen summa?");
				this.Invoke(setNotification, new object[] { text });
				
				waitForInput();
				if (m_Result)
					FullRefund = true;
				else
					FullRefund = false;
			}
			else // NO - decline refund
			{
				RefundAccepted = false;
			}
			hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
			this.Invoke(hideElements);
		}

		private void term_BypassPINRequest(ref bool BypassAccepted)
		{ 
			SetYesNoButtonsCallback setYesNo = new SetYesNoButtonsCallback(SetYesNoButtons);
			this.Invoke(setYesNo);
			setNotificationLabelCallback setNotification = new setNotificationLabelCallback(setNotificationLabel);
			string text = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "BypassPINConfirmation", "Sallitaanko PIN ohitus?");
			this.Invoke(setNotification, new object[] { text });

			waitForInput();
			if (m_Result)
				BypassAccepted = true;
			else
				BypassAccepted = false;

			hideElementsCallback hideElements = new hideElementsCallback(this.hideElements);
			this.Invoke(hideElements);
		}

		
		/// <summary>
		/// This blocks until yesButton_Click, noButton_Click or Enter in codeBox clears the flag.
		/// It pumps messages every 100 ms so those clicks can be handled, and it has no timeout.
		/// Every prompt shares m_Result, so the answer is only meaningful right after this returns.
		/// </summary>
		private void waitForInput()
		{
			m_WaitForInput = true;
			while (m_WaitForInput)
			{
				Application.DoEvents();
				Thread.Sleep(100);
			}
		}

		private void StartComparing()
		{
		}

		
		private void term_PrintTransactionReceipt(int ReceiptType, string ReceiptData)
		{
			if (statusBox.InvokeRequired)
			{
				addStatusBoxTextCallback d = new addStatusBoxTextCallback(this.addStatusBoxText);
				this.Invoke(d, new object[] { ReceiptData });
			}
			else
				addStatusBoxText(ReceiptData);
			
			Finished = true;
			Application.DoEvents();
			
			// Only receipt type 1 releases the RFP wait in CloseWindow; other receipts just go to
			// the log.
			if (m_RFP)
				if (ReceiptType == 1)
					m_GotCustomerReceipt = true;
		}

		private void term_TransactionFinished(Byte StatusCode, Int32 Result, string TransactionReceiverAN)
		{
			// This is set first because OnFormClosing refuses every close while it is false. The
			// Close() that CloseWindow schedules later depends on it.
			m_EndOfTransaction = true;
			m_TransactionResult = StatusCode;

			string TransactionDeclinedReason = "";
			
			if (Result == 0)
				TransactionDeclinedReason = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "TRANSACTION_ACCEPTED", "Tapahtuma hyväksytty");
			else
			{
				TransactionDeclinedReason = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "TRANSACTION_DECLINED", "Kortti ei kelpaa");
				// The local failure codes are appended to the table taken from the terminal, so
				// the listing below holds both.
				Hashtable FailureInfoTable = this.term.FailureReasonInfo;
				foreach (DictionaryEntry de in m_FailureReason)
				{
					FailureInfoTable.Add(FailureInfoTable.Count, de.Value);
				}
				
				if (FailureInfoTable.Count > 0)
				{
					bool foundAuthorizationDecline = false;
					bool foundCancelledTransactionReason = false;
					bool foundNoOnlineConnection = false;

					// Every failure code is sorted into three groups, and the heading picked below
					// uses the highest group found. In order, these are: cancellation, terminal
					// down or communication error; no connection to the authorization server; and
					// any code from 1 to 999, which is taken as an authorization response. Codes
					// in none of the groups keep the generic declined text.
					foreach (DictionaryEntry d in FailureInfoTable)
					{
						if ((int)d.Value == (int)Terminal.FailureCodes.EMVLUMO_TRANSACTION_CANCELLED
						    || (int)d.Value == (int)Terminal.FailureCodes.EMVLUMO_TERMINAL_STATE_DOWN
						    || (int)d.Value == (int)Terminal.FailureCodes.EMVLUMO_COMMUNICATION_ERROR)
							foundCancelledTransactionReason = true;
						else if ((int)d.Value == (int)Terminal.FailureCodes.EMVLUMO_COULD_NOT_CONNECT_TO_AUTHORIZATION_SERVER)
							foundNoOnlineConnection = true;
						else if ((int)d.Value > 0 && (int)d.Value < 1000)
							foundAuthorizationDecline = true;
					}
					
					// check highest priorities
					if (foundCancelledTransactionReason)
						TransactionDeclinedReason = m_Lang.GetTranslation(m_LangID, "TransactionDialog",
						                                                  "TRANSACTION_STATE_INTERRUPTED", "Tapahtuma keskeytetty");
					else if (foundNoOnlineConnection)
						TransactionDeclinedReason = m_Lang.GetTranslation(m_LangID, "TransactionDialog",
						                                                  "AUTHORIZATION_NO_ONLINE_CONNECTION", "Ei yhteyttä varmennuspalveluun");
					else if (foundAuthorizationDecline)
						TransactionDeclinedReason = m_Lang.GetTranslation(m_LangID, "TransactionDialog",
						                                                  "COMMON_AUTHORIZATION_DECLINE", "Ei myyntilupaa");

					TransactionDeclinedReason += "\r\n";
					foreach (DictionaryEntry d in FailureInfoTable)
					{
						int ResponseNumber = (int)d.Value;
						string ResponseCodeMatch = "";

						if (Enum.IsDefined(typeof(Terminal.FailureCodes), System.Convert.ToInt32(d.Value)))
							ResponseCodeMatch = ((Terminal.FailureCodes)(Enum.Parse(typeof(Terminal.FailureCodes), d.Value.ToString(), true))) + "\r\n";
						else
							ResponseCodeMatch = "Virhe " + ResponseNumber + "\r\n";

						string responseTranslationId = "";
						
						// Codes 1 to 999 are looked up as authorization responses. For example, 51
						// uses translation id "AUTHORIZATION_RESPONSE_51" with "Varmennus vastaus
						// 51" as the fallback. Defined failure codes use their enum name, and
						// anything else falls back to "Virhe" and the number.
						if (ResponseNumber > 0 && ResponseNumber < 1000)
						{
							responseTranslationId = "AUTHORIZATION_RESPONSE_" + ResponseNumber;
							ResponseCodeMatch = "Varmennus vastaus " + ResponseNumber;
						}
						else if (Enum.IsDefined(typeof(Terminal.FailureCodes), System.Convert.ToInt32(d.Value)))
						{
							responseTranslationId = ((Terminal.FailureCodes)(Enum.Parse(typeof(Terminal.FailureCodes), d.Value.ToString(), true))) + "\r\n";
							ResponseCodeMatch = responseTranslationId;
						}
						else
						{
							responseTranslationId = ResponseNumber.ToString();
							ResponseCodeMatch = "Virhe " + responseTranslationId;
						}

						if (m_Lang != null)
							TransactionDeclinedReason += m_Lang.GetTranslation(m_LangID.ToLower(), "TransactionDialog", responseTranslationId, ResponseCodeMatch) + "\r\n";
						else
							TransactionDeclinedReason += ResponseCodeMatch;
					}
				}
			}
			
			if (statusBox.InvokeRequired)
			{
				try
				{
					addStatusBoxTextCallback d = new addStatusBoxTextCallback(this.addStatusBoxText);
					// The status code is written in hex, so 0xff shows as "ff".
					this.BeginInvoke(d, new object[] { "Transaction finished with status " + System.Convert.ToString(StatusCode, 16) + " and result " + Result + " and SettlementID: " + TransactionReceiverAN });
					setStatusLabelCallback statd = new setStatusLabelCallback(setStatusLabel);
					this.BeginInvoke(statd, new object[] { TransactionDeclinedReason });
				}
				catch (Exception e)
				{
					OnErrors("term_TransactionFinished", e.Message);
				}
				
				// A reader-mode switch cancels the running payment on purpose, and that cancel
				// ends here too. This flag makes the dialog swallow that one finish and stay open
				// for the payment that changeReaderMode restarts. It is cleared first so the next
				// finish closes the dialog as normal. The status texts above are still updated
				// before returning.
				if (m_ChangedReaderMode)
				{
					m_ChangedReaderMode = false;
					return;
				}
				
				// Only Result 1 counts as declined here; any other value sets Accepted.
				if (Result == 1)
				{
					addStatusBoxTextCallback d = new addStatusBoxTextCallback(addStatusBoxText);
					this.BeginInvoke(d, new object[] {  "DECLINED" });
					Finished = true;
					Accepted = false;
				}
				else
				{
					addStatusBoxTextCallback d = new addStatusBoxTextCallback(addStatusBoxText);
					this.BeginInvoke(d, new object[] {  "ACCEPTED" });
					Finished = true;
					Accepted = true;
				}
				CloseWindowCallback d2 = new CloseWindowCallback(CloseWindow);
				if (this.InvokeRequired)
					this.BeginInvoke(d2, new object[] {});
				else
					CloseWindow();
			}
			else
			{
				addStatusBoxText("Transaction finished with status (direct) " + System.Convert.ToString(StatusCode, 16) 
				                 + " and result " + Result + " and SettlementID: " + TransactionReceiverAN);
				setStatusLabel(TransactionDeclinedReason);
				
				// This is the same reader-mode guard as in the invoked branch. The finish caused
				// by changeReaderMode's cancel only updates the texts and leaves the dialog open.
				if (m_ChangedReaderMode)
				{
					m_ChangedReaderMode = false;
					return;
				}
				
				if (Result == 1)
				{
					addStatusBoxText("DECLINED");
					Finished = true;
					Accepted = false;
				}
				else
				{
					addStatusBoxText("ACCEPTED");
					Finished = true;
					Accepted = true;
				}
				
				CloseWindowCallback d = new CloseWindowCallback(CloseWindow);
				if (this.InvokeRequired)
					this.BeginInvoke(d, new object[] {});
				else
					CloseWindow();
			}
		}

		private void yesButton_Click(object sender, System.EventArgs e)
		{
			m_Result = true;
			m_WaitForInput = false;
		}

		private void noButton_Click(object sender, System.EventArgs e)
		{
			m_Result = false;
			m_WaitForInput = false;
		}
		#endregion

		private void TransactionDialog_Shown(object sender, System.EventArgs e)
		{
			m_EndOfTransaction = false;
			InitPaymentEvents();

			m_Action = new Thread(new ThreadStart(Pay));
			m_Action.IsBackground = true;
			m_Action.Start();
		}

		private void btnStatus_Click(object sender, System.EventArgs e)
		{
			setInfoMode(true);
		}

		/// <summary>
		/// ShowStatus true shows statusLabel and false shows the log box. The bold button marks the
		/// view currently shown.
		/// </summary>
		private void setInfoMode(bool ShowStatus)
		{
			Font fontBtnEnabled = new Font(btnLog.Font.Name, btnLog.Font.Size, FontStyle.Regular);
			Font fontBtnDisabled = new Font(btnLog.Font.Name, btnLog.Font.Size, FontStyle.Bold);
			
			if ( ! ShowStatus)
			{
				btnLog.Font = fontBtnDisabled;
				btnStatus.Font = fontBtnEnabled;
			}
			else
			{
				btnLog.Font = fontBtnEnabled;
				btnStatus.Font = fontBtnDisabled;
			}
			statusBox.Visible = ! ShowStatus;
			statusLabel.Visible = ShowStatus;
		}
		
		private void btnLog_Click(object sender, System.EventArgs e)
		{
			setInfoMode(false);
		}

		private void radioButtonManual_CheckedChanged(object sender, System.EventArgs e)
		{
			// Only the manual button has a CheckedChanged handler. The two radio buttons share a
			// panel, so choosing hybrid unchecks manual and lands here too.
			if (this.radioButtonManual.Checked)
				changeReaderMode(Terminal.ReaderMode.READERMODE_MANUAL);
			else
				changeReaderMode(Terminal.ReaderMode.READERMODE_EMV_LUMO_HYBRID);
		}

		private void changeReaderMode(Terminal.ReaderMode readerMode)
		{
			btnCancel.Enabled = false;
			// This must be set before CancelTransaction so the finish callback caused by this
			// cancel is ignored instead of closing the dialog. The buttons stay disabled while the
			// cancel waits, because DoEvents would otherwise let the operator start another switch
			// or cancel in the middle.
			m_ChangedReaderMode = true;
			radioButtonHybrid.Enabled = false;
			radioButtonManual.Enabled = false;
			Application.DoEvents();
			CancelTransaction();
			btnCancel.Enabled = true;
			radioButtonHybrid.Enabled = true;
			radioButtonManual.Enabled = true;
			switch (readerMode)
			{
				case Terminal.ReaderMode.READERMODE_EMV_LUMO_HYBRID:
					m_ManualInput = false;
					break;
				case Terminal.ReaderMode.READERMODE_MANUAL:
					m_ManualInput = true;
					break;
			}
			RestartPayment();
		}

		private bool CancelTransaction()
		{
			bool Cancelling = term.CancelTransaction();

			// Wait until the cancellation is confirmed or the timeout passes
			m_Cancelled = true;
			DateTime OutOfTime = DateTime.Now.AddMilliseconds(CANCELTIMEOUT);
			// The wait ends on the first of three things: state 0xF0 arrives, any state other than
			// 0xF0 or 0x80 arrives (term_TransactionStateChanged then clears m_Cancelled), or
			// CANCELTIMEOUT (10 s) passes. The returned value is only what term.CancelTransaction
			// reported, not which of these happened.
			while (m_Cancelled && OutOfTime > DateTime.Now)
			{
				Application.DoEvents();
				Thread.Sleep(100);
				if (m_State == (int)Terminal.TransactionState.TransactionInterrupted)
					break;
			}

			return Cancelling;
		}

		protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
		{
			// Until a result has arrived, any close request is refused and turned into a cancel
			// request. The dialog closes only after term_TransactionFinished.
			if ( ! m_EndOfTransaction)
			{
				this.btnCancel_Click(null, e);
				e.Cancel = true;
			}
			base.OnFormClosing(e);
		}

		private void TransactionDialog_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			if ( ! m_CloseWindowStarted)
			{
				e.Cancel = true;
				return;
			}

		    if (Finished)
		        e.Cancel = false;
		    else
		        e.Cancel = true;

			if ( ! Finished)
			{
				string cancelling = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "FormCancellingTransaction", "Keskeytetään tapahtumaa!");
				if (statusBox.InvokeRequired)
				{
					addStatusBoxTextCallback d1 = new addStatusBoxTextCallback(this.addStatusBoxText);
					this.Invoke(d1, new object[] { cancelling + " /" + term.State.ToString() });
				}
				else
					addStatusBoxText(cancelling + " /" + term.State.ToString());

				if (statusLabel.InvokeRequired)
				{
					addStatusBoxTextCallback d2 = new addStatusBoxTextCallback(this.setStatusLabel);
					this.Invoke(d2, new object[] { cancelling });
				}
				else
					setStatusLabel(cancelling);
			}

			if (term.State == (int)Terminal.TransactionState.InsertCard || term.State == (int)Terminal.TransactionState.FallbackToMagStripe)
			{
				CancelTransaction();
				if ( ! m_Cancelled)
					e.Cancel = true; 
			}

			if ( ! e.Cancel && ! Finished)
			{
				// If form is to be closed, clean up the terminals memory before closing
				Application.DoEvents();
				CancelTransaction();
				Application.DoEvents();
			}
		}

		private void codeBox_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Enter ends waitForInput only when the trimmed text is not empty.
			if (e.KeyCode == Keys.Return && this.codeBox.Text.Trim() != "")
				m_WaitForInput = false;
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Cancelling from the dialog acts only while waiting for a card (0x00) or in fallback
			// (0xF1); later states ignore the button.
			if (term.State == (int)Terminal.TransactionState.InsertCard || term.State == (int)Terminal.TransactionState.FallbackToMagStripe)
			{
				// m_EscPressed is shared with the Esc key handler, so Esc and this button together
				// send at most one cancel.
				if ( ! m_EscPressed)
				{
					m_EscPressed = true;
					string cancelling = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "FormCancellingTransaction", "Keskeytetään tapahtumaa!");
					if (statusBox.InvokeRequired)
					{
						addStatusBoxTextCallback d1 = new addStatusBoxTextCallback(this.addStatusBoxText);
						this.Invoke(d1, new object[] { cancelling + " /" + term.State.ToString() });
					}
					else
						addStatusBoxText(cancelling + " /" + term.State.ToString());

					if (statusLabel.InvokeRequired)
					{
						addStatusBoxTextCallback d2 = new addStatusBoxTextCallback(this.setStatusLabel);
						this.Invoke(d2, new object[] { cancelling });
					}
					else
						setStatusLabel(cancelling);

					CancelTransaction();
				}
			}
		}
		
		private System.Object escLock = new System.Object();
		
		private void TransactionDialog_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			lock(escLock)
			{
				if (e.KeyCode == Keys.Escape)
				{
					// This follows the same rule as btnCancel_Click: only states 0x00 and 0xF1,
					// and only the first Esc or cancel press.
					if (term.State == (int)Terminal.TransactionState.InsertCard || term.State == (int)Terminal.TransactionState.FallbackToMagStripe)
					{
						if ( ! m_EscPressed)
						{
							m_EscPressed = true;
							string cancelling = m_Lang.GetTranslation(m_LangID, "TransactionDialog", "FormCancellingTransaction", "Keskeytetään tapahtumaa!");
							if (statusBox.InvokeRequired)
							{
								addStatusBoxTextCallback d1 = new addStatusBoxTextCallback(this.addStatusBoxText);
								this.Invoke(d1, new object[] { cancelling + " /" + term.State.ToString() });
							}
							else
								addStatusBoxText(cancelling + " /" + term.State.ToString());

							if (statusLabel.InvokeRequired)
							{
								addStatusBoxTextCallback d2 = new addStatusBoxTextCallback(this.setStatusLabel);
								this.Invoke(d2, new object[] { cancelling });
							}
							else
								setStatusLabel(cancelling);

							CancelTransaction();
						}
					}
				}
			}
		}

		private void btn1_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn2_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn3_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn4_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn5_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn6_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn7_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn8_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn9_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btn0_Click(object sender, EventArgs e)
		{
			addCodeBoxText(((Button)sender).Tag.ToString());
		}

		private void btnClear_Click(object sender, EventArgs e)
		{
			// This removes the last character and ignores an empty box.
			if (codeBox.Text.Length > 0) this.codeBox.Text = this.codeBox.Text.Substring(0, this.codeBox.Text.Length - 1);
		}

		private void addCodeBoxText(string value)
		{
			this.codeBox.Text += value;
		}

		private void ToggleVirtualKeyboard()
		{
			if (pnlAmount.Visible)
			{
				pnlAmount.Visible = false;
				pnlStatus.Size = new System.Drawing.Size(m_StatusPanelOrigWidth, pnlStatus.Height);
				notificationLabel.Size = new System.Drawing.Size(statusLabel.Width, notificationLabel.Height);
				notificationLabel.Font = new System.Drawing.Font(notificationLabel.Font.Name, notificationLabel.Font.Size + 2, notificationLabel.Font.Style);
			}
			else
			{
				// The panel width is saved only when the keypad opens and restored when it closes.
				// The font shrinks and grows by 2 points, so calls must alternate to keep sizes
				// stable. For example, pnlStatus is 447 − 147 = 300 px wide while the keypad is
				// open.
				m_StatusPanelOrigWidth = pnlStatus.Width;
				pnlAmount.Visible = true;
				pnlStatus.Size = new System.Drawing.Size(m_StatusPanelOrigWidth - pnlAmount.Width, pnlStatus.Height);
				// With designer sizes this gives 433 − 147 + 7 = 293 px.
				notificationLabel.Size = new System.Drawing.Size(notificationLabel.Width - pnlAmount.Width + 7, notificationLabel.Height);
				notificationLabel.Font = new System.Drawing.Font(notificationLabel.Font.Name, notificationLabel.Font.Size - 2, notificationLabel.Font.Style);
			}
		}

		private void btnKeyb_Click(object sender, EventArgs e)
		{
			ToggleVirtualKeyboard();
		}
	}
}
