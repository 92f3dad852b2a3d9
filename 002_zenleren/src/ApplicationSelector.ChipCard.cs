/*
 * Runs an EMV chip-card transaction through the device kernel and turns the card's decision into
 * an outcome. ProcessCard goes through these steps in order: ATR check, application selection,
 * reading card data, language choice, a check that the track 2 PAN matches the chip PAN,
 * authentication, restrictions, risk management and cardholder verification. It then calls
 * HandleKernelReturnCode in a loop until a final code appears, maps that code to an outcome, and
 * sends reversal and financial records. Each device call is followed at once by a read of
 * KernelResponseCode, and later steps run only while the status, the return code and the shared
 * transactionAborted flag allow. ReadCardApplication repeats only the selection and read steps and
 * stops once the PAN is read.
 */
using fi.zenleren.EMVLumoCore;
using static fi.zenleren.EMVLumoCore.Terminal;
using fi.zenleren.EMVLumoUtil;
using System;
using System.Collections;
using ItosStatus = fi.zenleren.EMVLumoDevice.Itos.ItosStatus;
using ItosKernelReturnCode = fi.zenleren.EMVLumoDevice.Itos.ItosKernelReturnCode;
using EMVCertificateType = fi.zenleren.EMVLumoDevice.Itos.EMVCertificateType;
using EMVTag = fi.zenleren.EMVLumoDevice.Itos.EMVTag;
using EMVCDOLType = fi.zenleren.EMVLumoDevice.Itos.EMVCDOLType;
using CommonApplication = fi.zenleren.EMVLumoDevice.Itos.CommonApplication;

