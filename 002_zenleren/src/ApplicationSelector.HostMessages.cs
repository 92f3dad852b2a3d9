/*
 * Builds, sends and reads the host messages of a card transaction, all sharing the transaction
 * object, configuration, device, sessionId, systemTraceCounter, transactionState and
 * batchRequested. Authorize fills an authorization request, stores one packed copy, adds track
 * data and sends the repacked message over HTTP in up to two attempts, then turns the numeric
 * reply into status updates and recorded failures. If no attempt returns a code outside the retry
 * set, it passes the sent message to SendReversal. SendReversal and SendAdvice copy fields from an
 * earlier message and reuse the same two-attempt loop, retry set and error reporting.
 * ParseResponse pulls a code and issuer data out of a raw reply, while ParseTlvFields and
 * EncodeTagFields read and write the tag-length-value strings used by ApplyResponseFields and
 * SendOnlineTransaction.
 */
using System;
using System.Collections;
using System.Text;
using static fi.zenleren.EMVLumoCore.Terminal;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;

internal sealed partial class ApplicationSelector
{
	/// <summary>
	/// Returns the last code seen: -1 when the last attempt got no reply, otherwise the value
	/// parsed from the host reply. Through issuerData it hands back the field ParseResponse read
	/// from the last reply that was parsed. Whatever the outcome, it ends by setting
	/// transactionState to Authorized and raising OnTransactionState.
	/// </summary>
	private int Authorize(ref string issuerData)
	{
		// Every pass of the send loop assigns result, and the loop always runs at least once, so
		// this -2 is never returned.
		int result = -2;
		// Stays true unless some attempt gets a reply whose code is outside the retry set. If it
		// is still true after the loop, the sent request is reversed.
		bool reversalNeeded = true;
		IsoMessage request = new IsoMessage(IsoMessage.MessageFormat.AuthorizationRequest);

		// This first GetPan variant, with '.' changed to '0', is only in the copy saved at the
		// first Pack. Before sending, it is overwritten with GetPan().
		request.SetField(StringResolver.Get(1586961881), transaction.GetPan(false).Replace('.', '0'));
		string conditionCode = StringResolver.Get(1586968173);
		// The transaction's condition code is used only when it is exactly two characters. Any
		// other length, including empty, keeps the resolved default.
		if (transaction.GetConditionCode().Length == 2)
		{
			conditionCode = transaction.GetConditionCode();
		}
		// Resolved prefix, then entry mode, then condition code. SendOnlineTransaction builds the
		// same field with the prefix repeated in place of the condition code.
		request.SetField(StringResolver.Get(1586961873), StringResolver.Get(1586968164) + transaction.GetEntryMode() + conditionCode);
		request.SetField(StringResolver.Get(1586961865), Amount);
		request.SetField(StringResolver.Get(1586961857), systemTraceCounter);
		request.SetField(StringResolver.Get(1586961848), transaction.GetTransactionDate(true));
		// Joins the first two currency-code elements, each formatted with the same resolved format
		// string. An array with fewer than two elements throws IndexOutOfRangeException here.
		request.SetField(StringResolver.Get(1586961839), transaction.GetCurrencyCode()[0].ToString(StringResolver.Get(1586960548)) + transaction.GetCurrencyCode()[1].ToString(StringResolver.Get(1586960548)));
		request.SetField(StringResolver.Get(1586961830), BuildStatusString());
		if (transaction.HasOtherAmount())
		{
			request.SetField(StringResolver.Get(1586961821), transaction.GetOtherAmount().ToString(StringResolver.Get(1586968155)));
		}
		// The request hard-codes 100 in this field. SendReversal writes 400, while SendAdvice and
		// SendOnlineTransaction take the value from GetProcessingCode.
		request.SetField(StringResolver.Get(1586961812), 100);
		request.SetField(StringResolver.Get(1586961803), transaction.GetReasonCode().ToString());
		request.SetField(StringResolver.Get(1586961794), configuration.MerchantCategoryCode);
		request.SetField(StringResolver.Get(1586962014), sessionId);
		request.SetField(StringResolver.Get(1586961987), configuration.EMVTerminalID);
		// For one resolved AID name, the bank ID is joined with the agreement number, left-padded
		// with zeros to 12 characters ("123" becomes "000000000123"). SendAdvice makes the same
		// choice.
		if (currentAid.GetName() == StringResolver.Get(1586968146))
		{
			request.SetField(StringResolver.Get(1586961978), configuration.MerchantBankID + agreementInfo.GetAgreementNumber().PadLeft(12, '0'));
		}
		else
		{
			request.SetField(StringResolver.Get(1586961978), configuration.MerchantBankID + configuration.MerchantID);
		}
		request.SetField(StringResolver.Get(1586961969), BuildMerchantHeader());

		string acquirerData = string.Empty;
		// Looks through configuration tags named by a resolved prefix plus 0 to 999 for the first
		// whose first three characters equal the scheme code. It keeps the trimmed characters from
		// index 3 to 13. Any exception, such as a value shorter than three characters, or a
		// matching value shorter than 14, is reported and ends the scan, so later indexes are not
		// tried.
		for (int index = 0; index < 1000; index++)
		{
			try
			{
				string tagValue = configuration.GetConfigurationTagValue(StringResolver.Get(1586959871) + index.ToString());
				if (tagValue.Substring(0, 3) == transaction.GetSchemeCode())
				{
					acquirerData = tagValue.Substring(3, 11).Trim();
					break;
				}
			}
			catch (Exception ex)
			{
				ReportError(StringResolver.Get(1586968135), ex.Message);
				break;
			}
		}
		// Empty means no match, or the scan stopped on an error. In that case this field is left
		// out of the request.
		if (acquirerData != string.Empty)
		{
			byte[] asciiBytes = Encoding.ASCII.GetBytes(acquirerData);
			// BitConverter.ToString writes each byte as two hex digits separated by hyphens ("AB"
			// gives "41-42"), and Replace strips a resolved string from that text. The AddTag
			// calls followed by SetField with an empty string are the same sequence used for the
			// chip data below.
			acquirerData = BitConverter.ToString(asciiBytes, 0, asciiBytes.Length).Replace(StringResolver.Get(1586960539), string.Empty);
			request.AddTag(StringResolver.Get(1586961960), 57144, acquirerData);
			request.SetField(StringResolver.Get(1586961960), string.Empty);
		}
		request.SetField(StringResolver.Get(1586961951), StringResolver.Get(1586968106));

		// Chip data is added only for the Chip agreement selection. ReadCardholderData is called
		// before any of the transaction getters used in the tags.
		if (transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Chip)
		{
			string iccField = StringResolver.Get(1586961942);
			ReadCardholderData();
			request.AddTag(iccField, 130, transaction.GetAip());
			request.AddTag(iccField, 132, transaction.GetDedicatedFileName());
			request.AddTag(iccField, 149, transaction.GetTvr());
			request.AddTag(iccField, 154, transaction.GetTransactionDate(false));
			request.AddTag(iccField, 156, StringResolver.Get(1586968164));
			request.AddTag(iccField, 24362, StringResolver.Get(1586968106));
			request.AddTag(iccField, 40706, Amount.ToString());
			request.AddTag(iccField, 40707, StringResolver.Get(1586959414));
			// Formats the first two AID version elements, and the capability tag below formats the
			// first three elements. Shorter arrays throw.
			request.AddTag(iccField, 40713, currentAid.GetVersionNumber()[0].ToString(StringResolver.Get(1586960548)) + currentAid.GetVersionNumber()[1].ToString(StringResolver.Get(1586960548)));
			request.AddTag(iccField, 40720, transaction.GetIssuerApplicationData());
			request.AddTag(iccField, 40730, StringResolver.Get(1586968096));
			request.AddTag(iccField, 40734, device.DeviceSerialNumber);
			request.AddTag(iccField, 40742, transaction.GetApplicationCryptogram());
			request.AddTag(iccField, 40743, transaction.GetCryptogramInformation());
			request.AddTag(iccField, 40755, configuration.TerminalCapabilities[0].ToString(StringResolver.Get(1586960548)) + configuration.TerminalCapabilities[1].ToString(StringResolver.Get(1586960548)) + configuration.TerminalCapabilities[2].ToString(StringResolver.Get(1586960548)));
			request.AddTag(iccField, 40756, transaction.GetCvmResults());
			request.AddTag(iccField, 40757, StringResolver.Get(1586961830));
			request.AddTag(iccField, 40758, transaction.GetAtc());
			request.AddTag(iccField, 40759, transaction.GetUnpredictableNumber());
			request.AddTag(iccField, 40769, batchNumber.ToString());
			request.AddTag(iccField, 40787, StringResolver.Get(1586968086));
			request.SetField(iccField, string.Empty);
		}
		// The copy saved here is packed before the GetPan and track-data changes below. The stored
		// message therefore differs from the one sent, and it has no response code (null).
		request.Pack();
		storage.SaveMessage(sessionId, StringResolver.Get(1586968077), request.ToHexString(), (string)null);

		// From here on, the request holds the values actually sent. This same object later goes to
		// SendReversal or becomes the pending message.
		request.SetField(StringResolver.Get(1586961881), transaction.GetPan());
		if (transaction.GetTrackData() != string.Empty)
		{
			// Track data is included only when non-empty, and a resolved substring in it is
			// replaced by another before it is stored.
			request.SetField(StringResolver.Get(1586962023), transaction.GetTrackData().Replace(StringResolver.Get(1586968066), StringResolver.Get(1586968314)));
		}
		// Repacking is needed so that ToHexString in the send loop reflects the PAN and track-data
		// changes.
		request.Pack();

		// A new HTTP handler is made on each call. Its error event goes to ReportFault and it
		// takes the shared proxy authentication.
		NetPakHTTP msgHandler = new NetPakHTTP();
		msgHandler.HasErrorMessage += new ErrorMessageEventHandler(ReportFault);
		msgHandler.HTTPProxyAuthentication = proxyAuthentication;
		string MAC_Key = configuration.MerchantID;
		string MAC_DBA = BuildDeviceSerialKey();

		// At most two attempts. The second uses a different resolved message type, moves
		// transactionState one step up from 80, and shows "2" on a second display line.
		for (int attempt = 0; attempt < 2; attempt++)
		{
			string messageType = StringResolver.Get(1586968077);
			if (attempt > 0)
			{
				messageType = StringResolver.Get(1586968306);
			}
			transaction.SetMessageType(messageType);
			transactionState = (TransactionState)(80 + attempt);
			OnTransactionState();

			string displayText = device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay) + Translate(transaction.GetLanguage(), StringResolver.Get(1586968295), StringResolver.Get(1586968265));
			if (attempt > 0)
			{
				displayText = displayText + device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + (attempt + 1).ToString();
			}
			device.DisplayMessage(displayText);

			string serverUrl = GetServerUrl(EndpointKind.Authorization, StringResolver.Get(1586968231));
			byte[] response = null;
			// With onlineEnabled false nothing is sent, so response stays null and both attempts
			// end as -1, which leads to a reversal attempt that also sends nothing.
			if (onlineEnabled)
			{
				// The first four hex characters of the packed request, the span ParseResponse
				// reads as the message type, are replaced by this attempt's type string.
				response = msgHandler.SendHTTPOnlineRequest(serverUrl, transaction.GetSessionToken(), MAC_Key, configuration.POS_ID, MAC_DBA, messageType + request.ToHexString().Substring(4), ParseBuildNumber());
			}
			// A missing reply sets -1 and marks a reversal as pending before the next attempt. If
			// both attempts fail, the loop ends with result -1 and reversalNeeded still true.
			if (response == null)
			{
				result = -1;
				transaction.SetReversalPending(true);
				continue;
			}

			// Set as soon as any reply arrives, whatever its code.
			batchRequested = true;
			// ParseResponse returns a string. Convert.ToInt32 throws FormatException on empty or
			// non-numeric text, and nothing in this method catches it.
			result = Convert.ToInt32(ParseResponse(response, ref issuerData));
			// Retry set: 903, 905 to 907, 909 to 912, 915 to 930, 1001, 1011 and 1015. So 904 and
			// 908 end the loop at once, while 920 causes a second try. A retry code on the last
			// attempt leaves reversalNeeded true.
			bool retry = result == 1001 || result == 1011 || result == 1015
				|| result == 903 || result == 905 || result == 906 || result == 907
				|| result == 909 || result == 910 || result == 911 || result == 912
				|| (result >= 915 && result <= 930);
			if (retry)
			{
				transaction.SetReversalPending(true);
				continue;
			}
			// Any code outside the retry set, including declines, clears the pending reversal and
			// stops further attempts.
			transaction.SetReversalPending(false);
			reversalNeeded = false;
			break;
		}

