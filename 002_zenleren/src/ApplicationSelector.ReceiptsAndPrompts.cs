/*
 * Builds the merchant and cardholder receipts, drives the terminal's display prompts, polls the
 * keypad and the chip and magnetic-stripe readers, and handles abort requests, logging and lookup
 * of a transaction to cancel. The polling loops share two flags: transactionAborted, which ends
 * every wait loop here, and isAbortRequested, which RequestAbort sets and ReadKeyWithTimeout and
 * ListenForKeys check. Progress goes out by setting transactionState and raising
 * OnTransactionState, which WaitForTransactionEnd watches from another thread. StartTransaction
 * clears the per-transaction flags before it runs either the batch upload or RunTransaction
 * followed by WriteLog.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using fi.zenleren.EMVLumoCore;
using static fi.zenleren.EMVLumoCore.Terminal;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

internal sealed partial class ApplicationSelector
{
	/// <summary>
	/// Builds two 40-column receipt texts and hands each to OnTransactionReceipt: first the
	/// merchant copy, with texts localized through LocalizeMessage(true, …), then the cardholder
	/// copy through LocalizeMessage(false, …). Both copies share the same date string and
	/// entry-mode caption choice. Only the merchant copy carries the signature and identification
	/// blocks.
	/// </summary>
	private void PrintReceipt()
	{
		string receipt = string.Empty;
		string extraReceipt = string.Empty;
		string datetime = string.Empty;
		string sHeaderText = string.Empty;
		string receiptBody = string.Empty;
		string strPan = string.Empty;
		// Labels are padded with PadRight(maxWidth), which only pads labels shorter than 8
		// characters; a longer label such as "Kortti nro:" is followed directly by its value with
		// no gap.
		int maxWidth = 8;

		transactionState = TransactionState.PrintingReceipts;
		OnTransactionState();
		// Fills the merchant header and body through the ref arguments; both are cleared and
		// rebuilt for the cardholder copy further down.
		BuildReceiptLines(true, maxWidth, ref sHeaderText, ref receiptBody);
		string transactionTypeText = string.Empty;
		string cardholderTransactionTypeText = string.Empty;
		// Two entry-mode values select localized receipt captions; any other entry mode is printed
		// as the caption unchanged on both copies.
		if (transaction.GetEntryMode() == StringResolver.Get(1586954931))
		{
			transactionTypeText = LocalizeMessage(true, "acquirer_receipt", "Asiakaskuitti");
			cardholderTransactionTypeText = LocalizeMessage(false, "acquirer_receipt", "Asiakaskuitti");
		}
		else if (transaction.GetEntryMode() == StringResolver.Get(1586954881))
		{
			transactionTypeText = LocalizeMessage(true, "cardholder_receipt", "Kauppiaskuitti");
			cardholderTransactionTypeText = LocalizeMessage(false, "cardholder_receipt", "Kauppiaskuitti");
		}
		else
		{
			transactionTypeText = transaction.GetEntryMode();
			cardholderTransactionTypeText = transaction.GetEntryMode();
		}
		// ToString("00") already pads to two digits, so PadLeft changes nothing. The year takes
		// its first two digits from the clock and the last two from GetTransactionDate()[0].
		datetime = transaction.GetTransactionDate()[2].ToString("00").PadLeft(2, '0') + "/" + transaction.GetTransactionDate()[1].ToString("00").PadLeft(2, '0') + "/";
		DateTime now = DateTime.Now;
		datetime = datetime + now.Year.ToString().Substring(0, 2) + transaction.GetTransactionDate()[0].ToString("00").PadLeft(2, '0');
		// Time is elements 0, 1 and 2 of GetTransactionTime, each two digits, joined by colons
		// after a space.
		datetime = datetime + " " + transaction.GetTransactionTime()[0].ToString("00").PadLeft(2, '0') + ":" + transaction.GetTransactionTime()[1].ToString("00").PadLeft(2, '0') + ":" + transaction.GetTransactionTime()[2].ToString("00").PadLeft(2, '0');
		// Centers each merchant text line in 40 spaces by inserting it at 20 minus half its
		// trimmed length. For a 7-character name, 7/2 = 3, so it starts at column 17 and ends at
		// column 23.
		if (isChipEnabled)
		{
			StringBuilder stringBuilder = new StringBuilder("".PadLeft(40, ' '), 40);
			stringBuilder.Insert(20 - configuration.MerchantName.Trim().Length / 2, configuration.MerchantName.Trim());
			stringBuilder.Remove(40, stringBuilder.Length - 40);
			receipt = receipt + stringBuilder + "\r\n";
			stringBuilder = new StringBuilder("".PadLeft(40, ' '), 40);
			stringBuilder.Insert(20 - configuration.MerchantAddress.Trim().Length / 2, configuration.MerchantAddress.Trim());
			stringBuilder.Remove(40, stringBuilder.Length - 40);
			receipt = receipt + stringBuilder + "\r\n";
			stringBuilder = new StringBuilder("".PadLeft(40, ' '), 40);
			stringBuilder.Insert(20 - configuration.MerchantCity.Trim().Length / 2, configuration.MerchantCity.Trim());
			stringBuilder.Remove(40, stringBuilder.Length - 40);
			receipt = receipt + stringBuilder + "\r\n";
		}
		receipt += "\r\n";
		receipt = receipt + sHeaderText + "\r\n";
		receipt = receipt + (LocalizeMessage(true, "app_id", "Sovellusversio") + ":").PadRight(maxWidth) + transaction.GetAppIdAndVersion() + "\r\n";
		receipt = receipt + (LocalizeMessage(true, "transaction_type", "Maksutapa") + ":").PadRight(maxWidth) + transactionTypeText + "\r\n";
		if (transaction.GetAid() != string.Empty)
		{
			receipt = receipt + (LocalizeMessage(true, "registration", "Rekisteri") + ":").PadRight(maxWidth) + transaction.GetAid() + "\r\n";
		}
		strPan = string.Empty;
		strPan = (LocalizeMessage(true, "pan", "Kortti nro") + ":").PadRight(maxWidth) + transaction.GetPan(false);
		formattedAmount = transaction.GetPan(false);
		// Pushes the card brand to end at column 40. With a 30-character label and PAN, it is padded to 10
		// characters.
		strPan += transaction.GetCardBrand().PadLeft(40 - strPan.Length);
		receipt = receipt + strPan + "\r\n";
		receipt = receipt + (LocalizeMessage(true, "app_name", "Sovellus") + ":").PadRight(maxWidth) + sessionId + "\r\n";
		// TVR, TSI and CVM results are printed only for chip transactions, and never for refunds
		// or cancellations.
		if (transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Chip && transactionType != TransactionTypes.Refund_Cancel)
		{
			receipt = receipt + (LocalizeMessage(true, "card_issuer_country", "card_issuer_country") + ":").PadRight(maxWidth) + transaction.GetTvr() + " " + LocalizeMessage(true, StringResolver.Get(1586955195), StringResolver.Get(1586955195)) + "|" + transaction.GetTsi() + " " + LocalizeMessage(true, StringResolver.Get(1586959113), StringResolver.Get(1586959113)) + "|" + transaction.GetCvmResults() + "\r\n";
		}
		receipt = receipt + (LocalizeMessage(true, "merchant_id", "Kauppiastunnus") + ":").PadRight(maxWidth) + configuration.MerchantID + " " + LocalizeMessage(true, "terminal_id", "Pääteyksikkö - tunniste") + "|" + configuration.POS_ID + " " + LocalizeMessage(true, "terminal_mcc", "Luokittelu") + "|" + configuration.MerchantCategoryCode + "\r\n";
		// The approval line is skipped when the code is empty or the literal "NOT AVAILABLE"; an
		// offline card action adds " (OFFLINE)" after the code.
		if (transaction.GetApprovalCode() != string.Empty && transaction.GetApprovalCode() != "NOT AVAILABLE")
		{
			receipt = receipt + (LocalizeMessage(true, "transaction_appCrypt", "AppCrypt") + ":").PadRight(maxWidth) + transaction.GetApprovalCode();
			if (transaction.GetCardAction() == TransactionData.CardAction.Offline)
			{
				receipt += " (OFFLINE)";
			}
			receipt += "\r\n";
		}
		receipt = receipt + "".PadLeft(40, '-') + "\r\n";
		receipt = receipt + receiptBody + "\r\n";
		receipt = receipt + "".PadLeft(40, '-') + "\r\n";
		// Set only when the verification action needs a signature (Signature or PinAndSignature);
		// later it decides whether OnCheckSignature is raised.
		hasErrorBanner = false;
		if (transaction.GetVerificationAction() == TransactionData.TerminalMode.Signature || transaction.GetVerificationAction() == TransactionData.TerminalMode.PinAndSignature)
		{
			hasErrorBanner = true;
			receipt += "\r\n";
			receipt = receipt + "".PadLeft(40, '_') + "\r\n";
			receipt = receipt + LocalizeMessage(true, "cardholder_agreement", "Asiakas hyväksyy") + "\r\n";
		}
		// The identification block is added only to sales that need identification; the same test
		// later raises OnSignatureNotRequired.
		if (transaction.IsIdentificationRequired() && transactionType == TransactionTypes.Sale)
		{
			receipt += "\r\n";
			receipt = receipt + LocalizeMessage(true, "payee_name", "Kauppias").PadRight(14) + " " + LocalizeMessage(true, "signature", "Allekirjoitus").PadRight(15) + " " + "_based on PayPass reader verification results, signature is not required_".PadRight(9, '_') + "\r\n";
			receipt = receipt + LocalizeMessage(true, "cardholder_reply", "Asiakkaan vastine") + " " + LocalizeMessage(true, "I_agree", "Hyväksyn") + " " + LocalizeMessage(true, StringResolver.Get(1586957644), StringResolver.Get(1586957622)) + " ** **" + "\r\n";
		}
		receipt = receipt + LocalizeMessage(true, "datetime", "Päiväys aika").PadRight(21) + datetime + "\r\n";
		// Both signature events fire after the merchant text is complete but before it is handed
		// out, so handlers see them ahead of the merchant receipt.
		if (hasErrorBanner)
		{
			OnCheckSignature();
		}
		if (transaction.IsIdentificationRequired() && transactionType == TransactionTypes.Sale)
		{
			OnSignatureNotRequired();
		}
		OnTransactionReceipt(ReceiptPart.Merchant, receipt);
		if (isChipEnabled)
		{
			StringBuilder stringBuilder2 = new StringBuilder("".PadLeft(40, ' '), 40);
			stringBuilder2.Insert(20 - configuration.MerchantName.Trim().Length / 2, configuration.MerchantName.Trim());
			stringBuilder2.Remove(40, stringBuilder2.Length - 40);
			extraReceipt = extraReceipt + stringBuilder2 + "\r\n";
			stringBuilder2 = new StringBuilder("".PadLeft(40, ' '), 40);
			stringBuilder2.Insert(20 - configuration.MerchantAddress.Trim().Length / 2, configuration.MerchantAddress.Trim());
			stringBuilder2.Remove(40, stringBuilder2.Length - 40);
			extraReceipt = extraReceipt + stringBuilder2 + "\r\n";
			stringBuilder2 = new StringBuilder("".PadLeft(40, ' '), 40);
			stringBuilder2.Insert(20 - configuration.MerchantCity.Trim().Length / 2, configuration.MerchantCity.Trim());
			stringBuilder2.Remove(40, stringBuilder2.Length - 40);
			extraReceipt = extraReceipt + stringBuilder2 + "\r\n";
		}
		extraReceipt += "\r\n";
		// The header and body still hold merchant texts, so they are emptied before
		// BuildReceiptLines fills them in cardholder form.
		sHeaderText = string.Empty;
		receiptBody = string.Empty;
		BuildReceiptLines(false, maxWidth, ref sHeaderText, ref receiptBody);
		extraReceipt = extraReceipt + sHeaderText + "\r\n";
		extraReceipt = extraReceipt + (LocalizeMessage(false, "app_id", "Sovellusversio") + ":").PadRight(maxWidth) + transaction.GetAppIdAndVersion() + "\r\n";
		extraReceipt = extraReceipt + (LocalizeMessage(false, "transaction_type", "Maksutapa") + ":").PadRight(maxWidth) + cardholderTransactionTypeText + "\r\n";
		if (transaction.GetAid() != string.Empty)
		{
			extraReceipt = extraReceipt + (LocalizeMessage(false, "registration", "Rekisteri") + ":").PadRight(maxWidth) + transaction.GetAid() + "\r\n";
		}
		strPan = string.Empty;
		// The cardholder copy passes true to GetPan where the merchant copy passes false.
		strPan = (LocalizeMessage(false, "pan", "Kortti nro") + ":").PadRight(maxWidth) + transaction.GetPan(true);
		strPan += transaction.GetCardBrand().PadLeft(40 - strPan.Length);
		extraReceipt = extraReceipt + strPan + "\r\n";
		extraReceipt = extraReceipt + (LocalizeMessage(false, "app_name", "Sovellus") + ":").PadRight(maxWidth) + sessionId + "\r\n";
		if (transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Chip && transactionType != TransactionTypes.Refund_Cancel)
		{
			extraReceipt = extraReceipt + (LocalizeMessage(false, "card_issuer_country", "card_issuer_country") + ":").PadRight(maxWidth) + transaction.GetTvr() + " " + LocalizeMessage(false, StringResolver.Get(1586955195), StringResolver.Get(1586955195)) + "|" + transaction.GetTsi() + " " + LocalizeMessage(false, StringResolver.Get(1586959113), StringResolver.Get(1586959113)) + "|" + transaction.GetCvmResults() + "\r\n";
		}
		extraReceipt = extraReceipt + (LocalizeMessage(false, "merchant_id", "Kauppiastunnus") + ":").PadRight(maxWidth) + configuration.MerchantID + " " + LocalizeMessage(false, "terminal_id", "Pääteyksikkö - tunniste") + "|" + configuration.POS_ID + " " + LocalizeMessage(false, "terminal_mcc", "Luokittelu") + "|" + configuration.MerchantCategoryCode + "\r\n";
		if (transaction.GetApprovalCode() != string.Empty && transaction.GetApprovalCode() != "NOT AVAILABLE")
		{
			extraReceipt = extraReceipt + (LocalizeMessage(false, "transaction_appCrypt", "AppCrypt") + ":").PadRight(maxWidth) + transaction.GetApprovalCode();
			if (transaction.GetCardAction() == TransactionData.CardAction.Offline)
			{
				extraReceipt += " (OFFLINE)";
			}
			extraReceipt += "\r\n";
		}
		extraReceipt = extraReceipt + "".PadLeft(40, '-') + "\r\n";
		extraReceipt = extraReceipt + receiptBody + "\r\n";
		extraReceipt = extraReceipt + "".PadLeft(40, '-') + "\r\n";
		// The cardholder copy ends with the date line; it has no signature or identification
		// lines.
		extraReceipt = extraReceipt + LocalizeMessage(false, "datetime", "Päiväys aika").PadRight(21) + datetime + "\r\n";
		OnTransactionReceipt(ReceiptPart.Cardholder, extraReceipt);
	}

	/// <summary>
	/// Looks up text_id in the "emvlumomerchant" section for the given language, with defaultValue
	/// as the fallback, and turns every '|' into the device's next-line control string, so a
	/// translated text can mark its own line breaks.
	/// </summary>
	private string Translate(string LanguageCode, string text_id, string defaultValue)
	{
		string translation = translator.GetTranslation(LanguageCode, "emvlumomerchant", text_id, defaultValue);
		translation = translation.Replace("|", device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine));
		return translation;
	}

	/// <summary>
	/// With a non-empty text, clears the display, shows the text and plays the falling-drop
	/// animation with 96 as its third argument; with an empty text, it only plays the animation,
	/// with 48.
	/// </summary>
	private void ShowMessage(bool merchant, string sHeaderText)
	{
		if (sHeaderText.Length > 0)
		{
			device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay) + sHeaderText);
			device.PlayAnimation(merchant, Itos.ItosAnimations.FallingDrop, 96, 16, true);
		}
		else
		{
			device.PlayAnimation(merchant, Itos.ItosAnimations.FallingDrop, 48, 16, true);
		}
	}

	/// <summary>
	/// Same pattern as ShowMessage, using ANIM_TYPE_4 instead of the falling-drop animation.
	/// </summary>
	private void ShowAlert(bool merchant, string sHeaderText)
	{
		if (sHeaderText.Length > 0)
		{
			device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay) + sHeaderText);
			device.PlayAnimation(merchant, Itos.ItosAnimations.ANIM_TYPE_4, 96, 16, true);
		}
		else
		{
			device.PlayAnimation(merchant, Itos.ItosAnimations.ANIM_TYPE_4, 48, 16, true);
		}
	}

	/// <summary>
	/// Blocks until Enter is pressed or a flag ends the wait. Each ReadKeyWithTimeout call polls
	/// every 150 ms for up to 60 seconds, because a timeout of 0 is replaced by 60.
	/// </summary>
	private void ListenForKeys()
	{
		try
		{
			Itos.ItosKeyCode itosKeyCode = default(Itos.ItosKeyCode);
			do
			{
				// Enter, an abort request or a lost device ends this wait; timeouts return the
				// default key and reading simply resumes.
				itosKeyCode = ReadKeyWithTimeout(150, 0);
			}
			while (itosKeyCode != Itos.ItosKeyCode.KEY_ENTER && !isAbortRequested && !transactionAborted);
		}
		catch (Exception ex)
		{
			// An exception is reported through ReportError and logged at Info level with its stack
			// trace, and then the method returns as if the wait had ended.
			ReportError("ERROR", ex.Message);
			logger.Log(TxtLogger.LogLevel.Info, TxtLogger.LogType.app_log, "Nayttonapin painallus. Virhe " + ex.Message + " " + ex.StackTrace);
		}
	}

	/// <summary>
	/// Polls the keypad every delayTime milliseconds until a key arrives, the timeout in seconds
	/// passes, or an abort is requested. Zero values become 100 ms and 60 s. On success it reports
	/// status 2900 with the key name and returns the key; in every other case it returns the
	/// default key code.
	/// </summary>
	private Itos.ItosKeyCode ReadKeyWithTimeout(int delayTime, int timeout)
	{
		Itos.ItosKeyCode itosKeyCode = default(Itos.ItosKeyCode);
		Itos.ItosStatus itosStatus;
		TimeOuts timeOuts = new TimeOuts();
		if (timeout == 0)
		{
			timeout = 60;
		}
		timeOuts.SetMilliSeconds(timeout * 1000);
		if (delayTime == 0)
		{
			delayTime = 100;
		}
		itosStatus = device.ReadKeyStroke();
		// A communication data error or a closed port sets transactionAborted and stops polling,
		// so callers that loop on the returned key also stop.
		while (itosStatus != Itos.ItosStatus.ITOS_STATUS_SUCCESS && !isAbortRequested)
		{
			if (itosStatus == Itos.ItosStatus.CommDataError || itosStatus == Itos.ItosStatus.CommPortNotOpen)
			{
				transactionAborted = true;
				break;
			}
			Thread.Sleep(delayTime);
			itosStatus = device.ReadKeyStroke();
			// The timeout is checked after the next poll, so a key read on that final poll is
			// still returned.
			if (timeOuts.HasTimedOut())
			{
				break;
			}
		}
		if (itosStatus == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
		{
			itosKeyCode = device.KeyStrokeCode;
			OnStatusUpdate(2900, StringResolver.Get(1586957702) + itosKeyCode.ToString());
		}
		else
		{
			itosKeyCode = default(Itos.ItosKeyCode);
		}
		return itosKeyCode;
	}

	/// <summary>
	/// Waits while a card stays in the chip reader, beeping once a second near the end. A value of
	/// 0 returns at once, and removing the card ends the wait early.
	/// </summary>
	private void WaitForCard()
	{
		if (cardWaitSeconds == 0)
		{
			return;
		}
		// Half of the seconds are spent silent, the other half beeping. For cardWaitSeconds = 10,
		// num = 5: 5 quiet seconds, then beeps as num goes 5, 4, 3, 2, 1, and a break when num
		// reaches 0, about 10 s in all. For an odd value such as 7, num = 3 and the wait is about
		// 6 s.
		int num = cardWaitSeconds / 2;
		TimeOuts timeOuts = new TimeOuts(num * 1000);
		while (device.SCRCheckForCard() == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
		{
			if (timeOuts.HasTimedOut())
			{
				// The post-decrement compares the old value, so the break comes on the timeout
				// after num has reached 0.
				if (num-- <= 0)
				{
					break;
				}
				timeOuts.SetMilliSeconds(1000);
				device.Beep(500, 150, 1);
			}
			Thread.Sleep(100);
		}
	}

	/// <summary>
	/// Shows the card instruction and the formatted amount. With TimerEnabled false, it adds the
	/// cancel hint and returns at once. With TimerEnabled true, it keeps polling keys until Enter,
	/// Cancel or an abort, or until 20 seconds pass.
	/// </summary>
	private void ShowTransactionPrompt(bool TimerEnabled)
	{
		byte decAnimationTimerVal = 105;
		string text = device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay);
		// A duplicate run shows only the merchant-side animation and leaves out the card
		// instruction line; the amount is still displayed.
		if (isDuplicate)
		{
			ShowMessage(false, string.Empty);
		}
		if (!isDuplicate)
		{
			if (transactionType == TransactionTypes.Refund_Cancel)
			{
				// Only a full cancel invites inserting or waving the card; any other refund or
				// cancel decision shows the wave-only text.
				if (transaction.GetDecisionCode() == TransactionData.DecisionCode.FullCancel)
				{
					text += Translate(configuration.DefaultLanguage, "insert_or_wave_card_refund", "Työnnä tai läpivie kortti pääteyksikköön");
				}
				else
				{
					text += Translate(configuration.DefaultLanguage, "wave_card_refund", "Läpivie kortti pääteyksikköön");
				}
			}
			else
			{
				text += Translate(configuration.DefaultLanguage, "insert_or_wave_card_sale", "Työnnä tai läpivie kortti");
			}
			text += device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine);
		}
		text += FormatAmount(Amount);
		text += "|";
		device.DisplayMessage(text);
		// This branch translates the cancel hint with the transaction's language, while the timed
		// branch uses the configured default language.
		if (!TimerEnabled)
		{
			device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + Translate(transaction.GetLanguage(), "cancel_transaction", "Paina keltaista painiketta perumaan tapahtuma"));
			device.PlayAnimation(true, Itos.ItosAnimations.ANIM_DIRECTION_RIGHT_TO_LEFT, decAnimationTimerVal, 1, true);
			return;
		}
		device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + Translate(configuration.DefaultLanguage, "cancel_transaction", "Paina keltaista painiketta perumaan tapahtuma"));
		// Each pass can take about 1.1 s (a read of up to 1 s plus a 100 ms sleep), so with no key
		// pressed the 20-second limit usually ends the loop well before its 40 passes.
		TimeOuts timeOuts = new TimeOuts(20000);
		for (int i = 0; i < 40; i++)
		{
			Itos.ItosKeyCode itosKeyCode = default(Itos.ItosKeyCode);
			itosKeyCode = ReadKeyWithTimeout(10, 1);
			if (itosKeyCode == Itos.ItosKeyCode.KEY_ENTER)
			{
				break;
			}
			if (timeOuts.HasTimedOut())
			{
				break;
			}
			// Cancel marks the transaction aborted, and the next check leaves the loop.
			if (itosKeyCode == Itos.ItosKeyCode.KEY_CANCEL)
			{
				transactionAborted = true;
			}
			if (transactionAborted)
			{
				break;
			}
			Thread.Sleep(100);
		}
	}

	/// <summary>
	/// Does nothing unless TimerEnabled. Otherwise it shows the accept text prefixed with the
	/// character of code 1 and plays the left-to-right animation.
	/// </summary>
	private void ShowCardPrompt(bool TimerEnabled)
	{
		byte decAnimationTimerVal = 105;
		string text = string.Empty;
		if (TimerEnabled)
		{
			text = text + Convert.ToChar(1) + Translate(configuration.DefaultLanguage, "accept_transaction", "Paina sinistä painiketta hyväksyäksesi tapahtuman");
			device.DisplayMessage(text);
			device.PlayAnimation(true, Itos.ItosAnimations.ANIM_DIRECTION_LEFT_TO_RIGHT, decAnimationTimerVal, 1, true);
		}
	}

	/// <summary>
	/// Returns 1 when a chip card powers up, 2 when a stripe is swiped during magnetic-stripe
	/// fallback, and 0 otherwise (cancel, abort, failed initialization or an unexpected status).
	/// Every path ends with the closing animations and the remove-card message.
	/// </summary>
	private int DetectCardInsertion()
	{
		int result = 0;
		Itos.ItosStatus itosStatus = Itos.ItosStatus.ITOS_STATUS_INVALID_STATE;
		byte decAnimationTimerVal = 105;
		bool flag = true;
		// If the chip reader cannot be initialized, flag stays false, the polling loop is skipped
		// and the result is 0. The magnetic reader's first initialization result is ignored.
		if (flag && device.SCRInitialize(true) != Itos.ItosStatus.ITOS_STATUS_SUCCESS)
		{
			flag = false;
		}
		device.MSRInitialize(true);
		// The untimed prompt appears only when no card is already in the chip reader.
		if (flag && GetDisplayDevice().SCRCheckForCard() != Itos.ItosStatus.ITOS_STATUS_SUCCESS)
		{
			ShowTransactionPrompt(false);
		}
		while (flag)
		{
			if (transactionAborted)
			{
				break;
			}
			itosStatus = device.ReadKeyStroke();
			// Cancel records CANCEL_ON_TERMINAL and aborts before the reader is polled again.
			if (itosStatus == Itos.ItosStatus.ITOS_STATUS_SUCCESS && device.KeyStrokeCode == Itos.ItosKeyCode.KEY_CANCEL)
			{
				OnStatusUpdate(1, StringResolver.Get(1586957835) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.CANCEL_ON_TERMINAL);
				transactionAborted = true;
				break;
			}
			itosStatus = device.SCRCheckForCard();
			if (itosStatus == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
			{
				OnStatusUpdate(1504, StringResolver.Get(1586958064));
				// A swipe made before or while the card was inserted is stored as track data
				// before the chip is powered.
				if (device.MSRCheckForCardRead() == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
				{
					transaction.SetTrackData(ReadMagstripeData());
				}
				Thread.Sleep(200);
				itosStatus = device.SCR_ICCPower(true);
				// With isIccDisabled set, a successful power-up is treated as no IC card, which
				// forces the magnetic-stripe fallback.
				if (isIccDisabled)
				{
					itosStatus = Itos.ItosStatus.ITOS_STATUS_NO_IC_CARD;
				}
				if (itosStatus == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
				{
					OnStatusUpdate(1511, StringResolver.Get(1586958022));
					flag = false;
					transaction.SetAgreementSelection(TransactionData.AgreementSelection.Chip);
					result = 1;
					// flag is now false, so continue ends the loop with result 1.
					continue;
				}
				itosStatus = device.PlayAnimation(false, Itos.ItosAnimations.ANIM_DIRECTION_RIGHT_TO_LEFT, decAnimationTimerVal, 1, true);
				itosStatus = device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay));
				OnStatusUpdate(1512, StringResolver.Get(1586957979));
				// Fallback marks the agreement as magnetic stripe and publishes the
				// FallbackToMagStripe state before showing the accept prompt.
				transaction.SetAgreementSelection(TransactionData.AgreementSelection.MagStripe);
				transactionState = TransactionState.FallbackToMagStripe;
				OnTransactionState();
				ShowCardPrompt(true);
				itosStatus = device.MSRInitialize(true);
				// If the magnetic reader fails to reinitialize, status 1513 is reported, the
				// fallback wait is skipped and the outer loop ends with result 0.
				if (itosStatus != Itos.ItosStatus.ITOS_STATUS_SUCCESS)
				{
					flag = false;
					OnStatusUpdate(1513, StringResolver.Get(1586958207));
				}
				int num = 0;
				// The fallback wait ends on a swipe or after three polls with no card in the chip
				// reader, with flag false, so the outer loop ends too. The Cancel key or an abort
				// ends it as well, and the outer loop then stops on transactionAborted.
				while (flag && !transactionAborted)
				{
					Thread.Sleep(500);
					if (device.ReadKeyStroke() == Itos.ItosStatus.ITOS_STATUS_SUCCESS && device.KeyStrokeCode == Itos.ItosKeyCode.KEY_CANCEL)
					{
						OnStatusUpdate(1, StringResolver.Get(1586957835) + Debugging.DebugPrintTrace());
						RecordFailure(FailureCodes.CANCEL_ON_TERMINAL);
						transactionAborted = true;
						break;
					}
					if (device.MSRCheckForCardRead() == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
					{
						result = 2;
						flag = false;
					}
					itosStatus = device.SCRCheckForCard();
					if (itosStatus == Itos.ItosStatus.ITOS_STATUS_NO_IC_CARD)
					{
						Thread.Sleep(300);
						num++;
						if (num == 3)
						{
							flag = false;
						}
					}
				}
				Thread.Sleep(500);
			}
			else if (itosStatus == Itos.ItosStatus.ITOS_STATUS_NO_IC_CARD)
			{
				Thread.Sleep(500);
			}
			else if (itosStatus == Itos.ItosStatus.CommDataError)
			{
				transactionAborted = true;
			}
			else if (itosStatus == Itos.ItosStatus.CommPortNotOpen)
			{
				OnStatusUpdate(1, StringResolver.Get(1586958184) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.NO_CONNECTION_TO_DEVICE);
				transactionAborted = true;
				break;
			}
			else if (itosStatus != Itos.ItosStatus.CommNoData)
			{
				flag = false;
			}
		}
		device.PlayAnimation(false, Itos.ItosAnimations.ANIM_DIRECTION_RIGHT_TO_LEFT, decAnimationTimerVal, 1, true);
		device.PlayAnimation(false, Itos.ItosAnimations.ANIM_DIRECTION_LEFT_TO_RIGHT, decAnimationTimerVal, 1, true);
		ShowMessage(true, device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + Translate(configuration.DefaultLanguage, "remove_card", "Ota kortti pois, jos kortti on asetettu pääteyksikköön"));
		return result;
	}

	/// <summary>
	/// Does nothing unless online sending is enabled. Otherwise it posts an error report built by
	/// GetServerUrl, with the device serial key and build number, and routes the HTTP client's
	/// error messages to ReportFault only for the duration of the call.
	/// </summary>
	public void SendOnlineRequest()
	{
		if (!onlineEnabled)
		{
			return;
		}
		NetPakHTTP netPakHTTP = new NetPakHTTP();
		// The handler is detached right after the request so the client does not keep a reference
		// back to this selector.
		netPakHTTP.HasErrorMessage += ReportFault;
		string pszData = GetServerUrl(EndpointKind.ErrorReport, "{\"staseErrors\":[");
		// The error report service's account comes from the settings, the built-in one when none is stored.
		string reportUser = "netpakpal", reportToken = "sasupitotoken";
		if (storage != null)
		{
			storage.GetSettingString("EMVLumoMerDevice_ErrorReportUser", ref reportUser);
			storage.GetSettingString("EMVLumoMerDevice_ErrorReportToken", ref reportToken);
		}
		netPakHTTP.SendHTTPOnlineRequest(pszData, reportUser, reportToken, "PosRegisterErrors", BuildDeviceSerialKey(), string.Empty, ParseBuildNumber());
		netPakHTTP.HasErrorMessage -= ReportFault;
		netPakHTTP = null;
	}

	/// <summary>
	/// Uses the current entry count as the key: with entries keyed 0 to n−1, the new code is stored
	/// under n, so keys follow insertion order.
	/// </summary>
	private void RecordFailure(FailureCodes nError)
	{
		failureCodes.Add(failureCodes.Count, nError);
	}

	/// <summary>
	/// Stores a raw integer code in the same collection and under the same key scheme as
	/// RecordFailure.
	/// </summary>
	private void RecordErrorCode(int nError)
	{
		failureCodes.Add(failureCodes.Count, nError);
	}

	/// <summary>
	/// Sets the aborted flag and publishes TransactionInterrupted, the state WaitForTransactionEnd
	/// waits for in its second branch.
	/// </summary>
	private void MarkInterrupted()
	{
		transactionAborted = true;
		transactionState = TransactionState.TransactionInterrupted;
		OnTransactionState();
	}

	/// <summary>
	/// Only raises a flag; the key-polling loops see it on their next check. Always returns true.
	/// </summary>
	public bool RequestAbort()
	{
		isAbortRequested = true;
		return true;
	}

	/// <summary>
	/// Completed waits for CompletedCardRemoved, and any state whose numeric value is below 64
	/// waits for TransactionInterrupted. Both branches first set transactionAborted so the worker's
	/// loops stop, then poll every 20 ms with no time limit. Any other state returns the current
	/// flag without waiting.
	/// </summary>
	public bool WaitForTransactionEnd()
	{
		if (transactionState == TransactionState.Completed)
		{
			transactionAborted = true;
			do
			{
				Thread.Sleep(20);
			}
			while (transactionState != TransactionState.CompletedCardRemoved);
		}
		else if ((int)transactionState < 64)
		{
			transactionAborted = true;
			do
			{
				Thread.Sleep(20);
			}
			while (transactionState != TransactionState.TransactionInterrupted);
		}
		return transactionAborted;
	}

	/// <summary>
	/// Clears the per-transaction log texts and abort flags, then either uploads pending batches or
	/// runs a transaction. WriteLog is called only after a transaction, never after a batch upload.
	/// </summary>
	public void StartTransaction()
	{
		logFooter = string.Empty;
		logBody = string.Empty;
		lastMessage = string.Empty;
		batchRequested = false;
		transactionAborted = false;
		isAbortRequested = false;
		awaitingSplit = false;
		// Tag logging is on only when the stored setting equals "Y". Without storage, the previous
		// value of isLoggingEnabled is kept.
		if (storage != null)
		{
			string item = string.Empty;
			storage.GetSettingString("EMVLumoMerDevice_EmvTagHistoryEnabled", ref item);
			if (item != null && item == "Y")
			{
				isLoggingEnabled = true;
			}
			else
			{
				isLoggingEnabled = false;
			}
		}
		// A report is fetched only on the master terminal, and only when SendLockBatches returns
		// true.
		if (transactionType == TransactionTypes.SendTransactions)
		{
			SendPendingBatches(0);
			if (configuration.MasterTerminal && SendLockBatches())
			{
				GetReport();
			}
		}
		else
		{
			RunTransaction();
			WriteLog();
		}
	}

	/// <summary>
	/// Reads every EMVTag the enum defines and appends each one the device returns as "tag-hex
	/// name|bytes|". Tags that fail to read are skipped, and the result is empty when there is no
	/// device or logging is off.
	/// </summary>
	private string BuildEmvTagDump()
	{
		if (device == null || !isLoggingEnabled)
		{
			return string.Empty;
		}
		string text = string.Empty;
		foreach (Itos.EMVTag tag in Enum.GetValues(typeof(Itos.EMVTag)))
		{
			Itos.ItosStatus itosStatus = Itos.ItosStatus.ITOS_STATUS_INVALID_STATE;
			itosStatus = device.EMVGetTagData(tag, false);
			if (itosStatus == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
			{
				byte[] tagValueBinary = device.TagValueBinary;
				int num = (int)tag;
				// X4 already gives four hex digits, so PadLeft adds nothing. A tag whose value is
				// 0x9F02, with bytes 00 10, is written as "9F02 Name|00-10|".
				string newValue = num.ToString("X4").PadLeft(4, '0');
				text = text + newValue + " " + tag.ToString() + "|" + BitConverter.ToString(device.TagValueBinary) + "|";
			}
		}
		return text;
	}

	/// <summary>
	/// Writes the last message, body and tag footer to a file named with a second-resolution
	/// timestamp. Runs within the same second append to one file, and later runs get a new file.
	/// </summary>
	private void WriteLog()
	{
		if (device != null && isLoggingEnabled)
		{
			string text = lastMessage;
			text = text + "|" + logBody + "\r\n";
			text = text + "Tags: " + logFooter;
			File.AppendAllText(StringResolver.Get(1586956365) + BuildTimestamp(0) + StringResolver.Get(1586959659), text);
		}
	}

	/// <summary>
	/// pType 0 gives yyyyMMddHHmmss (14 digits); any other value gives the date part yyyyMMdd only.
	/// </summary>
	private string BuildTimestamp(int pType)
	{
		string text = string.Empty;
		text += DateTime.Now.Year.ToString();
		text += DateTime.Now.Month.ToString().PadLeft(2, '0');
		text += DateTime.Now.Day.ToString().PadLeft(2, '0');
		if (pType == 0)
		{
			text += DateTime.Now.Hour.ToString().PadLeft(2, '0');
			text += DateTime.Now.Minute.ToString().PadLeft(2, '0');
			text += DateTime.Now.Second.ToString().PadLeft(2, '0');
		}
		return text;
	}

	/// <summary>
	/// The OnIsCardPresent handlers may set the flag through the ref argument; if none does,
	/// SameBin is set to false.
	/// </summary>
	private void ApplyCardholderChoice()
	{
		bool enableSameBin = false;
		OnIsCardPresent(ref enableSameBin);
		transaction.SetSameBin(enableSameBin);
	}

	/// <summary>
	/// Finds the original transaction for the current sessionId and prepares a cancellation. It
	/// returns true only when a single approved message, or one supplied by CheckTransaction,
	/// unpacks to an amount not below Amount and to an AID key that exists in the configuration. An
	/// empty sessionId returns false with currentMessage null.
	/// </summary>
	private bool LoadCancellationTarget()
	{
		bool result = false;
		currentMessage = null;
		if (sessionId != null && sessionId != string.Empty)
		{
			DataTable dataTable;
			string message = string.Empty;
			dataTable = storage.TransactionMessageForCancellation(sessionId);
			int originalAmount = 0;
			// No stored row falls back to CheckTransaction; more than one row, or a single row not
			// approved with "Y", sets Rejected.
			if (dataTable == null || dataTable.Rows.Count == 0)
			{
				result = CheckTransaction(ref message);
			}
			else if (dataTable.Rows.Count > 1)
			{
				transaction.SetDecisionCode(TransactionData.DecisionCode.Rejected);
				result = false;
			}
			else if (dataTable.Rows.Count == 1 && dataTable.Rows[0]["bApproved"].ToString() == "Y")
			{
				message = dataTable.Rows[0]["msgToHost"].ToString();
				DecryptResponse(dataTable.Rows[0]["paymentstatus"].ToString(), ref message, dataTable.Rows[0]["PaymentStatusReason"].ToString());
				result = true;
			}
			else
			{
				transaction.SetDecisionCode(TransactionData.DecisionCode.Rejected);
				result = false;
			}
			if (result)
			{
				// The stored hex message is unpacked as a cancellation; field 3B53 gives the
				// original amount, and field 3C35, passed to ApplyResponseFields, gives the AID
				// key.
				currentMessage = new IsoMessage(IsoMessage.MessageFormat.Cancellation);
				currentMessage.LoadHex(message);
				currentMessage.Unpack();
				originalAmount = Convert.ToInt32(currentMessage.GetField("3B53"));
				string aidKey = ApplyResponseFields(currentMessage.GetField("3C35"));
				// The cancel amount may not exceed the original. With an original of 1000, 400
				// gives a partial cancel, 1000 a full cancel and 1200 a rejection.
				if (Amount <= originalAmount && aidKey != string.Empty)
				{
					result = true;
					if (Amount < originalAmount)
					{
						transaction.SetDecisionCode(TransactionData.DecisionCode.PartialCancel);
					}
					else
					{
						transaction.SetDecisionCode(TransactionData.DecisionCode.FullCancel);
					}
					// An unknown AID key returns false but keeps the partial or full cancel
					// decision code and the unpacked currentMessage.
					currentAid = (AidEntry)configuration.AIDItems[aidKey];
					if (currentAid == null)
					{
						result = false;
					}
					else
					{
						result = true;
						transaction.SetAid(currentAid.GetAid());
						transaction.SetAidKey(currentAid.GetClass());
					}
				}
				else
				{
					transaction.SetDecisionCode(TransactionData.DecisionCode.Rejected);
					result = false;
					currentMessage = null;
				}
			}
			else
			{
				message = string.Empty;
				currentMessage = null;
			}
		}
		return result;
	}
}