sealed partial class ApplicationSelector
{
	/// <summary>
	/// Performs reading of the card
	/// </summary>
	private void ProcessCard()
	{
		//Declarations
		ItosStatus status = ItosStatus.Failure;
		ItosKernelReturnCode returnCode = ItosKernelReturnCode.ExternalAMError;
		bool restrictionProcessing = false;
		//State
		transactionState = TransactionState.ReadingCard;
		OnTransactionState();

		//Validate answer-to-reset
		status = this.device.EMVValidateATR(this.device.ATR);
		// Every device call in this file is paired with a read of KernelResponseCode straight
		// after it, so the status and the kernel code always describe the same call.
		returnCode = this.device.KernelResponseCode;
		try
		{
			// Terminal defaults, public keys and selection run only after a valid ATR. A failed
			// check leaves a non-success status, so most of the later steps, which need Success,
			// are skipped.
			if (status == ItosStatus.Success &&
				returnCode == ItosKernelReturnCode.Normal)
			{
				this.SetTerminalDefaults();
			}

			//Select and match application
			if (status == ItosStatus.Success &&
				returnCode == ItosKernelReturnCode.Normal)
			{
				this.UploadPublicKeys(string.Empty);
				// SelectApplication returns an index into device.CommonApplicationsList, or -1,
				// which aborts the transaction.
				int numOfMatchingApplications = this.SelectApplication(false);
				if (numOfMatchingApplications == -1)
				{
					transactionAborted = true;
				}
				if (!transactionAborted)
				{
					//=> select matching application
					transactionState = TransactionState.ReadingCard;
					OnTransactionState();
					CommonApplication matchingApp = (CommonApplication)this.device.CommonApplicationsList[numOfMatchingApplications];

					// find the matching AID entry
					foreach (DictionaryEntry ce in this.configuration.AIDItems)
					{
						if (matchingApp.AID.StartsWith(((AidEntry)ce.Value).GetAid()))
						{
							this.currentAid = (AidEntry)ce.Value;
							break;
						}
					}
					SelectAgreement();
					ConfigureAid(matchingApp.AID);

					this.transaction.SetPreferredName(matchingApp.PreferredName);
					// re-select matching application
					status = this.device.EMVInitialApplicationProcessing(matchingApp.AID);
					returnCode = this.device.KernelResponseCode;
				}
				else
				{
					status = ItosStatus.ExternalApplicationErrors;
					returnCode = ItosKernelReturnCode.ExternalApplicationError;
					this.outcome = Outcome.Aborted;
					// This returns before the financial request at the end of the method, so an
					// abort during selection sends no record.
					return;
				}
			}
		}
		catch (Exception handlerException)
		{
			// An exception during selection is reported and status is set to Failure, which skips
			// every later step that needs Success. returnCode keeps the last kernel value.
			this.ReportError(StringResolver.Get(1586963642), handlerException.Message);
			status = ItosStatus.Failure;
		}

		// Because && binds tighter than ||, this reads as (not aborted and AIDMissmatch) or
		// ExternalApplicationError or ExternalApplicationErrorNoDataFromRestarting. The last two
		// codes abort whatever the flag is. The later checks of this shape group the same way.
		if (!transactionAborted && returnCode == ItosKernelReturnCode.AIDMissmatch ||
			returnCode == ItosKernelReturnCode.ExternalApplicationError ||
			returnCode == ItosKernelReturnCode.ExternalApplicationErrorNoDataFromRestarting)
		{
			this.ReportError(StringResolver.Get(1586963642), "Aid rejection - " + returnCode.ToString() + "!");
			status = ItosStatus.ExternalApplicationErrors;
			transactionAborted = true;
		}

		//Read application data
		if (!transactionAborted && status == ItosStatus.Success)
		{
			// Only AID2Card, LuhnNotOk and Normal from initial processing lead on to reading
			// application data. Any other code reads no card data and leaves status unchanged.
			switch (returnCode)
			{
				case ItosKernelReturnCode.AID2Card:
				case ItosKernelReturnCode.LuhnNotOk:
				case ItosKernelReturnCode.Normal:
				{
					// Load Card Application Data
					status = this.device.EMVReadApplicationData();
					returnCode = this.device.KernelResponseCode;
					if (status == ItosStatus.Success && returnCode == ItosKernelReturnCode.Normal)
					{
						this.ReadCardData();
						this.SetTransactionSequenceTag();

						// If no agreement loads, status becomes DataProcessingErrors. The return
						// code becomes Declined when AGREEMENT_NOT_FOUND was recorded, and
						// ExternalApplicationError otherwise, which the next check turns into an
						// abort.
						if (!LoadAgreement())
						{
							status = ItosStatus.DataProcessingErrors;
							if (failureCodes.ContainsValue(FailureCodes.AGREEMENT_NOT_FOUND))
							{
								returnCode = ItosKernelReturnCode.Declined;
							}
							else
							{
								returnCode = ItosKernelReturnCode.ExternalApplicationError;
							}
						}
					}
				} break;
			}
		}
		// This repeats the abort check after reading, so an agreement failure mapped to
		// ExternalApplicationError stops the flow here.
		if (!transactionAborted && returnCode == ItosKernelReturnCode.AIDMissmatch ||
			returnCode == ItosKernelReturnCode.ExternalApplicationError)
		{
			status = ItosStatus.ExternalApplicationErrors;
			transactionAborted = true;
		}
		if (!transactionAborted && status == ItosStatus.Success)
		{
			// language support
			if (this.transaction.GetLanguagePreference() == string.Empty)
			{
				int langInd = this.SelectLanguage();
				this.transaction.SetLanguage(this.configuration.SupportedLanguagesList[langInd].ToString());
			}
			else
			{
				bool foundMatchingLanguage = false;
				string cardLanaguage = string.Empty;
				// The card preference is a string of two-character codes, tried in the card's
				// order. For example, 'svfien' tries 'sv', 'fi' and then 'en', and keeps the first
				// one found in SupportedLanguages. A trailing odd character is ignored because of
				// the integer division.
				for (int i = 0; i < this.transaction.GetLanguagePreference().Length / 2; i++)
				{
					cardLanaguage = this.transaction.GetLanguagePreference().Substring(i * 2, 2);
					if (CommonFunctions.StringContains(configuration.SupportedLanguages, cardLanaguage))
					{
						this.transaction.SetLanguage(cardLanaguage);
						foundMatchingLanguage = true;
						break;
					}
				}
				// When none of the card's languages is supported, the user is asked, as in the
				// empty case.
				if (!foundMatchingLanguage)
				{
					int langInd = this.SelectLanguage();
					this.transaction.SetLanguage(this.configuration.SupportedLanguagesList[langInd].ToString());
				}
			}
		}
		// This check runs only when both the chip PAN and the track 2 data are non-empty, and it
		// does not depend on status.
		if (!transactionAborted && this.transaction.GetCardNumber() != null && this.transaction.GetCardNumber() != string.Empty && this.transaction.GetTrackData() != null && this.transaction.GetTrackData() != string.Empty)
		{
			//Check match of tracks
			int AccountSuffixIndex = this.transaction.GetTrackData().IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
			int AccountSuffix2Ending = this.transaction.GetTrackData().IndexOfAny(new char[] { '=', 'D' }, AccountSuffixIndex);
			string retT2Pan = string.Empty;

			if (AccountSuffixIndex != -1 && AccountSuffix2Ending != -1)
			{
				retT2Pan = this.transaction.GetTrackData().Substring(AccountSuffixIndex, AccountSuffix2Ending - (AccountSuffixIndex));
			}

			// If no separator is found, retT2Pan stays empty and can never equal the non-empty
			// chip PAN, so the transaction aborts as a mismatch.
			if (retT2Pan.CompareTo(this.transaction.GetCardNumber()) != 0)
			{
				transactionAborted = true;
				RecordFailure(FailureCodes.DATA_NOT_READ);
				OnStatusUpdate(412, "Value of PAN didn't match in track2 and chip!");
			}
		}

		// Refund_Cancel skips bypass mode, authentication, restrictions and risk management.
		if (!transactionAborted && this.transactionType != TransactionTypes.Refund_Cancel)
		{
			if (status == ItosStatus.Success && returnCode == ItosKernelReturnCode.Normal)
			{
				status = this.device.EMVSetBypassMode(true);
				returnCode = this.device.KernelResponseCode;
			}

			if (status == ItosStatus.Success && returnCode == ItosKernelReturnCode.Normal)
			{
				status = this.device.EMVCardDataAuthentication(false);
				returnCode = this.device.KernelResponseCode;
				// Restriction processing runs only when authentication returned Normal or
				// SDAFailedReadCAPublicKeyNotFound. Any other code is left in returnCode as
				// authentication set it.
				if (returnCode == ItosKernelReturnCode.Normal || returnCode == ItosKernelReturnCode.SDAFailedReadCAPublicKeyNotFound)
				{
					restrictionProcessing = true;
				}
				else
				{
					restrictionProcessing = false;
				}
			}

			if (status == ItosStatus.Success)
			{
				if (restrictionProcessing)
				{
					status = this.device.EMVProcessRestrictions();
					returnCode = this.device.KernelResponseCode;
				}
			}

			if (status == ItosStatus.Success)
			{
				// If restrictions were skipped, this still sees the authentication code, so risk
				// management runs under the same two codes. Otherwise the code from restriction
				// processing decides.
				if (returnCode == ItosKernelReturnCode.Normal || returnCode == ItosKernelReturnCode.SDAFailedReadCAPublicKeyNotFound)
				{
					status = this.device.EMVTerminalRiskManagement();
					returnCode = this.device.KernelResponseCode;
				}
			}
		}

		if (!transactionAborted && returnCode == ItosKernelReturnCode.AIDMissmatch || returnCode == ItosKernelReturnCode.ExternalApplicationError)
		{
			status = ItosStatus.ExternalApplicationErrors;
			transactionAborted = true;
		}

		if (!transactionAborted && status == ItosStatus.Success && returnCode == ItosKernelReturnCode.Normal)
		{
			// A blacklist hit sets a TVR bit through the kernel and the flow continues. Only a
			// failed card-presence check on the display device aborts here.
			if (CheckBlacklist())
			{
				status = this.device.EMVUpdateTVRBit(0x01, 0x05, 0x01);
				returnCode = this.device.KernelResponseCode;
				if (GetDisplayDevice().SCRCheckForCard() != ItosStatus.Success)
				{
					transactionAborted = true;
				}
			}

			// Unmet rules force Failure and Declined. The Failure status skips verification and
			// the authorization loop, so the switch below gives Declined or DeclinedOffline.
			if (!AreTransactionRulesMet())
			{
				status = ItosStatus.Failure;
				returnCode = ItosKernelReturnCode.Declined;
			}
		}

		if (!transactionAborted && returnCode == ItosKernelReturnCode.AIDMissmatch || returnCode == ItosKernelReturnCode.ExternalApplicationError)
		{
			status = ItosStatus.ExternalApplicationErrors;
			transactionAborted = true;
		}

		if (!transactionAborted && this.transactionType != TransactionTypes.Refund_Cancel)
		{
			if (!transactionAborted && status == ItosStatus.Success && returnCode == ItosKernelReturnCode.Normal)
			{
				this.ShowMessage(false, string.Empty);
				// The result of RunCardholderVerification replaces returnCode. Only
				// ReadApplicationData lets the transaction decision below run.
				returnCode = this.RunCardholderVerification();
				string causeStr = this.Translate(this.transaction.GetLanguage(), StringResolver.Get(1586963815), StringResolver.Get(1586963795));
				this.ShowMessage(true, causeStr);
			}

			// This block is entered with the flag clear, so the flag can only be set here by one
			// of the calls above. It is then recorded as a timeout with outcome Aborted.
			if (transactionAborted)
			{
				status = ItosStatus.ExecutionTimeOut;
				this.outcome = Outcome.Aborted;
			}

			if (!transactionAborted && status == ItosStatus.Success && returnCode == ItosKernelReturnCode.ReadApplicationData)
			{
				status = this.device.EMVMakeTransactionDecision();
				returnCode = this.device.KernelResponseCode;
			}
		}

		if (!transactionAborted && returnCode == ItosKernelReturnCode.AIDMissmatch || returnCode == ItosKernelReturnCode.ExternalApplicationError)
		{
			status = ItosStatus.ExternalApplicationErrors;
			transactionAborted = true;
		}

		// A failed sequence-number update aborts before the transaction ID is built, so sessionId
		// is not set here.
		if (!transactionAborted && status == ItosStatus.Success && !UpdateSequenceNumber())
		{
			transactionAborted = true;
			status = ItosStatus.Failure;
		}

		if (!transactionAborted && status == ItosStatus.Success)
		{
			this.sessionId = this.BuildTransactionId();
		}

		//Issuer authentic/script handling
		if (this.transactionType != TransactionTypes.Refund_Cancel)
		{
			if (!transactionAborted && status == ItosStatus.Success)
			{
				// Each pass turns the current code into the next one. For example, GoOnline
				// becomes Approved, Declined or Error, and Error runs a default decision that can
				// return GoOnline. The loop ends on Approved, Declined, CardBlockedTryLater or
				// ExternalApplicationError, and every code the handler does not list becomes
				// ExternalApplicationError.
				do
				{
					this.HandleKernelReturnCode(ref returnCode);
					if (returnCode == ItosKernelReturnCode.Approved ||
						returnCode == ItosKernelReturnCode.Declined ||
						returnCode == ItosKernelReturnCode.CardBlockedTryLater)
						break;
				} while (returnCode != ItosKernelReturnCode.ExternalApplicationError);
			}
		}
		else if (status == ItosStatus.Success && !transactionAborted)
		{
			// A refund cancel that reaches this point with Success is approved without any
			// certificate exchange.
			returnCode = ItosKernelReturnCode.Approved;
		}

		if (!transactionAborted)
		{
			// CardBlockedTryLater, and any other code the loop leaves, falls to the default case
			// and gives Outcome.Error.
			switch (returnCode)
			{
				case ItosKernelReturnCode.Approved:
					this.outcome = Outcome.Accepted;
					break;
				case ItosKernelReturnCode.Declined:
					// DeclineOffline marks the decline as made offline.
					if (this.transaction.GetCardAction() == TransactionData.CardAction.DeclineOffline)
					{
						this.outcome = Outcome.DeclinedOffline;
					}
					else
					{
						this.outcome = Outcome.Declined;
					}
					break;
				case ItosKernelReturnCode.AIDMissmatch:
				case ItosKernelReturnCode.ExternalApplicationError:
					this.outcome = Outcome.Aborted;
					break;
				default:
					this.outcome = Outcome.Error;
					break;
			}

			// A reversal is sent for any result other than Accepted, but only when the result code
			// is in 0..99 and a pending message is set.
			if (this.outcome != Outcome.Accepted && this.transaction.GetResultCode() >= 0 && this.transaction.GetResultCode() < 100 && this.transaction.GetPendingMessage() != null)
			{
				this.SendReversal(this.transaction.GetPendingMessage());
			}
		}
		// The financial record is sent whenever the transaction number is not -1, even after an
		// abort. A transaction ID is made first if none was built.
		if (this.transaction.GetTransactionNumber() != -1)
		{
			if (this.sessionId == string.Empty)
			{
				UpdateSequenceNumber();
				this.sessionId = this.BuildTransactionId();
			}
			SendFinancialRequest();
		}
	}

