/*
 * Drives the two non-chip ways of choosing a payment application: a keyed-in card number and a
 * magnetic-stripe swipe. Both flows mark the terminal as non-chip and find the matching
 * agreements, choosing one through a menu when several match. They copy its attributes onto the
 * shared transaction and look up its AID entry. They then run the hotcard, expiry and
 * transaction-rule checks before taking a sequence number, building a session id and, when needed,
 * asking for online authorization. Each step is guarded by the shared transactionAborted flag and
 * a local status, so a failure skips every later step, and results are reported only through the
 * outcome field and recorded failure codes.
 */
using System;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using static fi.zenleren.EMVLumoCore.Terminal;

	internal sealed partial class ApplicationSelector
	{
		/// <summary>
		/// Runs the keyed-in flow on the shared transaction and sets this.outcome; it returns
		/// nothing, so callers read outcome, transactionAborted and failureCodes. Outcome stays
		/// untouched when the flow aborts before a branch assigns it.
		/// </summary>
		private void RunKeyedInTransaction()
		{
			Itos.ItosStatus status = Itos.ItosStatus.ERROR;
			this.transaction.SetAgreementSelection(TransactionData.AgreementSelection.KeyedIn);
			this.transaction.SetTerminalMode(TransactionData.TerminalMode.NonChip);
			this.ShowTransactionPrompt(true);
			this.ReadCardNumber();
			// Every keyed-in transaction except Refund_Cancel is marked to go online before
			// agreements are searched; refunds keep whatever card action they already had.
			if (this.transactionType != TransactionTypes.Refund_Cancel)
			{
				this.transaction.SetCardAction(TransactionData.CardAction.GoOnline);
			}

			// The abort flag is checked after the card number is read, so nothing below runs once
			// it is set.
			if (!this.transactionAborted)
			{
				this.transactionState = TransactionState.SelectApplication;
				this.OnTransactionState();
				// The keyed-in search passes an empty PAN prefix, unlike the swipe flow, which
				// passes the prefix parsed from the track.
				Agreement[] array = this.FindAgreements(TransactionData.AgreementSelection.KeyedIn, string.Empty);
				int num = 0;
				// A null result is a hard failure (recorded and aborted), whereas an empty array
				// is handled further down according to earlier failure codes.
				if (array == null)
				{
					this.OnStatusUpdate(1, "No applications found" + Debugging.DebugPrintTrace());
					this.RecordFailure(FailureCodes.AGREEMENT_NOT_FOUND);
					this.transactionAborted = true;
					status = Itos.ItosStatus.ERROR;
				}
				else
				{
					// With one agreement index 0 is used without prompting; the menu appears only
					// for two or more, and the abort flag is rechecked afterwards because the
					// selection may end the transaction.
					if (array.Length > 1)
					{
						num = this.SelectMenuItem(array);
					}
					if (!this.transactionAborted)
					{
						if (array.Length == 0)
						{
							// An empty list with AGREEMENT_NOT_FOUND already recorded yields
							// NOT_FOUND and a soft-error outcome without setting the abort flag;
							// the non-OK status alone keeps later steps from running. Any other
							// empty list aborts with the timeout outcome.
							if (this.failureCodes.ContainsValue(FailureCodes.AGREEMENT_NOT_FOUND))
							{
								status = Itos.ItosStatus.NOT_FOUND;
								this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
							}
							else
							{
								status = Itos.ItosStatus.ERROR;
								this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR_SUSA_TIMEOUT;
								this.transactionAborted = true;
							}
						}
						else
						{
							// The chosen agreement's codes are copied onto the transaction before
							// any check, so they stay set even if a later check fails.
							this.currentApplication = array[num];
							status = Itos.ItosStatus.OK;
							this.transaction.SetTransactionCode(this.currentApplication.GetTransactionCode());
							this.transaction.SetSufSociety(this.currentApplication.GetSociety());
							this.transaction.SetAppId(this.currentApplication.GetApplicationId());
							this.transaction.SetAppVersion(this.currentApplication.GetAppVersion());
							this.transaction.SetSufBinInfo(this.currentApplication.GetBinInfo());
							this.transaction.SetSufLoggingStatus(this.currentApplication.GetLoggingStatus());
							// A null AIDItems table leaves the entry null, which aborts the
							// transaction just below.
							this.currentAid = null;
							if (this.configuration.AIDItems != null)
							{
								this.currentAid = (AidEntry)this.configuration.AIDItems[this.currentApplication.GetApplicationId()];
							}
							if (this.currentAid != null)
							{
								status = Itos.ItosStatus.OK;
								this.SelectAgreement();
							}
							else
							{
								status = Itos.ItosStatus.ERROR;
								this.transactionAborted = true;
							}
							bool flag = false;
							// Visual identification is called whether or not an AID entry was
							// found; a false flag after the callback means the operator cancelled.
							this.OnVisualIdentification(this.currentApplication.GetTransactionCode(), ref flag);
							if (!flag)
							{
								status = Itos.ItosStatus.ERROR;
								this.OnStatusUpdate(1, "Cancel on API" + Debugging.DebugPrintTrace());
								this.RecordFailure(FailureCodes.CANCEL_ON_API);
								this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
							}
							// A hotcard hit always ends the flow with a soft error. If the
							// transaction already has a number, a session id is created first when
							// none exists, so the financial request can be sent for the rejected
							// card.
							if (!this.transactionAborted && status == Itos.ItosStatus.OK && this.CheckBlacklist())
							{
								if (this.transaction.GetTransactionNumber() != -1)
								{
									if (this.sessionId == string.Empty)
									{
										this.UpdateSequenceNumber();
										this.sessionId = this.BuildTransactionId();
									}
									this.SendFinancialRequest();
								}
								status = Itos.ItosStatus.ERROR;
								this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
							}
							// IsCardExpired runs first and records EXPIRED_CARD whenever the card
							// is expired; only agreements with the special logging status stop
							// here, and others continue with that failure code still recorded.
							if (!this.transactionAborted && status == Itos.ItosStatus.OK && this.IsCardExpired() && this.IsSpecialAgreement())
							{
								status = Itos.ItosStatus.ERROR;
								this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
							}
							if (!this.transactionAborted && status == Itos.ItosStatus.OK && !this.AreTransactionRulesMet())
							{
								status = Itos.ItosStatus.ERROR;
								this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
							}
							// For refunds and cancellations the cardholder choice is applied only
							// after every rule check has passed.
							if (!this.transactionAborted && status == Itos.ItosStatus.OK && (this.transactionType == TransactionTypes.Refund_Cancel))
							{
								this.ApplyCardholderChoice();
							}
						}
					}
				}
				// resultCode stays -1 unless online authorization runs, so a keyed-in refund,
				// which skips authorization, reaches the final check with -1 and gets
				// MOVE_SELECT_ONLINE_AUTHORIZED.
				int resultCode = -1;
				if (!this.transactionAborted && status == Itos.ItosStatus.OK)
				{
					// A fresh sequence number and session id are taken for every successful
					// selection; failing to get a number aborts.
					if (!this.UpdateSequenceNumber())
					{
						this.transactionAborted = true;
						status = Itos.ItosStatus.ERROR;
					}
					else
					{
						this.sessionId = this.BuildTransactionId();
						status = Itos.ItosStatus.OK;
					}
					if (this.currentAid != null)
					{
						// The AID entry is marked used even if getting the sequence number failed
						// just above.
						this.currentAid.MarkUsed();
					}
					if (status == Itos.ItosStatus.OK && this.transactionType != TransactionTypes.Refund_Cancel)
					{
						// resultCode is written by the authorization call; a false return aborts
						// whatever the code is.
						if (this.CheckOnlineAuthorization(ref resultCode))
						{
							status = Itos.ItosStatus.OK;
						}
						else
						{
							status = Itos.ItosStatus.ERROR;
							this.transactionAborted = true;
						}
					}
				}
				if (!this.transactionAborted && status == Itos.ItosStatus.OK)
				{
					// A resultCode of 100 or more becomes a soft offline error unless the card
					// action is already decline or approve offline; e.g. 0 gives
					// MOVE_SELECT_ONLINE_AUTHORIZED, 105 gives MOVE_SELECT_SOFT_ERROR_OFFLINE.
					if (resultCode >= 100 && this.transaction.GetCardAction() != TransactionData.CardAction.DeclineOffline && this.transaction.GetCardAction() != TransactionData.CardAction.ApproveOffline)
					{
						this.outcome = ApplicationSelector.Outcome.MOVE_SELECT_SOFT_ERROR_OFFLINE;
						return;
					}
					this.outcome = ApplicationSelector.Outcome.MOVE_SELECT_ONLINE_AUTHORIZED;
				}
			}
		}

		/// <summary>
		/// Checks the last digit of the stored PAN, or of the part scheme 2 keeps, against a check
		/// digit computed from the digits before it; s selects the scheme, and 0 accepts any PAN
		/// unchecked. There is no exception handling, so a PAN too short for the substrings throws
		/// to the caller.
		/// </summary>
		private bool IsLuhnValid(int s)
		{
			if (s == 0)
			{
				return true;
			}
			bool result = false;
			string text = this.transaction.GetPan();
			// Scheme 2 skips the first four characters and keeps at most the next eleven, whose
			// last character becomes the digit checked.
			if (s == 2)
			{
				text = text.Substring(4);
				if (text.Length > 11)
				{
					text = text.Substring(0, 11);
				}
			}
			string text2 = "3231323231323231323231323231323";
			if (s == 2)
			{
				text2 = "98765432109876543210";
			}
			// Right-aligns the weight string to the digits: scheme 1 keeps its last text.Length
			// characters, scheme 2 one character fewer.
			text2 = text2.Substring(text2.Length - text.Length - 1 + s);
			int num = 0;
			string text3 = string.Empty;
			// Walks from the digit before the check digit back to the first; index i-1 is the data
			// digit, and its weight comes from index i (scheme 1) or i-1 (scheme 2).
			for (int i = text.Length - 1; i > 0; i--)
			{
				if (s == 1)
				{
					// Scheme 1 appends each product's decimal digits to a string, so a product of
					// 12 adds 1 and 2 to the sum below rather than 12.
					text3 += (Convert.ToInt32(text.Substring(i - 1, 1)) * Convert.ToInt32(text2.Substring(i, 1))).ToString();
				}
				else if (s == 2)
				{
					num += Convert.ToInt32(text.Substring(i - 1, 1)) * Convert.ToInt32(text2.Substring(i - 1, 1));
				}
			}
			if (s == 1)
			{
				for (int i = 0; i < text3.Length; i++)
				{
					num += Convert.ToInt32(text3.Substring(i, 1));
				}
			}
			// The check digit is the distance up to the next multiple of ten: a sum of 37 gives 40
			// - 37 = 3, and a sum of 40 gives 0.
			double num2 = Math.Ceiling((double)num / 10.0);
			text3 = (num2 * 10.0 - (double)num).ToString();
			// The comparison is on strings, so the last character must be exactly that single
			// digit.
			if (text.Substring(text.Length - 1, 1) == text3)
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Runs the same check-digit computation as IsLuhnValid on a PAN passed in, but any
		/// exception, such as from a too-short or non-numeric PAN, is reported and returned as
		/// false.
		/// </summary>
		private bool IsChecksumValid(int s, string pan)
		{
			bool result;
			try
			{
				if (s == 0)
				{
					result = true;
				}
				else
				{
					bool flag = false;
					string text = pan;
					if (s == 2)
					{
						text = text.Substring(4);
						if (text.Length > 11)
						{
							text = text.Substring(0, 11);
						}
					}
					string text2 = "3231323231323231323231323231323";
					if (s == 2)
					{
						text2 = "98765432109876543210";
					}
					text2 = text2.Substring(text2.Length - text.Length - 1 + s);
					int num = 0;
					string text3 = string.Empty;
					for (int i = text.Length - 1; i > 0; i--)
					{
						if (s == 1)
						{
							text3 += (Convert.ToInt32(text.Substring(i - 1, 1)) * Convert.ToInt32(text2.Substring(i, 1))).ToString();
						}
						else if (s == 2)
						{
							num += Convert.ToInt32(text.Substring(i - 1, 1)) * Convert.ToInt32(text2.Substring(i - 1, 1));
						}
					}
					if (s == 1)
					{
						for (int i = 0; i < text3.Length; i++)
						{
							num += Convert.ToInt32(text3.Substring(i, 1));
						}
					}
					double num2 = Math.Ceiling((double)num / 10.0);
					text3 = (num2 * 10.0 - (double)num).ToString();
					if (text.Substring(text.Length - 1, 1) == text3)
					{
						flag = true;
					}
					result = flag;
				}
			}
			catch (Exception ex)
			{
				this.ReportError("CheckPanChecksum", ex.Message);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Applies the AID entry's permissions and amount limits in order and stops at the first
		/// failure, recording its failure code. Both callers reach it only while status is OK,
		/// which requires currentAid and currentApplication to be set.
		/// </summary>
		private bool AreTransactionRulesMet()
		{
			if ((this.transactionType == TransactionTypes.CashWithdrawal) && !this.currentAid.IsCashWithdrawalAllowed())
			{
				this.OnStatusUpdate(1, "Cashwithdrawal not allowed" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.CASHWITHDRAWAL_NOT_ALLOWED);
				return false;
			}
			// At most one of the four Refund_Cancel branches applies, chosen by the decision code;
			// other decision codes pass this part unchecked.
			if ((this.transactionType == TransactionTypes.Refund_Cancel) && (this.transaction.GetDecisionCode() == TransactionData.DecisionCode.Cancellation))
			{
				if (!this.currentAid.IsCancellationAllowed())
				{
					this.OnStatusUpdate(1, "Cancellation not allowed" + Debugging.DebugPrintTrace());
					this.RecordFailure(FailureCodes.CANCELLATION_NOT_ALLOWED);
					return false;
				}
			}
			else if ((this.transactionType == TransactionTypes.Refund_Cancel) && (this.transaction.GetDecisionCode() == TransactionData.DecisionCode.PartialCancellation))
			{
				if (!this.currentAid.IsPartialCancellationAllowed())
				{
					this.OnStatusUpdate(1, "Partial cancellation not allowed" + Debugging.DebugPrintTrace());
					this.RecordFailure(FailureCodes.PARTIAL_CANCELLATION_NOT_ALLOWED);
					return false;
				}
			}
			else if ((this.transactionType == TransactionTypes.Refund_Cancel) && (this.transaction.GetDecisionCode() == TransactionData.DecisionCode.Refund))
			{
				if (!this.currentAid.IsRefundAllowed())
				{
					this.OnStatusUpdate(1, "Refund not allowed" + Debugging.DebugPrintTrace());
					this.RecordFailure(FailureCodes.REFUND_NOT_ALLOWED);
					return false;
				}
			}
			else if ((this.transactionType == TransactionTypes.Refund_Cancel) && (this.transaction.GetDecisionCode() == TransactionData.DecisionCode.PartialRefund) && !this.currentAid.IsPartialRefundAllowed())
			{
				this.OnStatusUpdate(1, "Partial refund not allowed" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.PARTIAL_REFUND_NOT_ALLOWED);
				return false;
			}
			if ((this.transaction.GetAgreementSelection() == TransactionData.AgreementSelection.KeyedIn) && !this.currentAid.IsKeyingInAllowed())
			{
				this.OnStatusUpdate(1, "Keying in not allowed" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.KEYING_IN_NOT_ALLOWED);
				return false;
			}
			// The maximum itself is allowed: with a maximum of 1000, an amount of 1000 passes and
			// 1001 fails.
			if ((this.transactionType == TransactionTypes.Purchase) && this.currentAid.HasMaximumLimit() && (this.Amount > this.currentAid.GetMaximumLimit()))
			{
				this.OnStatusUpdate(1, "Purchase maximum limit exceeded" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.PURCHASE_MAX_LIMIT_EXCEEDED);
				return false;
			}
			// Reaching the online limit never fails the check; it only marks the transaction
			// forced online, and that flag stays set even if the minimum check below then fails.
			if (this.currentAid.HasOnlineLimit() && (this.Amount >= this.currentAid.GetOnlineLimit()))
			{
				this.transaction.SetForcedOnline(true);
			}
			if (((this.transactionType == TransactionTypes.Purchase) && this.currentAid.HasMinimumLimit()) && (this.Amount < this.currentAid.GetMinimumLimit()))
			{
				this.OnStatusUpdate(1, "Purchase minimum limit exceeded" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.PURCHASE_MIN_LIMIT_EXCEEDED);
				return false;
			}
			// The agreement's own minimum amount fails silently, with no status update or failure
			// code.
			if ((this.transactionType == TransactionTypes.Purchase) && (this.Amount < this.currentApplication.GetMinimumAmount()))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// True when the agreement's PAN range ends with a fixed padded pattern; the swipe flow
		/// treats such cards specially.
		/// </summary>
		private bool IsPlaceholderCard()
		{
			return this.currentApplication.GetPanRange().EndsWith("9871007060099999".PadLeft(17, '9'));
		}

		/// <summary>
		/// A match with this fixed logging code makes an expired card a hard stop in both flows.
		/// </summary>
		private bool IsSpecialAgreement()
		{
			return this.currentApplication.GetLoggingStatus() == "030";
		}

		/// <summary>
		/// Builds the current year and month as a four-digit YYMM number and compares it with the
		/// two expiry elements formatted the same way; only a current value greater than the expiry
		/// counts as expired, so a card is valid through its expiry month. Certain out-of-range
		/// element values also count as expired, and every expired result records EXPIRED_CARD.
		/// </summary>
		private bool IsCardExpired()
		{
			string value = DateTime.Now.Year.ToString().PadLeft(4, '0').Substring(2) + DateTime.Now.Month.ToString().PadLeft(2, '0');
			string str = this.transaction.GetExpiryDate()[0].ToString("D2") + this.transaction.GetExpiryDate()[1].ToString("D2");
			if ((((this.transaction.GetExpiryDate()[0] > 128) || (this.transaction.GetExpiryDate()[1] < 1)) || (this.transaction.GetExpiryDate()[1] > 18)) || (Convert.ToInt32(value) > Convert.ToInt32(str)))
			{
				this.OnStatusUpdate(1, "Card is expired" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.EXPIRED_CARD);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true only for the three hotcard codes, each of which records its failure and
		/// sets the same SUF status; the police and take-card codes also fire the hot-card callback
		/// with translated texts. A lookup error is recorded but returns false, so the transaction
		/// continues.
		/// </summary>
		private bool CheckBlacklist()
		{
			TransactionData.BlacklistControlCodes blacklistControlCodes = this.LookupHotcard();
			int num = 0;
			bool result = false;
			switch (blacklistControlCodes)
			{
			case TransactionData.BlacklistControlCodes.ERROR:
				this.OnStatusUpdate(1, "Blacklist Control failed" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.BLACKLIST_FAILURE);
				result = false;
				break;
			case TransactionData.BlacklistControlCodes.PASSED:
				result = false;
				break;
			case TransactionData.BlacklistControlCodes.HOTCARD_CALL_POLICE:
				this.OnStatusUpdate(1, "Card is on blacklist and we must call the police" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.CARD_ON_BLACKLIST_CALL_POLICE);
				this.OnHotCardAction((int)blacklistControlCodes, this.Translate(this.configuration.DefaultLanguage, StringResolver.Get(1586969525), StringResolver.Get(1586969493)), this.Translate(this.configuration.DefaultLanguage, StringResolver.Get(1586969736), StringResolver.Get(1586969952)), ref num);
				this.transaction.SetSufStatus(1153);
				result = true;
				break;
			case TransactionData.BlacklistControlCodes.HOTCARD_TAKE_CARD:
				this.OnStatusUpdate(1, "Card is on blacklist and we must take the card" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.CARD_ON_BLACKLIST_TAKE_CARD);
				this.OnHotCardAction((int)blacklistControlCodes, this.Translate(this.configuration.DefaultLanguage, StringResolver.Get(1586969817), StringResolver.Get(1586969781)), this.Translate(this.configuration.DefaultLanguage, StringResolver.Get(1586969736), StringResolver.Get(1586969952)), ref num);
				this.transaction.SetSufStatus(1153);
				result = true;
				break;
			case TransactionData.BlacklistControlCodes.HOTCARD:
				this.OnStatusUpdate(1, "Card is on blacklist" + Debugging.DebugPrintTrace());
				this.RecordFailure(FailureCodes.CARD_ON_BLACKLIST);
				this.transaction.SetSufStatus(1153);
				result = true;
				break;
			case TransactionData.BlacklistControlCodes.NOT_STARTED:
				result = false;
				break;
			default:
				result = false;
				break;
			}
			return result;
		}

		/// <summary>
		/// Looks up the PAN right-padded with zeros to 19 characters (empty when there is none) and
		/// turns the first matching row's control string into a code: -1 when the query returns
		/// null, 0 when it returns no rows.
		/// </summary>
		private TransactionData.BlacklistControlCodes LookupHotcard()
		{
			string text = string.Empty;
			text = (this.transaction.GetPan() ?? string.Empty);
			text = text.PadRight(19, '0');
			System.Data.DataTable hotcards = storage.GetHotcards(text);
			int num;
			if (hotcards == null)
			{
				num = -1;
			}
			else if (hotcards.Rows.Count == 0)
			{
				num = 0;
			}
			else if (hotcards.Rows.Count > 0)
			{
				string text2 = hotcards.Rows[0][StringResolver.Get(1586962367)].ToString();
				// When the row's stored pan equals the padded PAN the first character of the
				// control string is used, otherwise the second; a non-digit there throws from
				// Convert.ToInt32.
				if (hotcards.Rows[0]["pan"].ToString() != text)
				{
					num = Convert.ToInt32(text2.Substring(1, 1));
				}
				else
				{
					num = Convert.ToInt32(text2.Substring(0, 1));
				}
			}
			else
			{
				num = 0;
			}
			// The table is disposed before returning, since only the computed code is kept.
			if (hotcards != null)
			{
				hotcards.Dispose();
			}
			hotcards = null;
			return (TransactionData.BlacklistControlCodes)num;
		}

		/// <summary>
		/// Trims null characters and apostrophes from both ends of the reader's data; any non-OK
		/// reader status yields an empty string.
		/// </summary>
		private string ReadMagstripeData()
		{
			if (this.device.MSRGetCardData(2) == Itos.ItosStatus.OK)
			{
				return this.device.MSRCardData.Trim(new char[]
				{
					'\0',
					'\''
				});
			}
			return string.Empty;
		}

		/// <summary>
		/// Runs the swipe flow and sets outcome; it reuses track data already stored on the
		/// transaction and reads the stripe only when none is stored.
		/// </summary>
		private void ProcessSwipe()
		{
			Itos.ItosStatus status = Itos.ItosStatus.ERROR;
			string text = string.Empty;
			if (this.transaction.GetTrackData() != string.Empty)
			{
				text = this.transaction.GetTrackData();
			}
			else
			{
				text = this.ReadMagstripeData();
			}
			int num;
			if (text != null && text.Length > 0)
			{
				// Everything before the first ';' is dropped so parsing starts at that separator;
				// data without one is passed as is.
				num = text.IndexOf(';');
				if (num != -1)
				{
					text = text.Substring(num);
				}
			}
			this.transaction.SetTerminalMode(TransactionData.TerminalMode.NonChip);
			AuthorizationRequest request = new AuthorizationRequest();
			request.AddErrorListener(new ErrorMessageEventHandler(this.ReportError));
			try
			{
				// Empty or unparsable data sets the data-read-error outcome without aborting;
				// status stays ERROR, so the sequence-number and authorization steps are skipped.
				if (!(text != string.Empty) || !request.Parse(text))
				{
					this.OnStatusUpdate(1, "Data read error/Letting SUSA to solve error" + Debugging.DebugPrintTrace());
					this.RecordFailure(FailureCodes.DATA_NOT_READ);
					this.outcome = ApplicationSelector.Outcome.MOVE_SELECT_DATA_READ_ERROR;
				}
				else
				{
					// A service-code digit of 0 or 1 marks the transaction as fallback, which
					// later forces it online; any other digit makes it a plain magstripe
					// transaction.
					if (request.GetServiceCodeDigit() != "0" && request.GetServiceCodeDigit() != "1")
					{
						this.transaction.SetAgreementSelection(TransactionData.AgreementSelection.Magstripe);
					}
					else
					{
						this.transaction.SetAgreementSelection(TransactionData.AgreementSelection.Fallback);
					}
					this.transaction.SetPan(request.GetPan());
					this.transaction.SetCardBrand(request.GetCardBrand());
					this.transaction.SetAppId(request.GetAppId());
					this.transaction.SetServiceCode("3" + request.GetServiceCode());
					if (request.GetTpsIndicator() == "0" || request.GetTpsIndicator() == "1")
					{
						this.transaction.SetTpsFlag(true);
					}
					// The prefix is kept before the request is released because the agreement
					// lookup needs it.
					string panPrefix = request.GetPanPrefix();
					request = null;
					Agreement[] array = this.FindAgreements(TransactionData.AgreementSelection.Magstripe, panPrefix);
					int num2 = 0;
					// Unlike the keyed-in flow, a null list aborts here without a status message
					// or failure code.
					if (array == null)
					{
						this.transactionAborted = true;
						status = Itos.ItosStatus.ERROR;
					}
					else
					{
						if (array.Length > 1)
						{
							num2 = this.SelectMenuItem(array);
						}
						if (!this.transactionAborted)
						{
							if (array.Length == 0)
							{
								if (this.failureCodes.ContainsValue(FailureCodes.AGREEMENT_NOT_FOUND))
								{
									status = Itos.ItosStatus.NOT_FOUND;
									this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
								}
								else
								{
									status = Itos.ItosStatus.ERROR;
									this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR_SUSA_TIMEOUT;
									this.transactionAborted = true;
								}
							}
							else
							{
								this.currentApplication = array[num2];
								this.transaction.SetTransactionCode(this.currentApplication.GetTransactionCode());
								this.transaction.SetSufSociety(this.currentApplication.GetSociety());
								this.transaction.SetAppId(this.currentApplication.GetApplicationId());
								this.transaction.SetAppVersion(this.currentApplication.GetAppVersion());
								this.transaction.SetSufBinInfo(this.currentApplication.GetBinInfo());
								this.transaction.SetSufLoggingStatus(this.currentApplication.GetLoggingStatus());
								this.currentAid = null;
								if (this.configuration.AIDItems != null)
								{
									this.currentAid = (AidEntry)this.configuration.AIDItems[this.currentApplication.GetApplicationId()];
								}
								if (this.currentAid == null)
								{
									status = Itos.ItosStatus.ERROR;
									this.transactionAborted = true;
								}
								else
								{
									this.SelectAgreement();
									status = Itos.ItosStatus.OK;
								}
								// This check runs even when no AID entry was found; for matching
								// cards the service code is overwritten and the operator must
								// confirm the card, after which it goes online.
								if (this.IsPlaceholderCard())
								{
									this.transaction.SetServiceCode("IRONSCHOLD22");
									bool flag = false;
									this.OnVisualIdentification(this.currentApplication.GetTransactionCode(), ref flag);
									if (!flag)
									{
										status = Itos.ItosStatus.ERROR;
										this.OnStatusUpdate(1, "Cancel on API" + Debugging.DebugPrintTrace());
										this.RecordFailure(FailureCodes.CANCEL_ON_API);
										this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
									}
									else
									{
										this.transaction.SetCardAction(TransactionData.CardAction.GoOnline);
									}
								}
								// Same hotcard handling as the keyed-in flow: the financial
								// request is sent only when the transaction already has a number,
								// and the flow always ends with a soft error.
								if (!this.transactionAborted && status == Itos.ItosStatus.OK && this.CheckBlacklist())
								{
									if (this.transaction.GetTransactionNumber() != -1)
									{
										if (this.sessionId == string.Empty)
										{
											this.UpdateSequenceNumber();
											this.sessionId = this.BuildTransactionId();
										}
										this.SendFinancialRequest();
									}
									status = Itos.ItosStatus.ERROR;
									this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
								}
								// Unlike the keyed-in flow, an expired card with an ordinary
								// agreement is not rejected but sent online; only the special
								// agreement stops here.
								if (!this.transactionAborted && status == Itos.ItosStatus.OK && this.IsCardExpired())
								{
									if (this.IsSpecialAgreement())
									{
										status = Itos.ItosStatus.ERROR;
										this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
									}
									else
									{
										this.transaction.SetCardAction(TransactionData.CardAction.GoOnline);
									}
								}
								if (!this.transactionAborted && status == Itos.ItosStatus.OK && !this.AreTransactionRulesMet())
								{
									status = Itos.ItosStatus.ERROR;
									this.outcome = ApplicationSelector.Outcome.WAIT_FOR_CARD_REMOVAL_SOFT_ERROR;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions from parsing or the checks are reported and logged; status becomes
				// ERROR, but the abort flag and outcome are left as they were.
				this.ReportError("ReadMSRSUSAReal", ex.Message);
				this.logger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.Exception, "ReadMSRSUSAReal() exception: " + ex.Message + " : " + ex.StackTrace);
				status = Itos.ItosStatus.ERROR;
			}
			// Starts at -1; the offline branch below sets 0, and authorization writes its own
			// value.
			int resultCode = -1;
			if (!this.transactionAborted && status == Itos.ItosStatus.OK)
			{
				if (!this.UpdateSequenceNumber())
				{
					this.transactionAborted = true;
					status = Itos.ItosStatus.ERROR;
				}
				else
				{
					this.sessionId = this.BuildTransactionId();
					status = Itos.ItosStatus.OK;
				}
				// Without an AID entry the floor limit stays 0, so every non-refund amount reaches
				// it and goes online.
				int floorLimit = 0;
				int splitSaleTotal = 0;
				if (this.currentAid != null)
				{
					floorLimit = this.currentAid.GetFloorLimit();
				}
				// The split-sale total is added to the amount only for the floor-limit comparison,
				// not for random sampling.
				splitSaleTotal = this.SumSplitSaleAmount();
				// Fallback swipes and transactions flagged forced online by the rule check always
				// go online.
				if (this.transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Fallback || this.transaction.IsOnlineForced())
				{
					this.transaction.SetCardAction(TransactionData.CardAction.GoOnline);
				}
				// Random selection is tried only for purchases not already going online;
				// ShouldSample gets the amount, the AID entry's threshold and percentages, and the
				// floor limit.
				if (((this.transactionType == TransactionTypes.Purchase) && status == Itos.ItosStatus.OK) && ((this.transaction.GetCardAction() != TransactionData.CardAction.GoOnline) && this.currentAid.IsRandomSelectionEnabled()) && (this.currentAid.IsRandomSelectionEnabled() && this.ShouldSample(this.Amount, this.currentAid.getThresholdValue(), this.currentAid.getTargetPercentage(), this.currentAid.getMaxTargetPercentage(), floorLimit)))
				{
					this.transaction.SetCardAction(TransactionData.CardAction.GoOnline);
				}
				// Example: floor limit 5000, amount 3000 and split-sale total 1500 give 4500,
				// below the limit, so unless the card action is GoOnline the offline branch sets
				// resultCode 0 and card action None. Refunds always take that offline branch.
				if ((status == Itos.ItosStatus.OK) && (this.transactionType != TransactionTypes.Refund_Cancel) && ((this.transaction.GetCardAction() == TransactionData.CardAction.GoOnline) || this.Amount + splitSaleTotal >= floorLimit))
				{
					if (this.CheckOnlineAuthorization(ref resultCode))
					{
						status = Itos.ItosStatus.OK;
					}
					else
					{
						status = Itos.ItosStatus.ERROR;
						this.transactionAborted = true;
					}
				}
				else if (status == Itos.ItosStatus.OK)
				{
					resultCode = 0;
					this.transaction.SetCardAction(TransactionData.CardAction.None);
				}
			}
			if (!this.transactionAborted && status == Itos.ItosStatus.OK)
			{
				// Unlike the keyed-in flow, a negative resultCode also counts as a soft offline
				// error; the offline branch's 0 leads to MOVE_SELECT_ONLINE_AUTHORIZED.
				if ((resultCode >= 100 || resultCode < 0) && this.transaction.GetCardAction() != TransactionData.CardAction.DeclineOffline && this.transaction.GetCardAction() != TransactionData.CardAction.ApproveOffline)
				{
					this.outcome = ApplicationSelector.Outcome.MOVE_SELECT_SOFT_ERROR_OFFLINE;
				}
				else
				{
					this.outcome = ApplicationSelector.Outcome.MOVE_SELECT_ONLINE_AUTHORIZED;
				}
			}
		}
	}
