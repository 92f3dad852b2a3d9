/*
 * Runs one payment or refund/cancel transaction on the card reader, from resetting state to
 * showing the result line. RunTransaction first clears per-transaction state with
 * ResetOrShowIdle(0). For a refund/cancel it loads the target and decides whether a card is needed
 * at all. It then prepares the reader with ResetOrShowIdle(1), starts the EMV kernel and hands the
 * detected card to HandleKernelResult, which routes it to chip, swipe or FinalizeAuthorization.
 * Afterwards it goes online or sends an advice, records split sales, prints, waits for card
 * removal and displays a translated outcome. The fields outcome, transactionAborted, transaction
 * and recordTable carry state between these steps, and FindAgreements narrows the BIN table
 * through successive filter rounds into Agreement objects.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;

using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoErrors;

using static fi.zenleren.EMVLumoCore.Terminal;

internal sealed partial class ApplicationSelector
{
	/// <summary>
	/// The argument picks a mode. 0 discards everything left from the previous transaction and
	/// builds a fresh TransactionData. 1 prepares the reader display, LEDs and clock and loads the
	/// split-sale table. Any other value does nothing.
	/// </summary>
	private void ResetOrShowIdle(int i)
	{
		// Each device call overwrites this, so the status reported at the end of mode 1 is the one
		// returned by the yellow LED call.
		Itos.ItosStatus tReaderStatus = Itos.ItosStatus.ERR_OTHER;
		if (i == 0)
		{
			agreementInfo = null;
			currentAid = null;
			currentApplication = null;
			failureCodes.Clear();
			outcome = Outcome.NotStarted;
			transaction = new TransactionData();
			transaction.SetErrorHandler(new ErrorMessageEventHandler(ReportError));
			transaction.Initialize();
		}

		if (i == 1)
		{
			// The reader clock is set from the host and read back, so DeviceDate in the status
			// message below shows the reader's own value.
			tReaderStatus = device.SetDeviceDateTime(DateTime.Now);
			tReaderStatus = device.GetDeviceDateTime();

			tReaderStatus = device.OpenTextWindow(0, 0, 16, 4, 1, 0);
			ShowMessage(false, string.Empty);
			ShowAlert(false, string.Empty);
			tReaderStatus = device.PlayAnimation(false, Itos.ItosAnimations.RedLed, 105, 1, true);
			tReaderStatus = device.PlayAnimation(false, Itos.ItosAnimations.YellowLed, 105, 1, true);
			device.ShowStatusLine(false);

			// Reads keystrokes until a read fails or returns NONE, discarding keys pressed before
			// this transaction so they cannot answer later prompts.
			do
			{} while (device.ReadKeyStroke() == Itos.ItosStatus.SUCCESS && device.KeyStrokeCode != Itos.ItosKeyCode.NONE);

			string sCurrentDeviceDate = device.DeviceDate;

			OnStatusUpdate(2001, StringResolver.Get(1586956288) + tReaderStatus.ToString() + StringResolver.Get(1586956521) + sCurrentDeviceDate);

			// Without storage, recordTable keeps whatever it held before.
			if (storage != null)
			{
				recordTable = storage.GetSplitSale();
				if (recordTable != null)
				{
					// Sorting ascending by the column SaveSplitSale fills with DateTime.Now makes
					// DefaultView[0] the earliest saved row, which SaveSplitSale overwrites once
					// ten rows exist.
					recordTable.DefaultView.Sort = StringResolver.Get(1586956511);
				}
			}
		}
	}

	private void RunTransaction()
	{
		Itos.ItosStatus				tReaderStatus					= Itos.ItosStatus.ERR_OTHER;
		Itos.ItosKernelReturnCode	tKernelStatus					= Itos.ItosKernelReturnCode.NO_ERROR;
		// Cleared only on the refund/cancel path, when no card is needed or the rules fail; it
		// skips all reader and kernel work.
		bool						bSynchReader					= true;

		OnStatusUpdate(0, StringResolver.Get(1586956493));
		ResetOrShowIdle(0);

		// Three ways through a refund/cancel: a loaded target is checked against the rules, a
		// target with an Invalid decision aborts, and otherwise the host is asked through
		// OnRefundRequest.
		if (transactionType == TransactionTypes.Refund_Cancel)
		{
			if (LoadCancellationTarget())
			{
				bool bRulesMet = AreTransactionRulesMet();
				if (bRulesMet)
				{
					// The card action becomes Referenced when the original transaction id differs
					// from a fixed resolved value and field 38 is not empty. An approved refund
					// with this action later sends an advice.
					if (currentMessage.GetField(IsoMessage.MessageField.OriginalTransactionId) != StringResolver.Get(1586956449) && currentMessage.GetField(38) != string.Empty)
					{
						transaction.SetCardAction(TransactionData.CardAction.Referenced);
					}

					transaction.SetCardNumber(currentMessage.GetField(2));

					// LoadAgreement and the IsCardRequired check dereference currentAid, which
					// ResetOrShowIdle(0) cleared, so the calls before them must have set it again.
					SelectAgreement();

					LoadAgreement();

					// When the target needs no card, the refund is approved here and the reader is
					// never touched.
					if (!currentAid.IsCardRequired())
					{
						outcome = Outcome.Approved;
						bSynchReader = false;
						ApplyCardholderChoice();
					}
				}
				else
				{
					bSynchReader = false;
					outcome = Outcome.Rejected;
				}
			}
			else if (transaction.GetDecisionCode() == TransactionData.DecisionCode.Invalid)
			{
				OnStatusUpdate(1, StringResolver.Get(1586956439) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.INVALID_CANCELLATION);
				transactionAborted = true;
			}
			else
			{
				bool bRefundAccepted = false;
				bool bCardRefund = true;

				// Both flags are passed by reference with defaults of "not accepted" and "card
				// refund". A handler that leaves them unchanged therefore rejects the refund.
				OnRefundRequest(ref bRefundAccepted, ref bCardRefund);
				if (!bRefundAccepted)
				{
					OnStatusUpdate(1, StringResolver.Get(1586956667) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
					RecordFailure(FailureCodes.REFUND_FALLBACK_REJECTED);
					transactionAborted = true;
				}
				else if (bCardRefund)
				{
					transaction.SetDecisionCode(TransactionData.DecisionCode.RefundAllowed);
				}
				else
				{
					transaction.SetDecisionCode(TransactionData.DecisionCode.RefundDenied);
				}
			}
		}

		// An abort from the refund branch skips all reader work and falls through to the failure
		// handling at the end.
		if (!transactionAborted)
		{
			if (bSynchReader)
			{
				ResetOrShowIdle(1);

				// Duplicate transactions are keyed in rather than read by the kernel. At the end
				// they also skip the card-removal wait.
				if (isDuplicate)
				{
					RunKeyedInTransaction();
					ShowMessage(false, string.Empty);
				}
				else
				{
					OnStatusUpdate(1501, StringResolver.Get(1586956635));
					tReaderStatus = device.EMVKernelInit(true);
					tKernelStatus = device.KernelResponseCode;
					// Both the device call and the kernel return code must report success.
					// Otherwise no card is handled and outcome keeps its value, normally
					// NotStarted from the reset.
					if (tReaderStatus == Itos.ItosStatus.SUCCESS && tKernelStatus == Itos.ItosKernelReturnCode.NO_ERROR)
					{
						tReaderStatus = device.EMVGetVersionInfo();
						tReaderStatus = device.GetDeviceVersionInfo();
						// A reader software version other than the single expected value aborts
						// the transaction. The InsertCard state is still raised, but card
						// detection is skipped.
						if (device.DeviceVersion != StringResolver.Get(1586955748))
						{
							OnStatusUpdate(1, StringResolver.Get(1586956617) + device.DeviceVersion + StringResolver.Get(1586955303) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
							RecordFailure(FailureCodes.INCORRECT_SW_ON_TERMINAL);
							transactionAborted = true;
						}

						transactionState = TransactionState.InsertCard;
						OnTransactionState();

						int iReaderStatus = 0;
						if (!transactionAborted)
						{
							iReaderStatus = DetectCardInsertion();
						}

						// A positive result goes to HandleKernelResult, which treats 1 as chip and
						// anything else as swipe.
						if (iReaderStatus > 0 && !transactionAborted)
						{
							HandleKernelResult(iReaderStatus);
						}
						else if (iReaderStatus == 8)
						{
							OnStatusUpdate(1, StringResolver.Get(1586956588) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
							outcome = Outcome.Aborted;
							RecordFailure(FailureCodes.DATA_NOT_READ);
							tReaderStatus = Itos.ItosStatus.ERR_TRNS_CANCELED;
						}
						else if (iReaderStatus == -2)
						{
							OnStatusUpdate(1, StringResolver.Get(1586956547) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
						}
						// The tag dump is built whatever the card result was, including aborts and
						// declines.
						lastMessage = BuildEmvTagDump();

						ShowMessage(false, string.Empty);

						// With true this only powers the chip down and, if a card is still
						// present, prompts for removal. The actual wait happens later with false.
						WaitForCardRemoval(true);
					}
				}
			}
		}
		// Failure overrides any outcome set earlier, so an approval reached before a later abort
		// is still shown as failed.
		if (transactionAborted)
		{
			OnStatusUpdate(1, StringResolver.Get(1586956763) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
			outcome = Outcome.Failed;
			MarkInterrupted();
			WaitForCardRemoval(false);
		}
		else
		{
			// Only approved transactions get follow-up. A refund/cancel must pass
			// CanProceedOffline and sends an advice when Referenced, while a sale must succeed
			// online before its split sale is recorded.
			if (outcome == Outcome.Approved)
			{
				if (transactionType == TransactionTypes.Refund_Cancel)
				{
					if (!CanProceedOffline())
					{
						transactionAborted = true;
						outcome = Outcome.Failed;
					}
					else if (transaction.GetCardAction() == TransactionData.CardAction.Referenced)
					{
						SendAdvice();
					}
				}
				else if (!SendOnlineTransaction())
				{
					transactionAborted = true;
					outcome = Outcome.Failed;
				}
				else
				{
					// A sale always went through ResetOrShowIdle(1), because bSynchReader is
					// cleared only on the refund path, so recordTable was loaded if storage was
					// present.
					SaveSplitSale();
				}
			}

			transactionState = TransactionState.Completed;
			OnTransactionState();

			if (outcome == Outcome.Approved)
			{
				PrintReceipt();
			}

			// Keyed-in duplicates never used the card slot, so only the message area is cleared.
			if (!isDuplicate)
			{
				WaitForCardRemoval(false);
			}
			else
			{
				ShowMessage(false, string.Empty);
			}
		}

		// Every result line starts by moving to the beginning of the display and down one line.
		string sResultTrailer = device.GetControlCharStr(Itos.DisplayMessageControlChars.MoveToBeginning) + device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine);

		// Approved, Declined and Rejected are translated in the transaction's language, and every
		// other outcome in the configured default language. Outcomes without their own case, such
		// as Fallback, show the same text as NotStarted.
		switch (outcome)
		{
			case Outcome.Approved:
				sResultTrailer += Translate(transaction.GetLanguage(), StringResolver.Get(1586956733), sResultTrailer);
				break;

			case Outcome.Declined:
				// A declined transaction gets one text when the chip was read and another
				// otherwise.
				if (transaction.IsChipRead())
				{
					sResultTrailer += Translate(transaction.GetLanguage(), StringResolver.Get(1586956706), StringResolver.Get(1586956676));
				}
				else
				{
					sResultTrailer += Translate(transaction.GetLanguage(), StringResolver.Get(1586956893), StringResolver.Get(1586956867));
				}
				break;

			case Outcome.Rejected:
				sResultTrailer += Translate(transaction.GetLanguage(), StringResolver.Get(1586956846), StringResolver.Get(1586956827));
				break;

			case Outcome.Failed:
				sResultTrailer += Translate(configuration.DefaultLanguage, StringResolver.Get(1586956804), StringResolver.Get(1586957032));
				break;

			case Outcome.Aborted:
				sResultTrailer += Translate(configuration.DefaultLanguage, StringResolver.Get(1586957004), StringResolver.Get(1586956983));
				break;

			case Outcome.NotStarted:
				sResultTrailer += Translate(configuration.DefaultLanguage, StringResolver.Get(1586956965), StringResolver.Get(1586956938));
				break;

			default:
				sResultTrailer += Translate(configuration.DefaultLanguage, StringResolver.Get(1586956965), StringResolver.Get(1586956938));
				break;
		}

		tReaderStatus = device.DisplayMessage(sResultTrailer);

		// Batches are sent while the result is on screen, before the key wait.
		SendBatchesIfDue();

		// The result stays on the display until this key read returns or times out.
		ReadKeyWithTimeout(100, 10);

		// The status line hidden by ResetOrShowIdle(1) is restored.
		tReaderStatus = device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.MoveToBeginning));
		device.ShowStatusLine(true);
		OnStatusUpdate(1, StringResolver.Get(1586957173) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
	}

	/// <summary>
	/// With true, it powers the chip off and, only when a card is detected, shows a removal prompt
	/// and plays the yellow LED without waiting. With false, it calls WaitForCard, reinitializes
	/// the chip reader, stripe reader and kernel, raises CompletedCardRemoved and plays the yellow
	/// LED again.
	/// </summary>
	private void WaitForCardRemoval(bool bCheckCard)
	{
		byte bLedDuration = 105;
		if (bCheckCard)
		{
			device.SCR_ICCPower(false);
			Itos.ItosStatus tReaderStatus = Itos.ItosStatus.ERR_OTHER;
			tReaderStatus = device.SCRCheckForCard();
			if (tReaderStatus == Itos.ItosStatus.SUCCESS)
			{
				tReaderStatus = device.DisplayMessage(device.GetControlCharStr(Itos.DisplayMessageControlChars.MoveToBeginning) + device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + Translate(transaction.GetLanguage(), StringResolver.Get(1586957148), StringResolver.Get(1586957120)));
				tReaderStatus = device.PlayAnimation(true, Itos.ItosAnimations.YellowLed, bLedDuration, 1, true);
			}
		}
		else
		{
			WaitForCard();
			device.SCRInitialize(false);
			device.MSRInitialize(false);
			device.EMVKernelInit(false);
			transactionState = TransactionState.CompletedCardRemoved;
			OnTransactionState();
			device.PlayAnimation(false, Itos.ItosAnimations.YellowLed, bLedDuration, 1, true);
		}
	}

	/// <summary>
	/// A refund/cancel whose decision is Online or Offline only has its card compared with the
	/// original through FinalizeAuthorization. Every other case is processed as a chip card (status
	/// 1) or a swipe.
	/// </summary>
	private void HandleKernelResult(int iReaderStatus)
	{
		if (transactionType == TransactionTypes.Refund_Cancel)
		{
			if (transaction.GetDecisionCode() == TransactionData.DecisionCode.Online || transaction.GetDecisionCode() == TransactionData.DecisionCode.Offline)
			{
				FinalizeAuthorization(iReaderStatus);
				return;
			}
		}

		if (iReaderStatus == 1)
		{
			// awaitingSplit is true only while the chip path runs and is cleared before any swipe.
			awaitingSplit = true;
			ProcessCard();
			if (outcome == Outcome.Fallback)
			{
				// On a Fallback outcome the chip is disabled for a second detection and swipe. The
				// abort flag is cleared so the swipe is not skipped, and isIccDisabled is reset
				// afterwards.
				isIccDisabled = true;
				transactionAborted = false;
				DetectCardInsertion();
				awaitingSplit = false;
				ProcessSwipe();
				isIccDisabled = false;
			}
		}
		else
		{
			awaitingSplit = false;
			ProcessSwipe();
		}
	}

	/// <summary>
	/// Reads the card number from the chip or from the track data and compares it with a field of
	/// the original message: equal gives Approved, different gives Rejected, and any exception
	/// gives Aborted. An approval can still be downgraded to Rejected when the rules fail.
	/// </summary>
	private void FinalizeAuthorization(int iReaderStatus)
	{
		string sCardNumber = string.Empty;
		try
		{
			if (iReaderStatus == 1)
			{
				ReadCardApplication();
				sCardNumber = transaction.GetCardNumber();
			}
			else
			{
				sCardNumber = ReadMagstripeData();
				AuthorizationRequest tRequest = new AuthorizationRequest();
				tRequest.SetErrorHandler(new ErrorMessageEventHandler(ReportError));
				tRequest.SetTrackData(sCardNumber);
				sCardNumber = tRequest.GetPan();
				string sCardType = tRequest.GetCardType();
				Agreement[] aAgreements = FindAgreements(TransactionData.AgreementSelection.Credit, sCardType);
				// A null from FindAgreements, which it returns after an exception, is treated as
				// no matches.
				foreach (Agreement tAgreement in aAgreements ?? new Agreement[0])
				{
					// Every agreement matching both the agreement number and the card product
					// overwrites the account type, so the last match wins.
					if (tAgreement.GetAgreementNumber() == transaction.GetAgreementNumber() && tAgreement.GetCardProduct() == transaction.GetCardProduct())
					{
						transaction.SetAccountType(tAgreement.GetAccountType());
					}
				}
				tRequest.Dispose();
				tRequest = null;
			}

			string sOriginalCardNumber = currentMessage.GetField(StringResolver.Get(1586961881));
			if (sCardNumber == sOriginalCardNumber)
			{
				outcome = Outcome.Approved;
			}
			else
			{
				outcome = Outcome.Rejected;
			}
		}
		catch (Exception ex)
		{
			ReportError(StringResolver.Get(1586957095), ex.Message);
			outcome = Outcome.Aborted;
		}

		// The rules are checked only when the card match approved and nothing aborted.
		if (!transactionAborted && outcome == Outcome.Approved && !AreTransactionRulesMet())
		{
			outcome = Outcome.Rejected;
		}
	}

	/// <summary>
	/// Keeps at most ten rows. New rows get an index equal to the row count before the add (0 to
	/// 9). Once the table is full, the oldest row (the first of the view sorted by time) is
	/// overwritten. recordTable must already be loaded by ResetOrShowIdle(1).
	/// </summary>
	private void SaveSplitSale()
	{
		DataRow drSplitSale;
		if (recordTable.Rows.Count < 10)
		{
			drSplitSale = recordTable.NewRow();
			drSplitSale[StringResolver.Get(1586957060)] = recordTable.Rows.Count;
			recordTable.Rows.Add(drSplitSale);
		}
		else
		{
			// The reused row keeps its existing index value; only its amount, card reference and
			// time are replaced.
			drSplitSale = recordTable.DefaultView[0].Row;
		}
		drSplitSale[StringResolver.Get(1586958892)] = Amount;
		drSplitSale[StringResolver.Get(1586957307)] = transaction.GetPan(false);
		drSplitSale[StringResolver.Get(1586956511)] = DateTime.Now;
		// All three fields are written to the row before the table is persisted.
		storage.SaveSplitSale();
	}

	/// <summary>
	/// Sums the amount column over rows whose card reference equals this transaction's
	/// GetPan(false). For example, rows of 500 and 700 for this card and 300 for another return
	/// 1200. A row whose amount cannot be converted is reported and left out of the sum.
	/// </summary>
	private int SumSplitSaleAmount()
	{
		string sCardReference = transaction.GetPan(false);
		int iTotal = 0;
		foreach (DataRow drSplitSale in recordTable.Rows)
		{
			if (drSplitSale[StringResolver.Get(1586957307)].ToString() == sCardReference)
			{
				try
				{
					iTotal += Convert.ToInt32(drSplitSale[StringResolver.Get(1586958892)]);
				}
				catch (Exception ex)
				{
					ReportError(StringResolver.Get(1586957291), ex.Message);
					OnStatusUpdate(999, StringResolver.Get(1586957271) + ex.Message);
				}
			}
		}
		return iTotal;
	}

	/// <summary>
	/// Copies the first Debit agreement for the current AID into the transaction and returns
	/// whether one was found. The empty card type means FindAgreements applies no group filter.
	/// </summary>
	private bool LoadAgreement()
	{
		bool bFound = false;
		AuthorizationRequest tRequest = new AuthorizationRequest();
		tRequest.SetErrorHandler(new ErrorMessageEventHandler(ReportError));
		Agreement[] aAgreements = FindAgreements(TransactionData.AgreementSelection.Debit, string.Empty);
		if (aAgreements != null && aAgreements.Length > 0)
		{
			// When several agreements survive the filtering, the first in view order is used.
			currentApplication = aAgreements[0];
			transaction.SetAid(currentAid.GetAid());
			transaction.SetCardProduct(currentApplication.GetCardProduct());
			transaction.SetAgreementNumber(currentApplication.GetAgreementNumber());
			transaction.SetAcquirerId(currentApplication.GetAcquirerId());
			transaction.SetCurrencyCode(currentApplication.GetCurrencyCode());
			transaction.SetServiceCode(currentApplication.GetServiceCode());
			bFound = true;
		}
		else
		{
			bFound = false;
		}
		tRequest.Dispose();
		return bFound;
	}

	/// <summary>
	/// Narrows the BIN table view to matching agreements. Card-type codes map to one of two groups
	/// or none, and the rows are filtered by card number, and by scheme for Debit. Rows failing the
	/// check-digit tests, having no known agreement, or not best on two ranking columns are
	/// deleted. After the group filter, duplicate rows are removed and, for Debit, rows whose
	/// version is below the AID's minimum version are removed. The remaining rows are mapped to
	/// Agreement objects.
	/// </summary>
	private Agreement[] FindAgreements(TransactionData.AgreementSelection tSelection, string sCardType)
	{
		Agreement[] aAgreements = null;
		string sCardNumber = string.Empty;
		string sGroup = string.Empty;
		if (sCardType == StringResolver.Get(1586959414) || sCardType == StringResolver.Get(1586960556) || sCardType == StringResolver.Get(1586961881) || sCardType == StringResolver.Get(1586961873))
		{
			sGroup = StringResolver.Get(1586959414);
		}
		else if (sCardType == StringResolver.Get(1586957235) || sCardType == StringResolver.Get(1586957227) || sCardType == StringResolver.Get(1586957219))
		{
			sGroup = StringResolver.Get(1586960556);
		}

		try
		{
			sCardNumber = transaction.GetCardNumber();
			// Deleting through the view only marks table rows as deleted, and setting the
			// duplicate marker changes them. RejectChanges restores both, so each call starts from
			// the full table.
			configuration.BINTable.RejectChanges();
			DataView dvBins = configuration.BINTable.DefaultView;
			dvBins.RowFilter = string.Empty;
			// Single quotes are doubled because RowFilter string literals are delimited by them.
			string sFilterValue = sCardNumber.Replace("'", "''");
			string sFilter = StringResolver.Get(1586957211) + sFilterValue + StringResolver.Get(1586957192);
			sFilter = sFilter + StringResolver.Get(1586957184) + sFilterValue + StringResolver.Get(1586957192);
			if (sCardNumber.Length != 16)
			{
				sFilter += StringResolver.Get(1586967655);
			}
			sFilter += StringResolver.Get(1586967626);
			// The Debit scheme clause reads currentAid, so currentAid must be set for a Debit
			// lookup.
			if (tSelection == TransactionData.AgreementSelection.Debit)
			{
				sFilter = sFilter + StringResolver.Get(1586967603) + currentAid.GetScheme() + StringResolver.Get(1586957192);
			}
			dvBins.RowFilter = sFilter;

			DataRowView drvBin;
			// Both checks are computed once. A row is dropped only when its type column holds one
			// of two particular values and its checks fail: one value needs the first check, the
			// other needs both. Any other value keeps the row.
			bool bFirstCheck = IsLuhnValid(1);
			bool bSecondCheck = IsLuhnValid(2);
			// Deleted rows leave the view at once and shift later indexes, so every deleting loop
			// runs from the end.
			for (int iIndex = dvBins.Count - 1; iIndex >= 0; iIndex--)
			{
				bool bKeep = true;
				drvBin = dvBins[iIndex];
				if (drvBin[StringResolver.Get(1586960073)].ToString() != StringResolver.Get(1586959414))
				{
					if (drvBin[StringResolver.Get(1586960073)].ToString() == StringResolver.Get(1586960556))
					{
						bKeep = bFirstCheck;
					}
					else if (drvBin[StringResolver.Get(1586960073)].ToString() == StringResolver.Get(1586961881))
					{
						bKeep = bFirstCheck && bSecondCheck;
					}
				}
				if (!bKeep)
				{
					drvBin.Delete();
				}
			}

			// A row survives only when its agreement id is a key in some AgreementInfo's agreement
			// table. If none survive, AGREEMENT_NOT_FOUND is recorded.
			if (dvBins.Count > 0)
			{
				for (int iIndex = dvBins.Count - 1; iIndex >= 0; iIndex--)
				{
					drvBin = dvBins[iIndex];
					string sAgreementId = drvBin[StringResolver.Get(1586960005)].ToString();
					bool bMissing = true;
					foreach (DictionaryEntry deInfo in configuration.AgreementInfoItems)
					{
						Hashtable htAgreements = ((AgreementInfo)deInfo.Value).GetAgreements();
						if (htAgreements.ContainsKey(sAgreementId))
						{
							bMissing = false;
							break;
						}
					}
					if (bMissing)
					{
						drvBin.Delete();
					}
				}
				if (dvBins.Count == 0)
				{
					OnStatusUpdate(1, StringResolver.Get(1586967579) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
					RecordFailure(FailureCodes.AGREEMENT_NOT_FOUND);
				}
			}

			// The last row's value is the reference, and rows whose value compares lower
			// (culture-sensitive) are deleted. For example, "A","C","B" keeps "C" and "B", since
			// the reference is not updated inside the loop. With no row left, dvBins[-1] throws
			// and the method returns null through the handler.
			string sBest = dvBins[dvBins.Count - 1][StringResolver.Get(1586960121)].ToString();
			if (dvBins.Count > 1)
			{
				for (int iIndex = dvBins.Count - 1; iIndex >= 0; iIndex--)
				{
					drvBin = dvBins[iIndex];
					if (string.Compare(sBest, drvBin[StringResolver.Get(1586960121)].ToString()) > 0)
					{
						drvBin.Delete();
					}
				}
			}

			// The same reference pruning is repeated on the second ranking column.
			if (dvBins.Count > 1)
			{
				sBest = dvBins[dvBins.Count - 1][StringResolver.Get(1586960106)].ToString();
				for (int iIndex = dvBins.Count - 1; iIndex >= 0; iIndex--)
				{
					drvBin = dvBins[iIndex];
					if (string.Compare(sBest, drvBin[StringResolver.Get(1586960106)].ToString()) > 0)
					{
						drvBin.Delete();
					}
				}
			}

			// With a group, a row is deleted only when its second ranking column does not end in
			// the resolved value left-padded with '9' to 17 characters and its group column
			// differs.
			if (sGroup != string.Empty)
			{
				for (int iIndex = dvBins.Count - 1; iIndex >= 0; iIndex--)
				{
					drvBin = dvBins[iIndex];
					if (!drvBin[StringResolver.Get(1586960106)].ToString().EndsWith(StringResolver.Get(1586967552).PadLeft(17, '9')) && drvBin[StringResolver.Get(1586960193)].ToString() != sGroup)
					{
						drvBin.Delete();
					}
				}
			}

			// Each row's key is four columns concatenated. Every later row sharing a key with an
			// earlier one gets the marker value, so for keys K1, K2, K1 only the third row is
			// marked and the first occurrence stays.
			if (dvBins.Count > 1)
			{
				string[] aKeys = new string[dvBins.Count];
				for (int iIndex = 0; iIndex < dvBins.Count; iIndex++)
				{
					drvBin = dvBins[iIndex];
					aKeys[iIndex] = drvBin[StringResolver.Get(1586960121)].ToString() + drvBin[StringResolver.Get(1586960106)].ToString() + drvBin[StringResolver.Get(1586960232)].ToString() + drvBin[StringResolver.Get(1586960212)].ToString();
				}
				for (int iFirst = 0; iFirst < aKeys.Length; iFirst++)
				{
					for (int iSecond = iFirst + 1; iSecond < dvBins.Count; iSecond++)
					{
						drvBin = dvBins[iSecond];
						if (aKeys[iFirst] == drvBin[StringResolver.Get(1586960121)].ToString() + drvBin[StringResolver.Get(1586960106)].ToString() + drvBin[StringResolver.Get(1586960232)].ToString() + drvBin[StringResolver.Get(1586960212)].ToString())
						{
							drvBin[StringResolver.Get(1586960143)] = StringResolver.Get(1586967800);
						}
					}
				}
			}

			// Marked rows are removed, with the marker compared case-insensitively.
			for (int iIndex = dvBins.Count - 1; iIndex >= 0; iIndex--)
			{
				drvBin = dvBins[iIndex];
				if (string.Compare(StringResolver.Get(1586967800), drvBin[StringResolver.Get(1586960143)].ToString(), true) == 0)
				{
					drvBin.Delete();
				}
			}

			// This pruning depends on the transaction's own selection, not on tSelection. It
			// deletes rows whose version compares below the AID's minimum.
			if (dvBins.Count > 1 && transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Debit)
			{
				for (int iIndex = dvBins.Count - 1; iIndex >= 0; iIndex--)
				{
					drvBin = dvBins[iIndex];
					if (string.Compare(currentAid.GetMinimumVersion(), drvBin[StringResolver.Get(1586960177)].ToString(), true) > 0)
					{
						drvBin.Delete();
					}
				}
			}

			// Each entry is looked up in BINItems by the row's key column, in view order.
			ArrayEx.Resize<Agreement>(ref aAgreements, dvBins.Count);
			for (int iIndex = 0; iIndex < aAgreements.Length; iIndex++)
			{
				aAgreements[iIndex] = (Agreement)configuration.BINItems[dvBins[iIndex][StringResolver.Get(1586959878)]];
			}
		}
		catch (Exception ex)
		{
			ReportError(StringResolver.Get(1586967780), ex.Message);
			aAgreements = null;
			logger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.Exception, StringResolver.Get(1586967748) + ex.Message + StringResolver.Get(1586955295) + ex.StackTrace.ToString());
		}
		return aAgreements;
	}

	/// <summary>
	/// Builds a fixed-width header: name 25, address 30, city 25, postal code 5, phone 12
	/// characters (97 in all), followed by a resolved suffix.
	/// </summary>
	private string BuildMerchantHeader()
	{
		string sHeader = string.Empty;
		sHeader += configuration.MerchantName.PadRight(25).Substring(0, 25);
		sHeader += configuration.MerchantAddress.PadRight(30).Substring(0, 30);
		string sPostalCode = null;
		try
		{
			sPostalCode = configuration.MerchantPostalCode.PadRight(5).Substring(0, 5);
		}
		catch (Exception ex)
		{
			ReportError(StringResolver.Get(1586967713), ex.Message);
		}

		// When the postal code cannot be read, it is taken from the city field: up to five ASCII
		// digits become the code and the other characters become the city. For example, "AB
		// 1234567" gives city "AB" and code "12345", and "67" is dropped.
		if (sPostalCode != null)
		{
			sHeader += configuration.MerchantCity.PadRight(25).Substring(0, 25);
			sHeader += sPostalCode;
		}
		else
		{
			string sCity = string.Empty;
			string sCityField = configuration.MerchantCity;
			sPostalCode = string.Empty;
			for (int iIndex = 0; iIndex < sCityField.Length; iIndex++)
			{
				string sCharacter = sCityField.Substring(iIndex, 1);
				// Non-ASCII characters encode as '?', so they never count as digits and stay in
				// the city.
				byte[] aBytes = Encoding.ASCII.GetBytes(sCharacter);
				if (aBytes[0] >= 0x30 && aBytes[0] < 0x3A)
				{
					if (sPostalCode.Length < 5)
					{
						sPostalCode += sCharacter;
					}
				}
				else
				{
					sCity += sCharacter;
				}
			}
			sHeader += sCity.Trim().PadRight(25);
			sHeader += sPostalCode.PadRight(5);
		}
		sHeader += configuration.MerchantPhone.PadRight(12).Substring(0, 12);
		// In the fallback branch the city is not truncated, so a city longer than 25 characters
		// pushes the total past 97 and this cut removes the excess from the phone at the end.
		sHeader = sHeader.Substring(0, 97);
		sHeader += StringResolver.Get(1586967687);
		return sHeader;
	}

	/// <summary>
	/// Concatenates single resolved codes: a fixed prefix and value, a fallback flag, an
	/// agreement-selection code (default as None), the terminal mode's numeric enum value, a code
	/// for the mode's class, and three fixed trailers.
	/// </summary>
	private string BuildStatusString()
	{
		string sStatus = string.Empty;
		sStatus += StringResolver.Get(1586967934);
		sStatus += StringResolver.Get(1586959414);
		if (transaction.IsFallback())
		{
			sStatus += StringResolver.Get(1586960556);
		}
		else
		{
			sStatus += StringResolver.Get(1586959414);
		}

		switch (transaction.GetAgreementSelection())
		{
			case TransactionData.AgreementSelection.None:
				sStatus += StringResolver.Get(1586959414);
				break;
			case TransactionData.AgreementSelection.Debit:
				sStatus += StringResolver.Get(1586957235);
				break;
			case TransactionData.AgreementSelection.Credit:
				sStatus += StringResolver.Get(1586961881);
				break;
			case TransactionData.AgreementSelection.Combined:
				sStatus += StringResolver.Get(1586957227);
				break;
			case TransactionData.AgreementSelection.Other:
				sStatus += StringResolver.Get(1586967923);
				break;
			default:
				sStatus += StringResolver.Get(1586959414);
				break;
		}

		sStatus += (int)transaction.GetTerminalMode();
		if (transaction.GetTerminalMode() == TransactionData.TerminalMode.Chip || transaction.GetTerminalMode() == TransactionData.TerminalMode.Contactless)
		{
			sStatus += StringResolver.Get(1586960556);
		}
		else if (transaction.GetTerminalMode() == TransactionData.TerminalMode.Manual)
		{
			sStatus += StringResolver.Get(1586961865);
		}
		else if (transaction.GetTerminalMode() == TransactionData.TerminalMode.None || transaction.GetTerminalMode() == TransactionData.TerminalMode.Magstripe)
		{
			sStatus += StringResolver.Get(1586959414);
		}
		else
		{
			sStatus += StringResolver.Get(1586957235);
		}
		sStatus += StringResolver.Get(1586961873);
		sStatus += StringResolver.Get(1586961865);
		sStatus += StringResolver.Get(1586967915);
		return sStatus;
	}

	private bool VerifyAuthorizationCode(string sCode, ref Itos.EMVCertificateType tCertificateType)
	{
		// The code is normalized to six characters: longer codes are cut, shorter ones are
		// left-padded with spaces ("12" becomes "    12"), and null becomes a sentinel value.
		if (sCode != null && sCode.Length > 6)
		{
			sCode = sCode.Substring(0, 6);
		}
		if (sCode != null)
		{
			sCode = sCode.PadLeft(6, ' ');
		}
		else
		{
			sCode = StringResolver.Get(1586967907);
		}
		// The forced-acceptance value is never stored as the approval code.
		if (sCode != StringResolver.Get(1586967894))
		{
			transaction.SetApprovalCode(sCode);
		}

		bool bAccepted;
		// Four cases. The sentinel declines with 910 and AAC, and the forced value approves with 0
		// and TC when AllowForcedAcceptance is set. A failed checksum for an AID that requires one
		// declines with 910. Anything else approves as a manual authorization with 107. The forced
		// value without permission falls through to the last two cases.
		if (sCode == StringResolver.Get(1586967907))
		{
			transaction.SetResponseCode(910);
			bAccepted = false;
			tCertificateType = Itos.EMVCertificateType.AAC;
			outcome = Outcome.Declined;
			OnStatusUpdate(1, StringResolver.Get(1586967881) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
			RecordFailure(FailureCodes.CANCEL_ON_TERMINAL);
		}
		else if (sCode == StringResolver.Get(1586967894) && configuration.AllowForcedAcceptance)
		{
			transaction.SetForcedAcceptance(true);
			tCertificateType = Itos.EMVCertificateType.TC;
			OnStatusUpdate(1, StringResolver.Get(1586967858) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
			transaction.SetCardAction(TransactionData.CardAction.ForcedAcceptance);
			transaction.SetResponseCode(0);
			outcome = Outcome.Approved;
			bAccepted = true;
		}
		else if (sCode != StringResolver.Get(1586967907) && currentAid.RequiresChecksum() && !IsChecksumValid(1, sCode.Trim()))
		{
			transaction.SetResponseCode(910);
			bAccepted = false;
			tCertificateType = Itos.EMVCertificateType.AAC;
			outcome = Outcome.Declined;
			OnStatusUpdate(1, StringResolver.Get(1586967825) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
			RecordFailure(FailureCodes.AUTHORIZATION_CODE_CHECKSUM_MISMATCH);
			transactionState = TransactionState.ChecksumDoesNotMatch;
			OnTransactionState();
		}
		else
		{
			tCertificateType = Itos.EMVCertificateType.TC;
			OnStatusUpdate(1, StringResolver.Get(1586968051) + fi.zenleren.EMVLumoUtil.Debugging.DebugPrintTrace());
			transaction.SetCardAction(TransactionData.CardAction.ManualAuthorization);
			transaction.SetResponseCode(107);
			outcome = Outcome.Approved;
			bAccepted = true;
		}
		return bAccepted;
	}

	/// <summary>
	/// Negative result codes, and codes from 300 to 1099, need manual authorization, since the
	/// three comparisons together mean &gt;= 300. Codes 0 to 299 approve directly, and codes of
	/// 1100 or more are only reported and also approve. For example, -1 or 500 asks for a code,
	/// while 150 or 1200 returns true.
	/// </summary>
	private bool CheckOnlineAuthorization(ref int iResultCode)
	{
		bool bApproved = false;
		bool bNeedsAuthorization = false;
		try
		{
			iResultCode = ComputeResultCode();
			if (iResultCode < 0)
			{
				bNeedsAuthorization = true;
			}
			else if (iResultCode >= 100 && iResultCode >= 200 && iResultCode >= 300)
			{
				if (iResultCode < 1000)
				{
					bNeedsAuthorization = true;
				}
				else if (iResultCode < 1100)
				{
					bNeedsAuthorization = true;
				}
				else
				{
					OnStatusUpdate(1610, StringResolver.Get(1586968027) + iResultCode.ToString());
				}
			}

			// An already authorized transaction never asks for a manual code.
			if (transaction.IsAuthorized())
			{
				bNeedsAuthorization = false;
			}

			if (bNeedsAuthorization)
			{
				// The approval code is cleared before the request, so only a code returned by the
				// request and accepted by VerifyAuthorizationCode is stored.
				string sAuthorizationCode = string.Empty;
				transaction.SetApprovalCode(string.Empty);
				RequestManualAuthorization(configuration.MerchantID, FormatAmount(Amount), agreementInfo.GetTerminalId(), ref sAuthorizationCode, iResultCode);
				Itos.EMVCertificateType tCertificateType = Itos.EMVCertificateType.AAC;
				bApproved = VerifyAuthorizationCode(sAuthorizationCode, ref tCertificateType);
			}
			else
			{
				bApproved = true;
			}
		}
		catch (Exception ex)
		{
			ReportError(StringResolver.Get(1586967974), ex.Message);
			bApproved = false;
			logger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.Exception, StringResolver.Get(1586967947) + ex.Message + StringResolver.Get(1586955295) + ex.StackTrace);
		}
		return bApproved;
	}

	/// <summary>
	/// Only Authorize's integer return is used; the response text it fills is discarded.
	/// </summary>
	private int ComputeResultCode()
	{
		string sResponse = string.Empty;
		return Authorize(ref sResponse);
	}
}