		// Ranges are checked in order: below 0, 0 to 99, 100 to 199, 200 to 299, then 904, then
		// above 1000. Everything else falls to the last branch, for example 300 to 903, 905 to
		// 1000, and 1000 itself.
		if (result < 0)
		{
			OnStatusUpdate(1, StringResolver.Get(1586968442) + Debugging.DebugPrintTrace());
			RecordFailure(FailureCodes.AUTHORIZATION_NO_ONLINE_CONNECTION);
		}
		else if (result < 100)
		{
			// From 0 to 99 no failure is recorded. Only code 1 also sets identification required.
			if (result == 1)
			{
				transaction.SetIdentificationRequired(true);
			}
		}
		else if (result < 200)
		{
			// The text is a prefix, then a code-specific suffix for 100 to 129 and 160 to 163, or
			// the bare number for any other code (150 gives "...150"), then a closing string.
			string declineText = StringResolver.Get(1586968418);
			switch (result)
			{
				case 100:
					declineText += StringResolver.Get(1586968377);
					break;
				case 101:
					declineText += StringResolver.Get(1586968357);
					break;
				case 102:
					declineText += StringResolver.Get(1586968322);
					break;
				case 103:
					declineText += StringResolver.Get(1586968548);
					break;
				case 104:
					declineText += StringResolver.Get(1586968488);
					break;
				case 105:
					declineText += StringResolver.Get(1586968464);
					break;
				case 106:
					declineText += StringResolver.Get(1586966603);
					break;
				case 107:
					declineText += StringResolver.Get(1586966556);
					break;
				case 108:
					declineText += StringResolver.Get(1586966764);
					break;
				case 109:
					declineText += StringResolver.Get(1586966711);
					break;
				case 110:
					declineText += StringResolver.Get(1586966679);
					break;
				case 111:
					declineText += StringResolver.Get(1586966661);
					break;
				case 112:
					declineText += StringResolver.Get(1586966892);
					break;
				case 113:
					declineText += StringResolver.Get(1586966864);
					break;
				case 114:
					declineText += StringResolver.Get(1586966830);
					break;
				case 115:
					declineText += StringResolver.Get(1586966805);
					break;
				case 116:
					declineText += StringResolver.Get(1586967023);
					break;
				case 117:
					declineText += StringResolver.Get(1586966995);
					break;
				case 118:
					declineText += StringResolver.Get(1586966979);
					break;
				case 119:
					declineText += StringResolver.Get(1586966955);
					break;
				case 120:
					declineText += StringResolver.Get(1586967162);
					break;
				case 121:
					declineText += StringResolver.Get(1586967114);
					break;
				case 122:
					declineText += StringResolver.Get(1586967077);
					break;
				case 123:
					declineText += StringResolver.Get(1586967050);
					break;
				case 124:
					declineText += StringResolver.Get(1586967272);
					break;
				case 125:
					declineText += StringResolver.Get(1586967253);
					break;
				case 126:
					declineText += StringResolver.Get(1586967218);
					break;
				case 127:
					declineText += StringResolver.Get(1586967189);
					break;
				case 128:
					declineText += StringResolver.Get(1586967418);
					break;
				case 129:
					declineText += StringResolver.Get(1586967381);
					break;
				case 160:
					declineText += StringResolver.Get(1586967354);
					break;
				case 161:
					declineText += StringResolver.Get(1586967313);
					break;
				case 162:
					declineText += StringResolver.Get(1586967523);
					break;
				case 163:
					declineText += StringResolver.Get(1586967464);
					break;
				default:
					declineText += result.ToString();
					break;
			}
			declineText += StringResolver.Get(1586955303);
			OnStatusUpdate(result, StringResolver.Get(1586969713) + declineText);
			RecordFailure(FailureCodes.AUTHORIZATION_DECLINE);
		}
		else if (result < 300)
		{
			// Builds the text the same way as the branch above. Codes 200 to 206 and 210 reuse
			// suffixes from that branch. OnHotCardAction can change hotCardAction through ref, and
			// the value after that call is reported.
			string pickUpText = StringResolver.Get(1586969683);
			int hotCardAction = 0;
			switch (result)
			{
				case 200:
					pickUpText += StringResolver.Get(1586968377);
					break;
				case 201:
					pickUpText += StringResolver.Get(1586968357);
					break;
				case 202:
					pickUpText += StringResolver.Get(1586968322);
					break;
				case 203:
					pickUpText += StringResolver.Get(1586968548);
					break;
				case 204:
					pickUpText += StringResolver.Get(1586968488);
					break;
				case 205:
					pickUpText += StringResolver.Get(1586968464);
					break;
				case 206:
					pickUpText += StringResolver.Get(1586966603);
					break;
				case 207:
					pickUpText += StringResolver.Get(1586969628);
					break;
				case 208:
					pickUpText += StringResolver.Get(1586969607);
					break;
				case 209:
					pickUpText += StringResolver.Get(1586969841);
					break;
				case 210:
					pickUpText += StringResolver.Get(1586967381);
					break;
				default:
					pickUpText += result.ToString();
					break;
			}
			pickUpText += StringResolver.Get(1586955303);
			OnStatusUpdate(result, StringResolver.Get(1586969713) + pickUpText);
			RecordFailure(FailureCodes.AUTHORIZATION_DECLINE_TAKE_CARD);
			OnHotCardAction(result, Translate(configuration.DefaultLanguage, StringResolver.Get(1586969817), StringResolver.Get(1586969781)), Translate(configuration.DefaultLanguage, StringResolver.Get(1586969736), StringResolver.Get(1586969952)), ref hotCardAction);
			OnStatusUpdate(result, StringResolver.Get(1586969926) + hotCardAction.ToString());
		}
		else if (result == 904)
		{
			// 904 never triggers a retry and gets its own message. This is checked before the
			// range above 1000.
			OnStatusUpdate(1, StringResolver.Get(1586969877) + Debugging.DebugPrintTrace());
			RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
		}
		else if (result > 1000)
		{
			OnStatusUpdate(1, StringResolver.Get(1586969862) + Debugging.DebugPrintTrace());
			RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
		}
		else
		{
			// This catch-all puts the numeric code in the status text, unlike the 904 and
			// above-1000 messages.
			OnStatusUpdate(1, StringResolver.Get(1586970103) + result.ToString() + StringResolver.Get(1586955295) + Debugging.DebugPrintTrace());
			RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
		}