	/// <summary>
	/// Moves the kernel decision forward one step. It takes the current code, runs the matching
	/// certificate request and authorization work on the device, and writes the next code back
	/// through rtnCode for the loop in ProcessCard. The local status and returnCode only hold
	/// device results between calls. The decisions rest on the resolved certificate type, the
	/// authorization result and the issuer response code.
	/// </summary>
	private void HandleKernelReturnCode(ref ItosKernelReturnCode rtnCode)
	{
		ItosStatus status = ItosStatus.ExternalApplicationErrors;
		ItosKernelReturnCode returnCode = ItosKernelReturnCode.ExternalAMError;
		EMVCertificateType reqType = EMVCertificateType.NONE;

		switch (rtnCode)
		{
			// The card is asked for a TC with CDOL 1. The type the card actually returns, as found
			// by ResolveCertificateType, decides the next code.
			case ItosKernelReturnCode.Approved:
				this.ReadTransactionFlags(false, true);
				status = this.device.EMVSetTagData(EMVTag.EMVResponseCode, StringResolver.Get(1586963765));
				returnCode = this.device.KernelResponseCode;

				//Request certificate
				reqType = EMVCertificateType.TC;
				status = this.device.EMVGenerateCertificate(reqType, EMVCDOLType.CDOL_1);
				returnCode = this.device.KernelResponseCode;

				//GetCertificateType
				this.ResolveCertificateType(ref reqType);
				switch (reqType)
				{
					case EMVCertificateType.AAC:
						rtnCode = ItosKernelReturnCode.Declined;
						return;
					case EMVCertificateType.TC:
						rtnCode = ItosKernelReturnCode.Approved;
						return;
					case EMVCertificateType.ARQC:
						rtnCode = ItosKernelReturnCode.GoOnline;
						// The error code CardRequestedOnline tells the GoOnline pass on the next
						// loop step that the card has already given an ARQC, so that pass skips
						// its own first certificate request.
						this.transaction.SetErrorCode(TransactionData.ErrorCode.CardRequestedOnline);
						return;
					case EMVCertificateType.NONE:
						rtnCode = ItosKernelReturnCode.ExternalApplicationError;
						return;
					default:
						rtnCode = ItosKernelReturnCode.ExternalApplicationError;
						return;
				}

			case ItosKernelReturnCode.GoOnline:
				this.OnStatusUpdate(600, StringResolver.Get(1586963756));
				this.transaction.SetCardAction(TransactionData.CardAction.GoOnline);
				this.ReadTransactionFlags(false, true);
				reqType = EMVCertificateType.ARQC;
				// The transaction category code is written, and an online certificate is
				// requested, only when the card has not already asked to go online.
				if (this.transaction.GetErrorCode() != TransactionData.ErrorCode.CardRequestedOnline)
				{
					byte[] categoryCode = new byte[] { 0x52 };
					status = this.device.EMVSetTagData(EMVTag.TransactionCategoryCode, categoryCode);
					returnCode = this.device.KernelResponseCode;

					//Request online certificate
					status = this.device.EMVGenerateCertificate(reqType, EMVCDOLType.CDOL_1);
					returnCode = this.device.KernelResponseCode;
					// A blocked card ends the flow as declined by the card. The abort flag is set
					// so that ProcessCard does not overwrite this outcome.
					if (returnCode == ItosKernelReturnCode.CardBlockedTryLater)
					{
						rtnCode = ItosKernelReturnCode.Declined;
						this.outcome = Outcome.DeclinedByCard;
						transactionAborted = true;
						return;
					}
				}
				this.ResolveCertificateType(ref reqType);
				switch (reqType)
				{
					case EMVCertificateType.AAC:
						rtnCode = ItosKernelReturnCode.Declined;
						break;
					case EMVCertificateType.TC:
					case EMVCertificateType.ARQC:
						rtnCode = ItosKernelReturnCode.GoOnline;
						break;
					case EMVCertificateType.NONE:
						rtnCode = ItosKernelReturnCode.ExternalApplicationError;
						break;
					default:
						rtnCode = ItosKernelReturnCode.ExternalApplicationError;
						break;
				}

				// i stays -999 unless the issuer is asked, so an AAC or NONE type counts as an
				// error below.
				int i = -999;
				bool err = false;
				string strRspData = string.Empty;
				// This test depends on the enum order of EMVCertificateType, so only types after
				// AAC, other than NONE, go to the issuer.
				if (reqType > EMVCertificateType.AAC && reqType != EMVCertificateType.NONE)
				{
					i = this.Authorize(ref strRspData);
				}

				SortedList parsedTlvTags = new SortedList();

				// Authorize results below zero, 904, 909, 913 and anything from 990 up count as
				// errors. For example, i = 0 or i = 107 goes on to issuer processing.
				if (i < 0 || i == 904 || i == 909 || i == 913 || i >= 990)
				{
					err = true;
				}

				if (err)
				{
					status = this.device.EMVSetTagData(EMVTag.EMVResponseCode, StringResolver.Get(1586963730));
					returnCode = this.device.KernelResponseCode;
				}
				else
				{
					this.OnStatusUpdate(0x064a, "Card: - ACStr:" + i.ToString());
					string authorizationCode = string.Empty;
					// The issuer response is parsed as BER-TLV into values keyed by tag. Tags 8A,
					// 91, 89 and 72 are used.
					parsedTlvTags = CommonFunctions.BerTLVTags(strRspData);

					if (parsedTlvTags.ContainsKey("8A"))
					{
						authorizationCode = parsedTlvTags["8A"].ToString();
					}

					// The tag 8A value, or an empty string when 8A is absent, is written as issuer
					// authentication data before issuer authentication runs.
					status = this.device.EMVSetTagData(EMVTag.IssuerAuthenticationData, authorizationCode);
					returnCode = this.device.KernelResponseCode;

					status = this.device.EMVAuthenticateIssuer();
					returnCode = this.device.KernelResponseCode;

					// The tag 91 value is run as an issuer script with tag byte 0x71.
					if (parsedTlvTags.ContainsKey("91"))
					{
						this.ProcessIssuerScript(0x71, parsedTlvTags["91"].ToString());
					}

					// Tag 89 replaces authorizationCode and is stored as the authorisation
					// response code. When 89 is absent, the 8A value stays in authorizationCode
					// for the checks below.
					if (parsedTlvTags.ContainsKey("89"))
					{
						authorizationCode = parsedTlvTags["89"].ToString();
						this.transaction.SetAuthorisationResponseCode(authorizationCode);
					}
					byte[] emvAuthCode = new byte[] { };

					// Only a four-character value is written as the response code, as two bytes
					// parsed from hex pairs. For example, '1A2B' becomes {0x1A, 0x2B}. Values of
					// other lengths are not written.
					if (authorizationCode.Length == 4)
					{
						emvAuthCode = new byte[] { Convert.ToByte(authorizationCode.Substring(0, 2), 16), Convert.ToByte(authorizationCode.Substring(2, 2), 16) };
						status = this.device.EMVSetTagData(EMVTag.EMVResponseCode, emvAuthCode);
						returnCode = this.device.KernelResponseCode;
					}

					// The value '8A01' triggers manual authorization, and VerifyAuthorizationCode
					// then sets reqType from its answer.
					if (authorizationCode == "8A01")
					{
						string authTLVString = string.Empty;
						this.transaction.SetApprovalCode(string.Empty);
						this.RequestManualAuthorization(this.configuration.MerchantID, this.FormatAmount(this.Amount), this.agreementInfo.GetTerminalId(), ref authTLVString, i);
						this.VerifyAuthorizationCode(authTLVString, ref reqType);
					}
				}

				// The second certificate request, with CDOL 2, runs only when there was no
				// authorization error, the type is above AAC and the last device status was
				// Success.
				if (!err && reqType > EMVCertificateType.AAC && status == ItosStatus.Success)
				{
					// When the response code is "8A01", reqType keeps the value VerifyAuthorizationCode set.
					// "8A02" and "8A03" ask for TC, and any other value asks for AAC.
					if (this.transaction.GetAuthorisationResponseCode() != "8A01")
					{
						if (this.transaction.GetAuthorisationResponseCode() == "8A02" || this.transaction.GetAuthorisationResponseCode() == "8A03")
						{
							reqType = EMVCertificateType.TC;
						}
						else
						{
							reqType = EMVCertificateType.AAC;
						}
					}

					status = this.device.EMVGenerateCertificate(reqType, EMVCDOLType.CDOL_2);
					this.ResolveCertificateType(ref reqType);
				}
				else if (status == ItosStatus.CommunicationError)
				{
					this.OnStatusUpdate(1, "GENERAL_SECOND_GEN_AC..." + Debugging.DebugPrintTrace());
					this.RecordFailure(FailureCodes.NO_CONNECTION_TO_DEVICE);
					transactionAborted = true;
				}

				// The tag 72 script runs even after an error, because parsedTlvTags is simply
				// empty in that case.
				if (parsedTlvTags.ContainsKey("72"))
				{
					this.ProcessIssuerScript(0x72, parsedTlvTags["72"].ToString());
				}

				// These lines always overwrite rtnCode. An error with any type other than AAC
				// gives Error, so the loop runs the default decision next. TC gives Approved.
				// Anything else, including an error with AAC, gives Declined.
				if (reqType != EMVCertificateType.AAC && err)
				{
					rtnCode = ItosKernelReturnCode.Error;
				}
				else if (reqType == EMVCertificateType.TC)
				{
					rtnCode = ItosKernelReturnCode.Approved;
				}
				else
				{
					rtnCode = ItosKernelReturnCode.Declined;
				}

				// Result 107 with a final AAC gets one more manual authorization, and the verified
				// type alone then decides between Approved and Declined.
				if (reqType == EMVCertificateType.AAC && !err && i == 107)
				{
					string affTLVString = string.Empty;
					this.transaction.SetApprovalCode(string.Empty);
					this.RequestManualAuthorization(this.configuration.MerchantID, this.FormatAmount(this.Amount), this.agreementInfo.GetTerminalId(), ref affTLVString, i);
					this.VerifyAuthorizationCode(affTLVString, ref reqType);

					if (reqType == EMVCertificateType.TC)
					{
						rtnCode = ItosKernelReturnCode.Approved;
						return;
					}
					rtnCode = ItosKernelReturnCode.Declined;
					return;
				}
				break;

			// The card is asked for an AAC with CDOL 1. rtnCode stays Declined, which ends the
			// loop in ProcessCard.
			case ItosKernelReturnCode.Declined:
				status = this.device.EMVSetTagData(EMVTag.EMVResponseCode, StringResolver.Get(1586963878));
				returnCode = this.device.KernelResponseCode;

				reqType = EMVCertificateType.AAC;
				status = this.device.EMVGenerateCertificate(reqType, EMVCDOLType.CDOL_1);
				return;

			case ItosKernelReturnCode.Error:
				//Make default decision
				status = this.device.EMVMakeDefaultDecision();
				rtnCode = this.device.KernelResponseCode;

				status = this.device.EMVSetTagData(EMVTag.EMVResponseCode, StringResolver.Get(1586963869));
				returnCode = this.device.KernelResponseCode;
				// Without an authorization, manual authorization is tried with result -999.
				// reqType starts as NONE and is passed by reference to VerifyAuthorizationCode. An
				// already authorized transaction gets AAC.
				if (!this.transaction.IsAuthorized())
				{
					string voiceMsg = string.Empty;
					this.transaction.SetApprovalCode(string.Empty);
					this.RequestManualAuthorization(this.configuration.MerchantID, this.FormatAmount(this.Amount), this.agreementInfo.GetTerminalId(), ref voiceMsg, -999);
					this.VerifyAuthorizationCode(voiceMsg, ref reqType);
				}
				else
				{
					reqType = EMVCertificateType.AAC;
				}
				status = this.device.EMVGenerateCertificate(reqType, EMVCDOLType.CDOL_2);
				returnCode = this.device.KernelResponseCode;

				// The requested type, not the card's reply, is what maps to the next code here,
				// because this case does not call ResolveCertificateType.
				switch (reqType)
				{
					case EMVCertificateType.AAC:
						rtnCode = ItosKernelReturnCode.Declined;
						return;
					case EMVCertificateType.TC:
						rtnCode = ItosKernelReturnCode.Approved;
						return;
					case EMVCertificateType.ARQC:
						rtnCode = ItosKernelReturnCode.GoOnline;
						return;
					case EMVCertificateType.NONE:
						rtnCode = ItosKernelReturnCode.ExternalApplicationError;
						return;
					default:
						rtnCode = ItosKernelReturnCode.ExternalApplicationError;
						return;
				}

			// Each listed code, and any code not listed, becomes ExternalApplicationError with the
			// abort flag set, which ends the loop in ProcessCard.
			case ItosKernelReturnCode.ExternalAMError:
			case ItosKernelReturnCode.EndApplication:
			case ItosKernelReturnCode.AIDMissmatch:
			case ItosKernelReturnCode.ExternalCommunicationError:
			case ItosKernelReturnCode.ExternalApplicationError:
				this.OnStatusUpdate(1700, "Return code: - EMCAsta:" + rtnCode.ToString());
				rtnCode = ItosKernelReturnCode.ExternalApplicationError;
				transactionAborted = true;
				return;
			default:
				this.OnStatusUpdate(1700, "Return code: - EMCAsta:" + rtnCode.ToString());
				rtnCode = ItosKernelReturnCode.ExternalApplicationError;
				transactionAborted = true;
				break;
		}
	}

