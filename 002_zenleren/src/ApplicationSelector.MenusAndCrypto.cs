/*
 * Builds the terminal's application list from configured AIDs, loads it into the device and lets
 * the cardholder pick one of the common applications with up/down/enter keys. It also provides
 * language and agreement menus, amount and number formatting, a random sampling decision, a SHA-1
 * digest, and password-based AES string encryption. The three selection methods follow one
 * pattern: drain pending keystrokes, skip the menu when there are zero or one entries, then loop
 * repainting and clamping a position. Each selection method returns an index, or -1 when nothing
 * can be chosen. They share device, configuration, transactionState and transactionAborted with
 * the rest of the class, and set transactionAborted on cancel or timeout.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;

using fi.zenleren.EMVLumoCore;
using static fi.zenleren.EMVLumoCore.Terminal;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;

internal sealed partial class ApplicationSelector
{
	/// <summary>
	/// Returns a list, keyed like the source AID list, whose values are the byte records passed to
	/// EMVLoadTerminalApplicationList. If configuration is null the list is empty, even in
	/// single-application mode. Each AID is a hex string that must have an even number of digits; a
	/// 12-digit AID such as "A00000000101" gives a 13-byte record.
	/// </summary>
	private SortedList BuildApplicationList(bool singleApplication)
	{
		//  build up the applicationlist
		SortedList oApplicationList = new SortedList();
		SortedList srtlst;
		// In single-application mode the list holds only currentAid, keyed by its class.
		if (singleApplication)   // Single application transaction
		{
			srtlst = new SortedList();
			srtlst.Add(currentAid.GetClass(), currentAid);
		}
		else
		{
			srtlst = configuration.AIDItems;
		}
		if (configuration != null && srtlst != null)
		{
			byte[] TerminalApplication;
			AidEntry oAIDItem;
			int nIndex;
			int nAIDValueIndex;
			string aidItem;
			long nAIDItem;

			foreach (DictionaryEntry X in srtlst)
			{
				TerminalApplication = new byte[0];
				oAIDItem = (AidEntry)X.Value;
				// The record length is the AID byte count plus one length byte, one
				// selection-indicator byte, four fixed letter bytes and a terminating zero.
				ArrayEx.Resize<byte>(ref TerminalApplication, oAIDItem.GetAid().Length / 2 + 7);
				TerminalApplication[0] = (byte)(oAIDItem.GetAid().Length / 2);
				nAIDValueIndex = 0;
				// Steps two hex digits at a time: nIndex is advanced again inside the loop. The
				// bytes go to positions 1 through AID length, after the length byte at position 0.
				for (nIndex = 0; nIndex < oAIDItem.GetAid().Length; nIndex++)
				{
					aidItem = oAIDItem.GetAid().Substring(nIndex, 2);
					nAIDItem = Convert.ToInt32(aidItem, 16);
					TerminalApplication[nAIDValueIndex + 1] = Convert.ToByte(nAIDItem);
					nIndex++;
					nAIDValueIndex++;

				}
				// After the loop nAIDValueIndex equals the AID byte count, so this moves it just
				// past the last AID byte.
				nAIDValueIndex++;
				TerminalApplication[nAIDValueIndex] = oAIDItem.GetApplicationSelectionIndicator();
				TerminalApplication[nAIDValueIndex + 1] = 0x56; //  V
				TerminalApplication[nAIDValueIndex + 2] = 0x49; //  I
				TerminalApplication[nAIDValueIndex + 3] = 0x53; //  S
				TerminalApplication[nAIDValueIndex + 4] = 0x41; //  A
				TerminalApplication[nAIDValueIndex + 5] = 0x00; //  NULL -  NULL delimited
				oApplicationList.Add(X.Key, TerminalApplication);
			}
		}
		return oApplicationList;
	}
	/// <summary>
	/// Returns the chosen index into device.CommonApplicationsList. It returns 0 without a menu
	/// when exactly one application is common, and -1 when none is. It also returns -1 when loading
	/// fails with a blocking kernel code, the common-list query throws, the card is removed, or the
	/// connection drops.
	/// </summary>
	private int SelectApplication(bool singleApplication)
	{
		Itos.ItosStatus Status = Itos.ItosStatus.ITOS_STATUS_COMMAND_FAILED;
		Itos.ItosKernelReturnCode nReturnCode = Itos.ItosKernelReturnCode.RC_NOT_SET;
		int position = 0;

		try
		{
			SortedList oApplicationList = this.BuildApplicationList(singleApplication);

			Status = device.EMVLoadTerminalApplicationList(oApplicationList);
			nReturnCode = device.KernelResponseCode;

			// The kernel code is only inspected when the load call succeeded. A non-success status
			// falls through to the common-list query. Codes not listed in the switch also
			// continue.
			if (Status == Itos.ItosStatus.ITOS_STATUS_SUCCESS)
			{
				switch (nReturnCode)
				{
					case Itos.ItosKernelReturnCode.RC_OK:
					case Itos.ItosKernelReturnCode.RC_KERNEL_BUSY:
					case Itos.ItosKernelReturnCode.RC_RESET_TIMEOUT:
					case Itos.ItosKernelReturnCode.RC_NO_CONTACTLESS_HARDWARE:
					case Itos.ItosKernelReturnCode.RC_NOT_SUPPORTED:
						break;

					case Itos.ItosKernelReturnCode.RC_IO_ERROR:
					case Itos.ItosKernelReturnCode.RC_RESET_FAILED:
						OnStatusUpdate(500, StringResolver.Get(1586962734) + nReturnCode.ToString() + StringResolver.Get(1586955303));
						this.RecordFailure(FailureCodes.DATA_NOT_READ);
						outcome = Outcome.Aborted;
						return -1;

					case Itos.ItosKernelReturnCode.RC_PARAMETER_ERROR:
					case Itos.ItosKernelReturnCode.RC_INTERNAL_ERROR:
						OnStatusUpdate(500, StringResolver.Get(1586962712) + nReturnCode.ToString() + StringResolver.Get(1586955303));
						this.RecordFailure(FailureCodes.UNDEFINED);
						outcome = Outcome.Aborted;
						return -1;

					case Itos.ItosKernelReturnCode.RC_CARD_BLOCKED:
						OnStatusUpdate(500, StringResolver.Get(1586962691));
						this.RecordFailure(FailureCodes.CARD_BLOCKED);
						outcome = Outcome.Aborted;
						return -1;

					case Itos.ItosKernelReturnCode.RC_APPLICATION_BLOCKED:
						OnStatusUpdate(501, StringResolver.Get(1586962928));
						this.RecordFailure(FailureCodes.BLOCKED_APPLICATION);
						outcome = Outcome.Aborted;
						return -1;
				}
			}

			try
			{
				Status = device.EMVGetCommonApplications();
				nReturnCode = device.KernelResponseCode;
			}
			catch (Exception e)
			{
				ReportError("FailureCodeListInDevice: ", e.Message); 
				nReturnCode = Itos.ItosKernelReturnCode.RC_REMOVE_CARD_FAILED;
				outcome = Outcome.EmvTransaction;
				OnStatusUpdate(1, "getcommonapplist: " + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.NO_MATCHING_APPLICATIONS_ON_CHIP);
				return -1;
			}				

			Itos.ItosKeyCode KeyCode = Itos.ItosKeyCode.ITOS_KEY_NONE;
			bool bCheckKeys = true;
			// Empty loop body: reads and discards every queued keystroke so that a key pressed
			// earlier cannot act on the menu.
			do
			{
			} while (device.ReadKeyStroke() == Itos.ItosStatus.ITOS_STATUS_SUCCESS);

			this.ShowMessage(false, String.Empty);

			int ApplicationCount = device.CommonApplicationsList.Count;
			transactionState = TransactionState.SelectApplication;
			OnTransactionState();


			// The 90000 timeout is restarted by every navigation key, so it limits idle time
			// rather than total menu time.
			TimeOuts timeout = new TimeOuts(90000);
			if (ApplicationCount == 1)
			{
				bCheckKeys = false;
			}
			else if (ApplicationCount == 0)
			{
				bCheckKeys = false;
				position = -1;
			}


			if (bCheckKeys)
			{
				device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay));

				device.SetFunctionButtonCaption(1, "OK");
				device.SetFunctionButtonCaption(2, "Peru"); // Cancel
			}
			bool bRepaint = true;
			while (bCheckKeys)
			{
				// The menu is only redrawn after an actual key press, so idle polls do not repaint
				// the display.
				if (bRepaint)
				{
					ShowApplicationMenu(position);
				}
				KeyCode = this.ReadKeyWithTimeout(150, 5);
				if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_NONE)
				{
					bRepaint = false;
				}
				else
				{
					bRepaint = true;
				}
				if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_ENTER)
				{
					bCheckKeys = false;
					timeout.SetMilliSeconds(90000);
				}
				else if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_UP)
				{
					position--;
					timeout.SetMilliSeconds(90000);
				}
				else if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_DOWN)
				{
					position++;
					timeout.SetMilliSeconds(90000);
				}
				else
				{
					// On timeout or cancel the loop exits with position unchanged, not -1. Callers
					// must check transactionAborted to tell these cases from a normal choice.
					if (timeout.HasTimedOut())
					{
						OnStatusUpdate(502, "get_common_app_list_timeout" + Debugging.DebugPrintTrace());
						this.RecordFailure(FailureCodes.AGREEMENT_NOT_FOUND);
						transactionAborted = true;
						break;
					}
					else if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_CANCEL)
					{
						OnStatusUpdate(503, "application_selection_cancel" + Debugging.DebugPrintTrace());
						this.RecordFailure(FailureCodes.CANCEL_ON_TERMINAL);
						transactionAborted = true;
						break;
					}
					if (transactionAborted)
					{
						transactionAborted = true;
						break;
					}
				}
				// Clamps the cursor to 0..ApplicationCount-1; moving past either end leaves the
				// cursor on the first or last entry.
				if (position < 0)
				{
					position = 0;
				}
				if (position > ApplicationCount - 1)
				{
					position = ApplicationCount - 1;
				}

				// The card is polled on each pass. Any non-success status ends the menu. Only card
				// removal and connection errors also set -1 and abort; other statuses keep the
				// current position.
				Status = device.SCRCheckForCard();
				if (Status != Itos.ItosStatus.ITOS_STATUS_SUCCESS)
				{
					if (Status == Itos.ItosStatus.ITOS_STATUS_CARD_REMOVED)
					{
						OnStatusUpdate(500, "get_common_app_list_card_rem" + Debugging.DebugPrintTrace());
						this.RecordFailure(FailureCodes.CARD_REMOVED);
						transactionAborted = true;
						position = -1;
						break;
					}
					if (Status == Itos.ItosStatus.ITOS_STATUS_COMM_ERROR_CONNECTION)
					{
						OnStatusUpdate(500, "cringboard_disconnected_x00" + Debugging.DebugPrintTrace());
						this.RecordFailure(FailureCodes.NO_CONNECTION_TO_DEVICE);
						transactionAborted = true;
						position = -1;
					}
					break;
				}

			}
			this.ShowMessage(true, device.GetControlCharStr(Itos.DisplayMessageControlChars.ITOS_FORMAT_POSITION_4th_ROW) + Translate(configuration.DefaultLanguage, "Welcome!", "Tervetuloa!"));
		}
		catch (Exception oException)
		{
			ReportError("FailureCodeClassCreate: ", oException.Message);
			position = -1;
		}
		return position;
	}
	/// <summary>
	/// Shows a three-line window of the common applications with the selected line inverted. The
	/// window starts two entries above the selection once that is past the top. For example, with
	/// position 4 entries 2, 3 and 4 are shown; with position 1 entries 0, 1 and 2.
	/// </summary>
	private void ShowApplicationMenu(int selectedPosition)
	{
		string CustomerDisplayTextTitle = device.GetControlCharStr(Itos.DisplayMessageControlChars.ITOS_FORMAT_SELECT_FONT) + StringResolver.Get(1586955295) + 1 + StringResolver.Get(1586955295);
		int iLoopStart = 0;
		if (selectedPosition - 2 > 0)
		{
			iLoopStart = selectedPosition - 2;
		}
		for (int i = iLoopStart; i < device.CommonApplicationsList.Count; i++)
		{
			Itos.CommonApplication oCommonApp = (Itos.CommonApplication)device.CommonApplicationsList[i];
			if (i == selectedPosition)
			{
				CustomerDisplayTextTitle += device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOnInverse);
			}
			else
			{
				CustomerDisplayTextTitle += device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOffInverse);
			}
			CustomerDisplayTextTitle += oCommonApp.PreferredName + device.GetControlCharStr(Itos.DisplayMessageControlChars.ITOS_FORMAT_ADD_EMPTY_CHAR) + device.GetControlCharStr(Itos.DisplayMessageControlChars.ITOS_FORMAT_POSITION_4th_ROW);
			// Stops after the third entry of the window.
			if (i-iLoopStart >= 2)
			{
				break;
			}
		}
		// Inverse is switched off at the end so that later text is not shown inverted.
		device.DisplayMessage(CustomerDisplayTextTitle + device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOffInverse));
	}

	/// <summary>
	/// Returns an index into configuration.SupportedLanguagesList: 0 without a menu for one
	/// language and -1 for none. The 90000 timeout is never reset here, so it bounds the whole
	/// selection. Cancel or timeout sets transactionAborted and returns the current clamped
	/// position.
	/// </summary>
	private int SelectLanguage()
	{
		this.ShowMessage(false, String.Empty);
		bool bCheckKeys = true;
		int position = 0;
		Itos.ItosKeyCode KeyCode = Itos.ItosKeyCode.ITOS_KEY_NONE;

		int languagesCount = configuration.SupportedLanguagesList.Count;
		TimeOuts timeout = new TimeOuts(90000);
		if (languagesCount == 1)
		{
			bCheckKeys = false;
		}
		else if (languagesCount == 0)
		{
			bCheckKeys = false;
			position = -1;
		}

		while (bCheckKeys)
		{
			ShowLanguageMenu(position);
			// The menu is redrawn on every pass, including passes with no key.
			KeyCode = this.ReadKeyWithTimeout(150, 30);	// 30 sec timeout for selecting language
			if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_CANCEL || timeout.HasTimedOut())
			{
				OnStatusUpdate(1, "language_selection_cancel" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.CANCEL_ON_TERMINAL);

				transactionAborted = true;
				bCheckKeys = false;
			}
			if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_ENTER)
			{
				bCheckKeys = false;
			}
			else if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_UP)
			{
				position--;
			}
			else if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_DOWN)
			{
				position++;
			}
			if (position < 0)
			{
				position = 0;
			}
			if (position >= languagesCount)
			{
				position = languagesCount - 1;
			}
		}
		return position;
	}
	/// <summary>
	/// Clears the display and lists every supported language, with no scrolling window, inverting
	/// the selected one.
	/// </summary>
	private void ShowLanguageMenu(int selectedPosition)
	{
		SortedList allowedLanguages = configuration.SupportedLanguagesList;
		string CustomerDisplayTextTitle = device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay);
		for (int i = 0; i < allowedLanguages.Count; i++)
		{
			if (i == selectedPosition)
			{
				CustomerDisplayTextTitle += device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOnInverse);
			}
			else
			{
				CustomerDisplayTextTitle += device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOffInverse);
			}
			CustomerDisplayTextTitle = CustomerDisplayTextTitle + LanguageName(allowedLanguages[i].ToString()) + device.GetControlCharStr(Itos.DisplayMessageControlChars.ITOS_FORMAT_POSITION_4th_ROW);
		}
		device.DisplayMessage(CustomerDisplayTextTitle + device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOffInverse));
		device.SetFunctionButtonCaption(1,"OK");
		device.SetFunctionButtonCaption(2,"Peru"); // Cancel
	}
	/// <summary>
	/// Matching is case-insensitive. An unknown code is reported through Debugging.BreakHere and
	/// returned unchanged as its own display name.
	/// </summary>
	private string LanguageName(string languageCode)
	{
		string longname = String.Empty;
		switch (languageCode.ToLower())
		{
			case "en":
				longname = "English";
				break;
			case "fi":
				longname = "Suomi";
				break;
			case "sv":
				longname = "Svenska";
				break;
			default:
				Debugging.BreakHere(StringResolver.Get(1586954403), StringResolver.Get(1586963072), StringResolver.Get(1586963309) + languageCode);
				longname = languageCode;
				break;
		}
		return longname;
	}
	/// <summary>
	/// Returns an index into agreements, with the same rules as the language menu: 0 for one entry,
	/// -1 for none, and transactionAborted set on cancel or timeout. An exception, including one
	/// thrown while drawing the menu, makes it return -1.
	/// </summary>
	private int SelectMenuItem(Agreement[] agreements)
	{
		int position = 0;
		try
		{
			OnStatusUpdate(1524, "WaitFunctionSelection");
			Itos.ItosKeyCode KeyCode = Itos.ItosKeyCode.ITOS_KEY_NONE;
			bool bCheckKeys = true;
			// Discards queued keystrokes before the menu is shown, as in SelectApplication.
			do
			{
			} while (device.ReadKeyStroke() == Itos.ItosStatus.ITOS_STATUS_SUCCESS);

			this.ShowMessage(false, String.Empty);

			int FunctionCount = agreements.Length;
			OnStatusUpdate(1525, StringResolver.Get(1586963250) + FunctionCount.ToString());
			transactionState = TransactionState.SelectApplication;
			OnTransactionState();

			TimeOuts timeout = new TimeOuts(90000);
			if (FunctionCount == 1)
			{
				bCheckKeys = false;
			}
			else if (FunctionCount == 0)
			{
				bCheckKeys = false;
				position = -1;
			}
			while (bCheckKeys)
			{
				ShowMenu(position, agreements);
				KeyCode = this.ReadKeyWithTimeout(150, 30);
				if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_CANCEL || timeout.HasTimedOut())
				{
					OnStatusUpdate(1, "type_of_transaction_cancel" + Debugging.DebugPrintTrace());
					this.RecordFailure(FailureCodes.CANCEL_ON_TERMINAL);

					transactionAborted = true;
					bCheckKeys = false;
				}
				if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_ENTER)
				{
					bCheckKeys = false;
				}
				else if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_UP)
				{
					position--;
				}
				else if (KeyCode == Itos.ItosKeyCode.ITOS_KEY_DOWN)
				{
					position++;
				}
				if (position < 0)
				{
					position = 0;
				}
				if (position >= FunctionCount)
				{
					position = FunctionCount - 1;
				}
			}
			OnStatusUpdate(1525, StringResolver.Get(1586963226) + KeyCode.ToString());

			// The closing message uses the transaction's language, while the application menu uses
			// the configuration default.
			this.ShowMessage(true, device.GetControlCharStr(Itos.DisplayMessageControlChars.ITOS_FORMAT_POSITION_4th_ROW) + Translate(transaction.GetLanguage(), "Thank you!", "Kiitos"));
		}
		catch (Exception oException)
		{
			ReportError("FailureCodeListFunctions: ", oException.Message);
			position = -1;
		}
		return position;
	}
	/// <summary>
	/// Each agreement label is cut to its first 15 characters, so every label must be at least that
	/// long. A shorter one throws, which SelectMenuItem turns into -1.
	/// </summary>
	private void ShowMenu(int selectedPosition, Agreement[] agreements)
	{
		string CustomerDisplayTextTitle = device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay);

		for (int i = 0; i < agreements.Length; i++)
		{
			if (i == selectedPosition)
			{
				CustomerDisplayTextTitle += device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOnInverse);
			}
			else
			{
				CustomerDisplayTextTitle += device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOffInverse);
			}
			CustomerDisplayTextTitle = CustomerDisplayTextTitle + agreements[i].GetMenuLabel().Substring(0, 15) + device.GetControlCharStr(Itos.DisplayMessageControlChars.ITOS_FORMAT_POSITION_4th_ROW);
		}
		device.DisplayMessage(CustomerDisplayTextTitle + device.GetControlCharStr(Itos.DisplayMessageControlChars.TurnOffInverse));
		device.SetFunctionButtonCaption(1,"OK");
		device.SetFunctionButtonCaption(2,"Peru");	// Cancel
	}
	/// <summary>
	/// Resets only formattedAmount; the display itself is not touched.
	/// </summary>
	public void ClearMessage()
	{
		formattedAmount = String.Empty;
	}
	/// <summary>
	/// Returns a length-byte array. Only ASCIIDigitToByteBCD fills it; the other encodings return
	/// all zeros.
	/// </summary>
	private byte[] EncodeNumber(NumberEncoding encoding, int value, int length)
	{
		byte[] br = new byte[length];
		switch (encoding)
		{
			case NumberEncoding.ASCIIDigitToByteBCD:
				// The decimal digits are padded to two per byte and each pair is read as hex,
				// which yields packed BCD. For example, 1234 with length 3 gives "001234" and
				// bytes 00 12 34.
				string sTemp = value.ToString().PadLeft((2 * length), '0');
				int nByteArrayIndex = length;
				// Runs once per output byte; the break at index 0 ends it after length bytes. When
				// the value has more than 2*length digits, only the leftmost 2*length digits are
				// used: 12345 with length 2 gives 12 34.
				for (int nIndex = sTemp.Length; nIndex > 0; nIndex--)
				{
					if (nByteArrayIndex == 0)
					{
						break;
					}
					br[nByteArrayIndex - 1] = System.Convert.ToByte(sTemp.Substring((nByteArrayIndex - 1) * 2, 2), 16);
					nByteArrayIndex--;
				}
				break;
			case NumberEncoding.ASCIIToByteArray:
				break;
			case NumberEncoding.ByteArrayToString:
				break;
		}
		return br;
	}
	/// <summary>
	/// Inserts a decimal point before the last two digits after padding to at least three digits: 5
	/// gives "0.05", 12345 gives "123.45".
	/// </summary>
	private string FormatAmount(int amount)
	{
		string formatted = String.Empty;
		string digits = amount.ToString().PadLeft(3, '0');
		formatted += digits.Substring(0, digits.Length - 2) + ".";
		formatted += digits.Substring(digits.Length - 2);
		return formatted;
	}
	/// <summary>
	/// Draws a percentage in [0, 100) and returns true when it falls under a threshold. Above
	/// AHigher it always returns true. Below ALink the threshold is ALower. Between the two it
	/// rises linearly from ALower at ALink to ASign2 at AHigher.
	/// </summary>
	private bool ShouldSample(int ASign1, int ALower, int ALink, int ASign2, int AHigher)
	{
		Random r = new Random();

		double fRandom = (r.NextDouble() * 100);
		double fSign2 = Convert.ToDouble(ASign2);
		double fLower = Convert.ToDouble(ALower);
		double fSign1 = Convert.ToDouble(ASign1);
		double fLink = Convert.ToDouble(ALink);
		double fHigher = Convert.ToDouble(AHigher);

		if (ASign1 > AHigher) return true;

		if (ASign1 < ALink)
		{
			if (fRandom < ALower) return true;
		}
		else
		{
			// Linear interpolation. With ALower 10, ASign2 50, ALink 100, AHigher 200 and ASign1
			// 150 it gives 10 + 40*50/100 = 30, so about a 30% chance. When ALink equals AHigher
			// and ASign1 equals both, the result is NaN and the method returns false.
			double fApproximate = (((fSign2 - fLower) * (fSign1 - fLink)) / (fHigher - fLink));
			fApproximate = fApproximate + fLower;
			if (fRandom <= fApproximate) return true;
		}
		return false;
	}
	/// <summary>
	/// Hashes the UTF-8 bytes of a composed string: the first nine merchantId characters, "32",
	/// merchantId characters 9 to 11, "00", traceNumber characters 6 to 8, terminalId, then the
	/// whole traceNumber. merchantId needs at least 12 characters and traceNumber at least 9.
	/// </summary>
	private string ComputeSha1Digest(string traceNumber, string merchantId, string terminalId)
	{
		System.Text.Encoding AE = System.Text.Encoding.UTF8;
		return fi.zenleren.EMVLumoUtil.CryptoSecure.GetSHA1Hash(AE.GetBytes(merchantId.Substring(0, 9) + "32" + merchantId.Substring(9, 3) + "00" + traceNumber.Substring(6, 3) + terminalId + traceNumber));
	}
	/// <summary>
	/// Derives a keySize/8-byte key from the pass phrase, salt, hash name and iteration count, then
	/// encrypts the UTF-8 text with Rijndael in CBC mode and returns Base64. The ASCII bytes of
	/// initVector form the IV, so they must match the cipher's block size. DecryptAes needs
	/// identical parameters to recover the text.
	/// </summary>
	public static string EncryptAes(string toEncrypt, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
	{
		byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);
		byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(saltValue);
		byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(toEncrypt);
		PasswordDeriveBytes pwd = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
		byte[] keyBytes = pwd.GetBytes(keySize / 8);
		RijndaelManaged crp = new RijndaelManaged();
		crp.Mode = CipherMode.CBC;
		ICryptoTransform SPIkeysource = crp.CreateEncryptor(keyBytes, initVectorBytes);
		MemoryStream spiEncr = new MemoryStream();
		CryptoStream spiData = new CryptoStream(spiEncr, SPIkeysource, CryptoStreamMode.Write);
		spiData.Write(plainTextBytes, 0, plainTextBytes.Length);
		// Writes the final padded block; without it the last partial block would be missing from
		// the output.
		spiData.FlushFinalBlock();
		byte[] cipherTextBytes = spiEncr.ToArray();
		spiEncr.Close();
		spiData.Close();
		return System.Convert.ToBase64String(cipherTextBytes);
	}
	/// <summary>
	/// Reverses EncryptAes: decodes the Base64, derives the same key, decrypts in CBC mode and
	/// returns the UTF-8 text.
	/// </summary>
	public static string DecryptAes(string toDecrypt, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
	{
		byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);
		byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(saltValue);
		byte[] toDecryptArray = Convert.FromBase64String(toDecrypt);
		PasswordDeriveBytes pwd = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
		byte[] keyBytes = pwd.GetBytes(keySize / 8);
		RijndaelManaged crp = new RijndaelManaged();
		crp.Mode = CipherMode.CBC;
		ICryptoTransform SPIkeysource = crp.CreateDecryptor(keyBytes, initVectorBytes);
		MemoryStream spiEncr = new MemoryStream(toDecryptArray);
		CryptoStream spiData = new CryptoStream(spiEncr, SPIkeysource, CryptoStreamMode.Read);
		// The ciphertext length is an upper bound for the padded plaintext, so the buffer is large
		// enough; only the byte count actually read is decoded.
		byte[] plainTextBytes = new byte[toDecryptArray.Length];
		int decryptedByteCount = spiData.Read(plainTextBytes, 0, plainTextBytes.Length);
		spiEncr.Close();
		spiData.Close();
		return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
	}
}