		// The reversal sends the transmitted request, including track data, and its result is not
		// used. Only when there is no reversal are the request and code kept on the transaction.
		if (reversalNeeded)
		{
			SendReversal(request);
		}
		else
		{
			transaction.SetPendingMessage(request);
			transaction.SetResultCode(result);
		}
		transactionState = TransactionState.Authorized;
		OnTransactionState();
		return result;
	}

	/// <summary>
	/// Builds a reversal-format message by copying fields from original, with fixed values 400 and
	/// 4021. It sends it with the same two-attempt loop as Authorize, but without touching the
	/// reversal-pending flag. Only a final result of 400 is treated as success. Any other value,
	/// such as 0 or 100, is reported and recorded as a failure.
	/// </summary>
	private int SendReversal(IsoMessage original)
	{
		int result = -2;
		IsoMessage reversal = new IsoMessage(IsoMessage.MessageFormat.ReversalRequest);

		reversal.SetField(StringResolver.Get(1586961881), original.GetField(StringResolver.Get(1586961881)));
		reversal.SetField(StringResolver.Get(1586961873), original.GetField(StringResolver.Get(1586961873)));
		reversal.SetField(StringResolver.Get(1586961865), original.GetField(StringResolver.Get(1586961865)));
		reversal.SetField(StringResolver.Get(1586961857), original.GetField(StringResolver.Get(1586961857)));
		reversal.SetField(StringResolver.Get(1586961848), original.GetField(StringResolver.Get(1586961848)));
		reversal.SetField(StringResolver.Get(1586961839), original.GetField(StringResolver.Get(1586961839)));
		reversal.SetField(StringResolver.Get(1586961830), original.GetField(StringResolver.Get(1586961830)));
		reversal.SetField(StringResolver.Get(1586961812), 400);
		reversal.SetField(StringResolver.Get(1586961803), 4021);
		reversal.SetField(StringResolver.Get(1586961794), original.GetField(StringResolver.Get(1586961794)));
		reversal.SetField(StringResolver.Get(1586962023), original.GetField(StringResolver.Get(1586962023)));
		reversal.SetField(StringResolver.Get(1586962014), original.GetField(StringResolver.Get(1586962014)));
		reversal.SetField(StringResolver.Get(1586961987), original.GetField(StringResolver.Get(1586961987)));
		reversal.SetField(StringResolver.Get(1586961978), original.GetField(StringResolver.Get(1586961978)));
		reversal.SetField(StringResolver.Get(1586961969), original.GetField(StringResolver.Get(1586961969)));
		reversal.SetField(StringResolver.Get(1586961951), original.GetField(StringResolver.Get(1586961951)));
		// The chip field is copied only for the Chip agreement selection, so for other selections
		// the reversal has no chip data.
		if (transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Chip)
		{
			string iccField = StringResolver.Get(1586961942);
			reversal.SetField(iccField, original.GetField(StringResolver.Get(1586961942)));
		}
		// Joins a resolved type string with three fields of the original message, read after the
		// copies above.
		reversal.SetField(StringResolver.Get(1586961933), StringResolver.Get(1586968077) + original.GetField(StringResolver.Get(1586961857)) + original.GetField(StringResolver.Get(1586961848)) + original.GetField(StringResolver.Get(1586961924)));
		reversal.Pack();

		NetPakHTTP msgHandler = new NetPakHTTP();
		msgHandler.HasErrorMessage += new ErrorMessageEventHandler(ReportFault);
		msgHandler.HTTPProxyAuthentication = proxyAuthentication;
		string MAC_Key = configuration.MerchantID;
		// Same value as BuildDeviceSerialKey, computed inline.
		string MAC_DBA = (StringResolver.Get(1586958541) + device.DeviceSerialNumber.PadLeft(13, '0')).PadLeft(32, '0');
		string serverUrl = GetServerUrl(EndpointKind.Authorization, StringResolver.Get(1586968231));

		for (int attempt = 0; attempt < 2; attempt++)
		{
			string messageType = StringResolver.Get(1586970090);
			if (attempt > 0)
			{
				messageType = StringResolver.Get(1586970079);
			}
			// Both attempts use states 83 and 84, the same pair SendAdvice uses.
			transactionState = (TransactionState)(83 + attempt);
			OnTransactionState();

			string displayText = device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay) + Translate(transaction.GetLanguage(), StringResolver.Get(1586970068), StringResolver.Get(1586970031));
			if (attempt > 0)
			{
				displayText = displayText + device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + (attempt + 1).ToString();
			}
			device.DisplayMessage(displayText);

			byte[] response = null;
			if (onlineEnabled)
			{
				response = msgHandler.SendHTTPOnlineRequest(serverUrl, transaction.GetSessionToken(), MAC_Key, configuration.POS_ID, MAC_DBA, messageType + reversal.ToHexString().Substring(4), ParseBuildNumber());
			}
			if (response == null)
			{
				result = -1;
				continue;
			}

			batchRequested = true;
			string issuerData = string.Empty;
			result = Convert.ToInt32(ParseResponse(response, ref issuerData));
			bool retry = result == 1001 || result == 1011 || result == 1015
				|| result == 903 || result == 905 || result == 906 || result == 907
				|| result == 909 || result == 910 || result == 911 || result == 912
				|| (result >= 915 && result <= 930);
			// The retry set is the same as in Authorize. Any other code, including a decline, ends
			// the loop.
			if (!retry)
			{
				break;
			}
		}

		// Any result other than 400 takes one of the four error branches, for example -1 when both
		// attempts got no reply.
		if (result != 400)
		{
			if (result < 0)
			{
				OnStatusUpdate(1, StringResolver.Get(1586968442) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_NO_ONLINE_CONNECTION);
			}
			else if (result == 904)
			{
				OnStatusUpdate(1, StringResolver.Get(1586969877) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
			}
			else if (result > 1000)
			{
				OnStatusUpdate(1, StringResolver.Get(1586969862) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
			}
			else
			{
				OnStatusUpdate(1, StringResolver.Get(1586970103) + result.ToString() + StringResolver.Get(1586955295) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
			}
		}
		return result;
	}

	/// <summary>
	/// Reads the first two bytes as the status characters. It then skips past two CR LF pairs so
	/// that position points at the body; a response shorter than two bytes throws. A CR not
	/// followed by LF is stepped over and scanning goes on. For the reply "XY a\r\nb\r\n" followed
	/// by body bytes, position ends on the first body byte.
	/// </summary>
	private string ParseResponse(byte[] response, ref string issuerData)
	{
		string status = string.Empty;
		char first = Convert.ToChar(response[0]);
		status = string.Concat(first.ToString(), Convert.ToChar(response[1]).ToString());

		int position = 2;
		while (position + 2 <= response.Length)
		{
			// The loop condition leaves at least one byte after the CR, so reading the byte that
			// follows it stays in range.
			if (response[position] == 13)
			{
				position++;
				if (response[position] == 10)
				{
					position++;
					break;
				}
			}
			position++;
		}
		while (position + 2 <= response.Length)
		{
			if (response[position] == 13)
			{
				position++;
				if (response[position] == 10)
				{
					position++;
					break;
				}
			}
			position++;
		}

		string responseCode = string.Empty;
		// Only this status value leads to unpacking. If the scans found no second CR LF, position
		// is near the end and the hex body is short or empty.
		if (status == StringResolver.Get(1586968164))
		{
			string messageHex = BitConverter.ToString(response, position);
			messageHex = messageHex.Replace(StringResolver.Get(1586960539), string.Empty);
			// When the hex text ends with a resolved string, the last four hex characters (two
			// bytes) are cut off before unpacking.
			if (messageHex.EndsWith(StringResolver.Get(1586970000)))
			{
				messageHex = messageHex.Substring(0, messageHex.Length - 4);
			}

			string messageType = string.Empty;
			// The first four hex characters are parsed as a decimal number to pick the message
			// format, so "0210" gives 210. Any non-digit there, such as "0A10", throws
			// FormatException.
			messageType = messageHex.Substring(0, 4);

			IsoMessage message = new IsoMessage((IsoMessage.MessageFormat)Convert.ToInt32(messageType));
			message.LoadHex(messageHex);
			message.Unpack();

			// Issuer data, response code, approval code and reference data are all taken from the
			// unpacked reply before the PAN is changed.
			issuerData = message.GetField(StringResolver.Get(1586961942));
			responseCode = message.GetField(StringResolver.Get(1586961996));
			transaction.SetApprovalCode(message.GetField(StringResolver.Get(1586962005)));
			transaction.SetReferenceData(message.GetField(StringResolver.Get(1586961924)));

			string maskedPan = message.GetField(StringResolver.Get(1586961881));
			// Keeps the first six and last four characters and zero-fills the middle, so
			// "1234567890123456" becomes "1234560000003456". A value shorter than ten characters
			// throws ArgumentOutOfRangeException.
			maskedPan = maskedPan.Substring(0, 6) + new string('0', maskedPan.Length - 10) + maskedPan.Substring(maskedPan.Length - 4);
			message.SetField(StringResolver.Get(1586961881), maskedPan);
			message.Pack();
			storage.SaveMessage(sessionId, messageType, message.ToHexString(), responseCode);
		}
		else if (status == StringResolver.Get(1586961839))
		{
			responseCode = StringResolver.Get(1586969989) + status;
		}
		else
		{
			responseCode = StringResolver.Get(1586969989) + status;
		}

		return responseCode;
	}

	/// <summary>
	/// Sends a reversal-format message built mostly from fields of currentMessage, with the current
	/// Amount, trace counter and date, and field values from GetProcessingCode and 4000. It uses
	/// the same two-attempt loop, states 83 and 84, display text and success rule (400) as
	/// SendReversal.
	/// </summary>
	private int SendAdvice()
	{
		int result = -2;
		IsoMessage advice = new IsoMessage(IsoMessage.MessageFormat.ReversalRequest);

		advice.SetField(StringResolver.Get(1586961881), currentMessage.GetField(StringResolver.Get(1586961881)));
		advice.SetField(StringResolver.Get(1586961873), currentMessage.GetField(StringResolver.Get(1586961873)));
		advice.SetField(StringResolver.Get(1586961865), Amount);
		advice.SetField(StringResolver.Get(1586961857), systemTraceCounter);
		advice.SetField(StringResolver.Get(1586961848), transaction.GetTransactionDate(true));
		advice.SetField(StringResolver.Get(1586961839), currentMessage.GetField(StringResolver.Get(1586961839)));
		advice.SetField(StringResolver.Get(1586961830), currentMessage.GetField(StringResolver.Get(1586961830)));
		advice.SetField(StringResolver.Get(1586961812), GetProcessingCode());
		advice.SetField(StringResolver.Get(1586961803), 4000);
		advice.SetField(StringResolver.Get(1586961794), currentMessage.GetField(StringResolver.Get(1586961794)));
		advice.SetField(StringResolver.Get(1586962014), currentMessage.GetField(StringResolver.Get(1586962014)));
		// This one field is read from currentMessage by the number 38 rather than by a resolved
		// name.
		advice.SetField(StringResolver.Get(1586962005), currentMessage.GetField(38));
		advice.SetField(StringResolver.Get(1586961987), currentMessage.GetField(StringResolver.Get(1586961987)));
		// Same AID-name test as in Authorize. Otherwise the merchant field comes from
		// currentMessage instead of the configuration.
		if (currentAid.GetName() == StringResolver.Get(1586968146))
		{
			advice.SetField(StringResolver.Get(1586961978), configuration.MerchantBankID + agreementInfo.GetAgreementNumber().PadLeft(12, '0'));
		}
		else
		{
			advice.SetField(StringResolver.Get(1586961978), currentMessage.GetField(StringResolver.Get(1586961978)));
		}
		advice.SetField(StringResolver.Get(1586961969), currentMessage.GetField(StringResolver.Get(1586961969)));
		advice.SetField(StringResolver.Get(1586961951), currentMessage.GetField(StringResolver.Get(1586961951)));
		// Chip data is copied only when currentMessage has a non-empty IccData field, and
		// RefreshField is then called on it.
		if (currentMessage.GetField(IsoMessage.MessageField.IccData) != string.Empty)
		{
			string iccField = StringResolver.Get(1586961942);
			advice.SetField(iccField, currentMessage.GetField(StringResolver.Get(1586961942)));
			advice.RefreshField(StringResolver.Get(1586961942));
		}
		// Unlike SendReversal, this starts with the transaction's current message type.
		advice.SetField(StringResolver.Get(1586961933), transaction.GetMessageType() + currentMessage.GetField(StringResolver.Get(1586961857)) + currentMessage.GetField(StringResolver.Get(1586961848)) + currentMessage.GetField(StringResolver.Get(1586961924)));
		advice.SetField(61);
		advice.Pack();

		NetPakHTTP msgHandler = new NetPakHTTP();
		msgHandler.HasErrorMessage += new ErrorMessageEventHandler(ReportFault);
		msgHandler.HTTPProxyAuthentication = proxyAuthentication;
		string MAC_Key = configuration.MerchantID;
		string MAC_DBA = (StringResolver.Get(1586958541) + device.DeviceSerialNumber.PadLeft(13, '0')).PadLeft(32, '0');
		string serverUrl = GetServerUrl(EndpointKind.Authorization, StringResolver.Get(1586968231));

		for (int attempt = 0; attempt < 2; attempt++)
		{
			string messageType = StringResolver.Get(1586970090);
			if (attempt > 0)
			{
				messageType = StringResolver.Get(1586970079);
			}
			transactionState = (TransactionState)(83 + attempt);
			OnTransactionState();

			string displayText = device.GetControlCharStr(Itos.DisplayMessageControlChars.ClearDisplay) + Translate(transaction.GetLanguage(), StringResolver.Get(1586970068), StringResolver.Get(1586970031));
			if (attempt > 0)
			{
				displayText = displayText + device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine) + (attempt + 1).ToString();
			}
			device.DisplayMessage(displayText);

			byte[] response = null;
			if (onlineEnabled)
			{
				response = msgHandler.SendHTTPOnlineRequest(serverUrl, transaction.GetSessionToken(), MAC_Key, configuration.POS_ID, MAC_DBA, messageType + advice.ToHexString().Substring(4), ParseBuildNumber());
			}
			if (response == null)
			{
				result = -1;
				continue;
			}

			batchRequested = true;
			string issuerData = string.Empty;
			result = Convert.ToInt32(ParseResponse(response, ref issuerData));
			bool retry = result == 1001 || result == 1011 || result == 1015
				|| result == 903 || result == 905 || result == 906 || result == 907
				|| result == 909 || result == 910 || result == 911 || result == 912
				|| (result >= 915 && result <= 930);
			if (!retry)
			{
				break;
			}
		}

		if (result != 400)
		{
			if (result < 0)
			{
				OnStatusUpdate(1, StringResolver.Get(1586968442) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_NO_ONLINE_CONNECTION);
			}
			else if (result == 904)
			{
				OnStatusUpdate(1, StringResolver.Get(1586969877) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
			}
			else if (result > 1000)
			{
				OnStatusUpdate(1, StringResolver.Get(1586969862) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
			}
			else
			{
				OnStatusUpdate(1, StringResolver.Get(1586970103) + result.ToString() + StringResolver.Get(1586955295) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.AUTHORIZATION_ERROR);
			}
		}
		return result;
	}

	/// <summary>
	/// Left-pads the device serial number to 13 characters with '0', prepends a resolved string,
	/// then left-pads the result to 32 characters. A serial of "12345" gives "0000000012345" before
	/// the prefix.
	/// </summary>
	private string BuildDeviceSerialKey()
	{
		return (StringResolver.Get(1586958541) + device.DeviceSerialNumber.PadLeft(13, '0')).PadLeft(32, '0');
	}

	/// <summary>
	/// Reads tag-length-value data and copies up to three known tags into the transaction. It
	/// returns the value of a fourth tag, or an empty string when that tag is absent. Entry mode is
	/// characters 2 to 3 and condition code characters 4 to 5 of one value, so "AB0512" gives "05"
	/// and "12". A value shorter than six characters throws.
	/// </summary>
	private string ApplyResponseFields(string data)
	{
		SortedList fields = ParseTlvFields(data);
		if (fields.Contains(StringResolver.Get(1586970236)))
		{
			transaction.SetMessageType(fields[StringResolver.Get(1586970236)].ToString());
		}
		if (fields.Contains(StringResolver.Get(1586970223)))
		{
			transaction.SetSessionToken(fields[StringResolver.Get(1586970223)].ToString());
		}
		if (fields.Contains(StringResolver.Get(1586970210)))
		{
			transaction.SetEntryMode(fields[StringResolver.Get(1586970210)].ToString().Substring(2, 2));
			transaction.SetConditionCode(fields[StringResolver.Get(1586970210)].ToString().Substring(4, 2));
		}
		if (fields.Contains(StringResolver.Get(1586970197)))
		{
			return fields[StringResolver.Get(1586970197)].ToString();
		}
		return string.Empty;
	}

	/// <summary>
	/// Each entry is a 6-character tag, a 2-character hex length, then that many characters of
	/// value. "ABCDEF03xyzGHIJKL01q" gives ABCDEF=xyz and GHIJKL=q. A leftover of seven characters
	/// or fewer is ignored. A length longer than what remains throws, and a repeated tag makes
	/// SortedList.Add throw ArgumentException.
	/// </summary>
	private SortedList ParseTlvFields(string data)
	{
		SortedList fields = new SortedList();
		string remaining = data;
		while (remaining.Length > 7)
		{
			string tag = remaining.Substring(0, 6);
			int length = Convert.ToInt32(remaining.Substring(6, 2), 16);
			string value = remaining.Substring(8, length);
			fields.Add(tag, value);
			remaining = remaining.Substring(8 + length);
		}
		return fields;
	}

	/// <summary>
	/// Writes the opposite of ParseTlvFields: tag, two-character length, value. Entries are added
	/// only when their source value is present, and they come out in the SortedList's key order
	/// rather than the order they were added. The length uses the resolved format string used for
	/// byte fields, while ParseTlvFields reads it as hex.
	/// </summary>
	private string EncodeTagFields()
	{
		string encoded = string.Empty;
		SortedList fields = new SortedList();
		if ((transaction.GetMessageType() ?? string.Empty) != string.Empty)
		{
			fields.Add(StringResolver.Get(1586970236), transaction.GetMessageType());
		}
		if ((transaction.GetEntryMode() ?? string.Empty) != string.Empty)
		{
			// Builds the same prefix, entry mode and condition code shape that ApplyResponseFields
			// later splits at characters 2 and 4.
			fields.Add(StringResolver.Get(1586970210), StringResolver.Get(1586968164) + transaction.GetEntryMode() + transaction.GetConditionCode());
		}
		if ((transaction.GetCustomerReference() ?? string.Empty) != string.Empty)
		{
			fields.Add(StringResolver.Get(1586970184), transaction.GetCustomerReference());
		}
		if (transaction.GetSessionToken() != string.Empty)
		{
			string sessionToken = transaction.GetSessionToken().ToString();
			fields.Add(StringResolver.Get(1586970223), sessionToken);
		}
		if ((transaction.GetAdditionalData() ?? string.Empty) != string.Empty)
		{
			fields.Add(StringResolver.Get(1586970197), transaction.GetAdditionalData());
		}
		if (agreementInfo != null)
		{
			string agreementNumber = agreementInfo.GetAgreementNumber().Trim();
			fields.Add(StringResolver.Get(1586970171), agreementNumber);
		}
		if (transaction.IsFallback())
		{
			// Only fallback transactions get this entry. Its key is a numeric constant formatted
			// with the resolved format string.
			fields.Add(16736012.ToString(StringResolver.Get(1586960548)), StringResolver.Get(1586960556));
		}
		foreach (DictionaryEntry entry in fields)
		{
			string value = entry.Value.ToString();
			// The length is left-padded to at least two characters; a longer formatted length is
			// written as it is.
			encoded = encoded + entry.Key.ToString() + value.Length.ToString(StringResolver.Get(1586960548)).PadLeft(2, '0');
			encoded += value;
		}
		return encoded;
	}

	/// <summary>
	/// Purchase gives 201 when the card action is Accept or AcceptOffline and 200 otherwise.
	/// Refund_Cancel gives 400, 401, 420 or 421 by decision code. Any other decision code or
	/// transaction type gives 0.
	/// </summary>
	private int GetProcessingCode()
	{
		int code = 0;
		if (transactionType == TransactionTypes.Purchase)
		{
			if (transaction.GetCardAction() == TransactionData.CardAction.Accept || transaction.GetCardAction() == TransactionData.CardAction.AcceptOffline)
			{
				code = 201;
			}
			else
			{
				code = 200;
			}
		}
		else if (transactionType == TransactionTypes.Refund_Cancel)
		{
			if (transaction.GetDecisionCode() == TransactionData.DecisionCode.FullReversal)
			{
				code = 400;
			}
			else if (transaction.GetDecisionCode() == TransactionData.DecisionCode.PartialReversal)
			{
				code = 401;
			}
			else if (transaction.GetDecisionCode() == TransactionData.DecisionCode.FullReversalAdvice)
			{
				code = 420;
			}
			else if (transaction.GetDecisionCode() == TransactionData.DecisionCode.PartialReversalAdvice)
			{
				code = 421;
			}
		}
		return code;
	}

	/// <summary>
	/// Builds a notification message, using the reversal variant for Refund_Cancel, with the same
	/// chip tag list as Authorize. It hands the packed hex to SendMessageToHost and returns its
	/// result, with no retry loop of its own.
	/// </summary>
	private bool SendOnlineTransaction()
	{
		bool sent = false;
		IsoMessage.MessageFormat format = IsoMessage.MessageFormat.FinancialNotification;
		if (transactionType == TransactionTypes.Refund_Cancel)
		{
			format = IsoMessage.MessageFormat.ReversalNotification;
		}
		IsoMessage message = new IsoMessage(format);

		message.SetField(StringResolver.Get(1586961881), transaction.GetPan(false));
		// The resolved prefix is used on both sides of the entry mode, so the transaction's
		// condition code is not included here.
		message.SetField(StringResolver.Get(1586961873), StringResolver.Get(1586968164) + transaction.GetEntryMode() + StringResolver.Get(1586968164));
		message.SetField(StringResolver.Get(1586961865), Amount);
		message.SetField(StringResolver.Get(1586961857), systemTraceCounter);
		message.SetField(StringResolver.Get(1586961848), transaction.GetTransactionDate(true));
		message.SetField(StringResolver.Get(1586961839), transaction.GetCurrencyCode()[0].ToString(StringResolver.Get(1586960548)) + transaction.GetCurrencyCode()[1].ToString(StringResolver.Get(1586960548)));
		message.SetField(StringResolver.Get(1586961830), BuildStatusString());
		if (transaction.HasOtherAmount())
		{
			message.SetField(StringResolver.Get(1586961821), transaction.GetOtherAmount().ToString(StringResolver.Get(1586968155)));
		}
		message.SetField(StringResolver.Get(1586961812), GetProcessingCode());
		message.SetField(StringResolver.Get(1586961794), configuration.MerchantCategoryCode);
		message.SetField(StringResolver.Get(1586962014), sessionId);
		// Approval code, response code, tag 138 and reference data are sent only when an approval
		// code exists.
		if (transaction.GetApprovalCode() != string.Empty)
		{
			message.SetField(StringResolver.Get(1586962005), transaction.GetApprovalCode());
			message.SetField(StringResolver.Get(1586961996), transaction.GetResponseCode());
		}
		message.SetField(StringResolver.Get(1586961987), configuration.EMVTerminalID);
		message.SetField(StringResolver.Get(1586961978), configuration.MerchantBankID + configuration.MerchantID);
		message.SetField(StringResolver.Get(1586961969), BuildMerchantHeader());
		message.SetField(StringResolver.Get(1586961951), StringResolver.Get(1586968106));

		if (transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Chip)
		{
			string iccField = StringResolver.Get(1586961942);
			ReadCardholderData();
			message.AddTag(iccField, 130, transaction.GetAip());
			message.AddTag(iccField, 132, transaction.GetDedicatedFileName());
			message.AddTag(iccField, 149, transaction.GetTvr());
			message.AddTag(iccField, 154, transaction.GetTransactionDate(false));
			message.AddTag(iccField, 156, StringResolver.Get(1586968164));
			message.AddTag(iccField, 24362, StringResolver.Get(1586968106));
			message.AddTag(iccField, 40706, Amount.ToString());
			message.AddTag(iccField, 40707, StringResolver.Get(1586959414));
			message.AddTag(iccField, 40713, currentAid.GetVersionNumber()[0].ToString(StringResolver.Get(1586960548)) + currentAid.GetVersionNumber()[1].ToString(StringResolver.Get(1586960548)));
			message.AddTag(iccField, 40720, transaction.GetIssuerApplicationData());
			message.AddTag(iccField, 40730, StringResolver.Get(1586968096));
			message.AddTag(iccField, 40734, device.DeviceSerialNumber);
			message.AddTag(iccField, 40742, transaction.GetApplicationCryptogram());
			message.AddTag(iccField, 40743, transaction.GetCryptogramInformation());
			message.AddTag(iccField, 40755, configuration.TerminalCapabilities[0].ToString(StringResolver.Get(1586960548)) + configuration.TerminalCapabilities[1].ToString(StringResolver.Get(1586960548)) + configuration.TerminalCapabilities[2].ToString(StringResolver.Get(1586960548)));
			message.AddTag(iccField, 40756, transaction.GetCvmResults());
			message.AddTag(iccField, 40757, StringResolver.Get(1586961830));
			message.AddTag(iccField, 40758, transaction.GetAtc());
			message.AddTag(iccField, 40759, transaction.GetUnpredictableNumber());
			message.AddTag(iccField, 40769, batchNumber.ToString());
			message.AddTag(iccField, 40787, StringResolver.Get(1586968086));
			if (transaction.GetApprovalCode() != string.Empty)
			{
				message.AddTag(iccField, 138, transaction.GetAuthorisationResponseCode());
			}
			message.SetField(iccField, string.Empty);
		}
		if (transaction.GetApprovalCode() != string.Empty)
		{
			message.SetField(StringResolver.Get(1586961924), transaction.GetReferenceData());
		}
		// Adds the tag-length-value string from EncodeTagFields and the scheme code after the chip
		// data.
		message.SetField(StringResolver.Get(1586962171), EncodeTagFields());
		message.SetField(StringResolver.Get(1586962162), transaction.GetSchemeCode());
		message.Pack();

		string messageType = StringResolver.Get(1586956331);
		sent = SendMessageToHost(messageType, message.ToHexString(), configuration.MerchantID, configuration.EMVTerminalID);
		return sent;
	}

	/// <summary>
	/// For a full or partial reversal decision, the sequence number is updated first.
	/// SendPreAuthorization is called only if that succeeds, because &amp;&amp; stops early. All
	/// other decision codes go to SendOfflineAdvice.
	/// </summary>
	private bool CanProceedOffline()
	{
		if (transaction.GetDecisionCode() == TransactionData.DecisionCode.FullReversal || transaction.GetDecisionCode() == TransactionData.DecisionCode.PartialReversal)
		{
			return UpdateSequenceNumber() && SendPreAuthorization();
		}
		return SendOfflineAdvice();
	}
}