	/// <summary>
	/// Wraps an issuer script as a tag byte, a byte length and the data, runs it on the kernel, and
	/// stores the script results on the transaction as hex. The length is the hex character count
	/// halved, so a 20-character script gives 10. The tag and the length use the same resolved
	/// format string. Exceptions are reported and swallowed.
	/// </summary>
	private bool ProcessIssuerScript(byte scriptTag, string script)
	{
		bool result = false;
		try
		{
			string scriptData = scriptTag.ToString(StringResolver.Get(1586960548)) + (script.Length / 2).ToString(StringResolver.Get(1586960548)) + script;
			this.device.EMVSetTagData(EMVTag.IssuerScriptData, scriptData);
			ItosKernelReturnCode returnCode = this.device.KernelResponseCode;
			this.device.EMVProcessIssuerScript(scriptTag);
			returnCode = this.device.KernelResponseCode;
			this.device.EMVGetTagData(EMVTag.IssuerScriptResults, false);
			byte[] scriptResult = this.device.TagValueBinary;
			// BitConverter.ToString yields byte pairs such as '1A-2B'. Every occurrence of the
			// resolved string is removed before the result is stored.
			string scriptResultHex = BitConverter.ToString(scriptResult).Replace(StringResolver.Get(1586960539), string.Empty);
			this.transaction.SetScriptResults(scriptResultHex);
		}
		catch (Exception handlerException)
		{
			this.ReportError(StringResolver.Get(1586964060), handlerException.Message);
			result = false;
		}
		return result;
	}

	/// <summary>
	/// Runs the first part of the ProcessCard flow: ATR check, terminal defaults, public keys,
	/// application selection and initial processing. It then reads application data and, on Normal,
	/// extracts the PAN through ReadPanTag. It does no AID matching, agreement loading,
	/// authentication or authorization, and its only effects here are transactionAborted and
	/// recorded failures.
	/// </summary>
	private void ReadCardApplication()
	{
		ItosStatus itosStatus = ItosStatus.Failure;
		ItosKernelReturnCode emvKernelStatus = ItosKernelReturnCode.ExternalAMError;
		this.transactionState = TransactionState.ReadingCard;
		this.OnTransactionState();
		this.OnStatusUpdate(0x05f0, StringResolver.Get(1586964034));
		itosStatus = this.device.EMVValidateATR(this.device.ATR);
		emvKernelStatus = this.device.KernelResponseCode;
		if (itosStatus == ItosStatus.Success && emvKernelStatus == ItosKernelReturnCode.Normal)
		{
			this.SetTerminalDefaults();
			this.UploadPublicKeys(string.Empty);
			int numOfMatchingApplications = this.SelectApplication(false);
			// -1 from SelectApplication aborts. Unlike ProcessCard, this method sets no outcome.
			if (numOfMatchingApplications == -1)
			{
				transactionAborted = true;
			}
			if (!transactionAborted)
			{
				//=> select matching application
				this.transactionState = TransactionState.ReadingCard;
				this.OnTransactionState();
				CommonApplication matchingApp = (CommonApplication)this.device.CommonApplicationsList[numOfMatchingApplications];
				this.transaction.SetPreferredName(matchingApp.PreferredName);

				itosStatus = this.device.EMVInitialApplicationProcessing(matchingApp.AID);
				emvKernelStatus = this.device.KernelResponseCode;
				// A lost device connection during initial processing is recorded as
				// NO_CONNECTION_TO_DEVICE and aborts the transaction.
				if (itosStatus == ItosStatus.DeviceNotConnected || itosStatus == ItosStatus.CommunicationError)
				{
					this.RecordFailure(FailureCodes.NO_CONNECTION_TO_DEVICE);
					transactionAborted = true;
				}
				if (!transactionAborted && itosStatus == ItosStatus.Success)
				{
					switch (emvKernelStatus)
					{
						case ItosKernelReturnCode.Normal:
						case ItosKernelReturnCode.AID2Card:
						case ItosKernelReturnCode.LuhnNotOk:
							itosStatus = this.device.EMVReadApplicationData();
							emvKernelStatus = this.device.KernelResponseCode;
							// Only Normal from reading leads to ReadPanTag. Any other code from
							// reading, or from initial processing, ends the method without reading
							// the PAN.
							if (emvKernelStatus == ItosKernelReturnCode.Normal)
							{
								this.ReadPanTag();
								return;
							}
							break;
						default:
							break;
					}
				}
			}
			else
			{
				itosStatus = ItosStatus.ExternalApplicationErrors;
				emvKernelStatus = ItosKernelReturnCode.ExternalApplicationError;
			}
		}
	}
}
