/*
 * Builds transaction messages, stores them encrypted for later settlement, and handles the related
 * HTTP calls to the host. SendPreAuthorization, SendOfflineAdvice and SendFinancialRequest each
 * fill an IsoMessage from the transaction, the configuration or the held currentMessage, pack it
 * and pass the hex to SendMessage. SendMessage encrypts the card number under a key built from the
 * trace counter, merchant and terminal, then saves the row through storage. SendBatchesIfDue
 * decides when SendPendingBatches runs; that method reads stored rows, restores card numbers with
 * DecryptResponse and posts the joined batch through SendBatchOnline. Other methods lock batches,
 * fetch a report, check a transaction by session, resolve server URLs and read a keyed-in card
 * number and expiry.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using fi.zenleren.EMVLumoCore;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

internal sealed partial class ApplicationSelector
{
	/// <summary>
	/// Copies most fields from currentMessage, so currentMessage must be set before this is called.
	/// SendOfflineAdvice clears it to null afterwards, which means this must run first. Other
	/// fields come from transaction, Amount and systemTraceCounter. The result of SendMessageToHost
	/// is returned unchanged.
	/// </summary>
	private bool SendPreAuthorization()
	{
		bool result = false;
		IsoMessage message = new IsoMessage(IsoMessage.MessageFormat.Advice);
		message.SetField(2, transaction.GetPan(false));
		message.SetField(3, currentMessage.GetField(3));
		message.SetField(StringResolver.Get(1586961865), Amount);
		message.SetField(StringResolver.Get(1586961857), systemTraceCounter);
		message.SetField(12, currentMessage.GetField(12));
		message.SetField(14, currentMessage.GetField(14));
		message.SetField(22, currentMessage.GetField(22));
		message.SetField(StringResolver.Get(1586961812), GetProcessingCode());
		message.SetField(25, StringResolver.Get(1586970158));
		message.SetField(26, currentMessage.GetField(26));
		message.SetField(37, currentMessage.GetField(37));
		// Fields 38 and 39 are copied together, and only when field 38 is non-empty; otherwise
		// both are left out.
		if (currentMessage.GetField(38) != string.Empty)
		{
			message.SetField(38, currentMessage.GetField(38));
			message.SetField(39, currentMessage.GetField(39));
		}
		message.SetField(41, currentMessage.GetField(41));
		message.SetField(42, currentMessage.GetField(42));
		message.SetField(43, currentMessage.GetField(43));
		message.SetField(49, currentMessage.GetField(49));
		string originalData = string.Empty;
		originalData += currentMessage.GetField(StringResolver.Get(1586962014));
		originalData += currentMessage.GetField(StringResolver.Get(1586961848));
		// The third part is left-padded with zeros to 11 characters, so "123" becomes
		// "00000000123". The first two parts are added as they are.
		originalData += currentMessage.GetField(StringResolver.Get(1586961924)).PadLeft(11, '0');
		message.SetField(StringResolver.Get(1586961933), originalData);
		message.SetField(StringResolver.Get(1586962171), currentMessage.GetField(61));
		message.SetField(93, currentMessage.GetField(93));
		message.Pack();
		string messageType = StringResolver.Get(1586970147);
		// Substring(3, 12) takes characters 3 to 14 of field 42 as the merchant id. A field
		// shorter than 15 characters makes Substring throw.
		result = SendMessageToHost(messageType, message.ToHexString(), currentMessage.GetField(42).Substring(3, 12), currentMessage.GetField(41));
		return result;
	}

	/// <summary>
	/// Builds the advice only from transaction and configuration data, without reading
	/// currentMessage. It shares its message type string with SendPreAuthorization.
	/// </summary>
	private bool SendOfflineAdvice()
	{
		bool result = false;
		IsoMessage.MessageFormat format = IsoMessage.MessageFormat.Advice;
		IsoMessage message = new IsoMessage(format);
		message.SetField(StringResolver.Get(1586961881), transaction.GetPan(false));
		// The entry mode is placed between two copies of the same resolved string.
		message.SetField(StringResolver.Get(1586961873), StringResolver.Get(1586968164) + transaction.GetEntryMode() + StringResolver.Get(1586968164));
		message.SetField(StringResolver.Get(1586961865), Amount);
		message.SetField(StringResolver.Get(1586961857), systemTraceCounter);
		message.SetField(StringResolver.Get(1586961848), transaction.GetTransactionDate(true));
		// ReadCardNumber fills these two bytes from the typed expiry, year first and then month.
		// Each byte uses the same format string and the two results are joined.
		message.SetField(StringResolver.Get(1586961839), transaction.xu()[0].ToString(StringResolver.Get(1586960548)) + transaction.xu()[1].ToString(StringResolver.Get(1586960548)));
		message.SetField(StringResolver.Get(1586961830), BuildStatusString());
		message.SetField(StringResolver.Get(1586961812), GetProcessingCode());
		message.SetField(StringResolver.Get(1586961803), StringResolver.Get(1586970158));
		message.SetField(StringResolver.Get(1586961794), configuration.MerchantCategoryCode);
		message.SetField(StringResolver.Get(1586962014), sessionId);
		message.SetField(StringResolver.Get(1586961987), configuration.EMVTerminalID);
		// DecryptResponse later reads the merchant id back as characters 3 to 14 of this field.
		// The digest it rebuilds therefore matches only when the bank id is three characters and
		// the merchant id twelve.
		message.SetField(StringResolver.Get(1586961978), configuration.MerchantBankID + configuration.MerchantID);
		message.SetField(StringResolver.Get(1586961969), BuildMerchantHeader());
		message.SetField(StringResolver.Get(1586961951), StringResolver.Get(1586968106));
		message.SetField(StringResolver.Get(1586962171), EncodeTagFields());
		message.SetField(StringResolver.Get(1586962162), transaction.GetSchemeCode());
		message.Pack();
		string messageType = StringResolver.Get(1586970147);
		result = SendMessageToHost(messageType, message.ToHexString(), configuration.MerchantID, configuration.EMVTerminalID);
		// Cleared whether or not the send succeeded, so a later SendPreAuthorization cannot run
		// without a new currentMessage.
		currentMessage = null;
		return result;
	}

	/// <summary>
	/// Fields marked optional appear only when the transaction has the matching data. This message
	/// is saved through SendMessage with useTypeInKey false, unlike the two advice builders.
	/// </summary>
	private bool SendFinancialRequest()
	{
		bool result = false;
		IsoMessage message = new IsoMessage(IsoMessage.MessageFormat.FinancialRequest);
		message.SetField(StringResolver.Get(1586961881), transaction.GetPan(false));
		message.SetField(StringResolver.Get(1586961873), StringResolver.Get(1586968164) + transaction.GetEntryMode() + StringResolver.Get(1586968164));
		message.SetField(StringResolver.Get(1586961865), Amount);
		message.SetField(StringResolver.Get(1586961857), systemTraceCounter);
		message.SetField(StringResolver.Get(1586961848), transaction.GetTransactionDate(true));
		message.SetField(StringResolver.Get(1586961839), transaction.xu()[0].ToString(StringResolver.Get(1586960548)) + transaction.xu()[1].ToString(StringResolver.Get(1586960548)));
		message.SetField(StringResolver.Get(1586961830), BuildStatusString());
		if (transaction.HasOtherAmount())
		{
			message.SetField(StringResolver.Get(1586961821), transaction.GetOtherAmount().ToString(StringResolver.Get(1586968155)));
		}
		message.SetField(StringResolver.Get(1586961812), 260);
		// -1 means no transaction number; any other value is zero-padded to four digits, so 7
		// becomes "0007".
		if (transaction.GetTransactionNumber() != -1)
		{
			message.SetField(StringResolver.Get(1586961803), transaction.GetTransactionNumber().ToString().PadLeft(4, '0'));
		}
		message.SetField(StringResolver.Get(1586961794), configuration.MerchantCategoryCode);
		message.SetField(StringResolver.Get(1586962014), sessionId);
		// The same approval-code test controls this field pair, tag 138 and the reference data
		// below, so all of them appear together or are all left out.
		if (transaction.GetApprovalCode() != string.Empty)
		{
			message.SetField(StringResolver.Get(1586962005), transaction.GetApprovalCode());
			message.SetField(StringResolver.Get(1586961996), transaction.GetResponseCode());
		}
		message.SetField(StringResolver.Get(1586961987), configuration.EMVTerminalID);
		message.SetField(StringResolver.Get(1586961978), configuration.MerchantBankID + configuration.MerchantID);
		message.SetField(StringResolver.Get(1586961969), BuildMerchantHeader());
		message.SetField(StringResolver.Get(1586961951), StringResolver.Get(1586968106));
		// Only for this one agreement selection are the chip data tags gathered into a tag group
		// before the field is set.
		if (transaction.GetAgreementSelection() == TransactionData.AgreementSelection.Nordea)
		{
			string tagGroup = StringResolver.Get(1586961942);
			// Runs before any tag getter, so the transaction values read below come after this
			// call.
			ReadCardholderData();
			message.AddTag(tagGroup, 130, transaction.GetAip());
			message.AddTag(tagGroup, 132, transaction.GetDedicatedFileName());
			message.AddTag(tagGroup, 149, transaction.GetTvr());
			message.AddTag(tagGroup, 154, transaction.GetTransactionDate(false));
			message.AddTag(tagGroup, 156, StringResolver.Get(1586968164));
			message.AddTag(tagGroup, 24362, StringResolver.Get(1586968106));
			message.AddTag(tagGroup, 40706, Amount.ToString());
			message.AddTag(tagGroup, 40707, StringResolver.Get(1586959414));
			message.AddTag(tagGroup, 40713, currentAid.GetVersionNumber()[0].ToString(StringResolver.Get(1586960548)) + currentAid.GetVersionNumber()[1].ToString(StringResolver.Get(1586960548)));
			message.AddTag(tagGroup, 40720, transaction.GetIssuerApplicationData());
			message.AddTag(tagGroup, 40730, StringResolver.Get(1586968096));
			message.AddTag(tagGroup, 40734, device.DeviceSerialNumber);
			message.AddTag(tagGroup, 40742, transaction.GetApplicationCryptogram());
			message.AddTag(tagGroup, 40743, transaction.GetCryptogramInformation());
			// The three capability bytes are formatted one by one and joined in order.
			message.AddTag(tagGroup, 40755, configuration.TerminalCapabilities[0].ToString(StringResolver.Get(1586960548)) + configuration.TerminalCapabilities[1].ToString(StringResolver.Get(1586960548)) + configuration.TerminalCapabilities[2].ToString(StringResolver.Get(1586960548)));
			message.AddTag(tagGroup, 40756, transaction.GetCvmResults());
			message.AddTag(tagGroup, 40757, StringResolver.Get(1586961830));
			message.AddTag(tagGroup, 40758, transaction.GetAtc());
			message.AddTag(tagGroup, 40759, transaction.GetUnpredictableNumber());
			message.AddTag(tagGroup, 40769, batchNumber.ToString());
			message.AddTag(tagGroup, 40787, StringResolver.Get(1586968086));
			if (transaction.GetApprovalCode() != string.Empty)
			{
				message.AddTag(tagGroup, 138, transaction.GetAuthorisationResponseCode());
			}
			message.SetField(tagGroup, string.Empty);
		}
		// Reference data is only sent when an approval code exists.
		if (transaction.GetApprovalCode() != string.Empty)
		{
			message.SetField(StringResolver.Get(1586961924), transaction.GetReferenceData());
		}
		message.SetField(StringResolver.Get(1586962171), EncodeTagFields());
		message.SetField(StringResolver.Get(1586962162), transaction.GetSchemeCode());
		message.Pack();
		// useTypeInKey false makes the key's salt use the message data prefix.
		result = SendMessage(StringResolver.Get(1586970136), message.ToHexString(), false, configuration.MerchantID, configuration.EMVTerminalID);
		return result;
	}

	/// <summary>
	/// Encrypts the transaction's card number and saves it together with the message. The payload
	/// starts as a digest of the trace counter padded to 12 digits, the merchant and the terminal.
	/// DecryptResponse rebuilds that digest from the stored message's fields, so these three inputs
	/// must match what the message itself carries.
	/// </summary>
	private bool SendMessage(string messageType, string messageData, bool useTypeInKey, string merchantId, string terminalId)
	{
		bool saved = false;
		string payload = ComputeSha1Digest(systemTraceCounter.ToString().PadLeft(12, '0'), merchantId, terminalId);
		// Four random bytes masked with int.MaxValue so the salt is never negative. It is stored
		// with the row and reused in the decryption key.
		int salt = BitConverter.ToInt32(CryptoSecure.RandomNumber(4), 0) & int.MaxValue;
		// The IV is 8 random bytes followed by the 4 bytes of salt, 12 bytes in all.
		byte[] ivBytes = CryptoSecure.RandomNumber(8);
		ArrayEx.Resize(ref ivBytes, ivBytes.Length + 4);
		Array.Copy(BitConverter.GetBytes(salt), 0, ivBytes, 8, 4);
		// Twelve bytes encode to exactly 16 Base64 characters with no padding, so PadLeft and
		// Substring here only fix the length at 16. DecryptResponse reads exactly 16 characters
		// back.
		string iv = Convert.ToBase64String(ivBytes).PadLeft(16).Substring(0, 16);
		if (useTypeInKey)
		{
			// The plaintext is the card number set by ReadCardNumber. The key's salt is an MD5 of
			// the message type, session and salt.
			payload = EncryptAes(transaction.GetCardNumber(), payload, CryptoSecure.GetMD5Hash(messageType + sessionId + salt), StringResolver.Get(1586970125), 2, iv, 256);
		}
		else
		{
			// The key's salt uses the first four characters of the message data. This is the same
			// input DecryptResponse takes.
			payload = EncryptAes(transaction.GetCardNumber(), payload, CryptoSecure.GetMD5Hash(messageData.Substring(0, 4) + sessionId + salt), StringResolver.Get(1586970125), 2, iv, 256);
		}
		// Stored layout is the resolved prefix, then the 16-character IV, then the ciphertext.
		// DecryptResponse removes one character when it finds this prefix, then splits at 16.
		payload = StringResolver.Get(1586960556) + iv + payload;
		// The salt is saved in its own column, because the decryption key needs it again.
		saved = storage.SaveMessage(sessionId, messageType, messageData, salt, payload);
		return saved;
	}

	/// <summary>
	/// Always uses the message type in the key's salt; only SendFinancialRequest calls SendMessage
	/// directly with false.
	/// </summary>
	private bool SendMessageToHost(string messageType, string messageData, string merchantId, string terminalId)
	{
		return SendMessage(messageType, messageData, true, merchantId, terminalId);
	}

	/// <summary>
	/// Rebuilds the card number in a stored message and writes it back into messageData in place of
	/// its masked form. Returns true only when that succeeded. Exceptions thrown before the try
	/// block (format parse, unpack, IV slicing) are not caught here and reach the caller.
	/// </summary>
	private bool DecryptResponse(string stored, ref string messageData, string salt)
	{
		bool decrypted = false;
		// The first four characters are read as a decimal number: "0220" becomes 220, which is
		// cast to the message format.
		IsoMessage message = new IsoMessage((IsoMessage.MessageFormat)Convert.ToInt32(messageData.Substring(0, 4)));
		message.LoadHex(messageData);
		message.Unpack();
		string traceNumber = message.GetField(StringResolver.Get(1586961857)).PadLeft(12, '0');
		string session = message.GetField(StringResolver.Get(1586962014));
		// With this leading marker, the marker is dropped and a different field replaces the
		// padded trace number as the digest input.
		if (stored.StartsWith(StringResolver.Get(1586959414)))
		{
			stored = stored.Substring(1);
			traceNumber = message.GetField(StringResolver.Get(1586961848));
		}
		if (stored.StartsWith(StringResolver.Get(1586960556)))
		{
			stored = stored.Substring(1);
		}
		// The first 16 characters are the IV that SendMessage wrote; the rest is ciphertext.
		string iv = stored.Substring(0, 16);
		string cipherText = stored.Substring(16);
		string plain = string.Empty;
		string merchantId = string.Empty;
		string terminalId = string.Empty;
		try
		{
			merchantId = message.GetField(StringResolver.Get(1586961978)).Substring(3, 12);
			terminalId = message.GetField(StringResolver.Get(1586961987));
			// The key is rebuilt from the same inputs as the useTypeInKey false path in
			// SendMessage: trace, merchant and terminal digest, then an MD5 of the first four
			// message characters, session and stored salt.
			plain = DecryptAes(cipherText, ComputeSha1Digest(traceNumber, merchantId, terminalId), CryptoSecure.GetMD5Hash(messageData.Substring(0, 4) + session + salt), StringResolver.Get(1586970125), 2, iv, 256);
			// Masked form keeps the first 6 and last 4 characters and puts dots in between, so a
			// 16-digit number gives 6 + 6 dots + 4. A plaintext shorter than 10 characters makes
			// PadLeft throw, which ends in the catch below.
			string masked = plain.Substring(0, 6) + string.Empty.PadLeft(plain.Length - 10, '.') + plain.Substring(plain.Length - 4);
			messageData = messageData.Replace(masked, plain);
			decrypted = true;
		}
		catch (Exception ex)
		{
			// Errors are reported and false is returned, so SendPendingBatches leaves the row out
			// of the batch.
			ReportError(StringResolver.Get(1586970114), ex.Message);
		}
		message = null;
		return decrypted;
	}

	/// <summary>
	/// Decides from the configured sending method whether pending rows go out now. Any method other
	/// than the three checked sends nothing.
	/// </summary>
	private void SendBatchesIfDue()
	{
		int sentCount = 0;
		if (configuration.BatchSendingMethod == Configuration.BatchSendingMethods.AfterEachTransaction)
		{
			// An interval of -1 makes a row due when its timestamp minus one minute is at or
			// before now, which holds for any row not dated more than a minute ahead.
			sentCount = SendPendingBatches(-1);
		}
		else if (configuration.BatchSendingMethod == Configuration.BatchSendingMethods.AfterEachAuth)
		{
			// batchRequested is set by CheckTransaction whenever it receives a non-null response.
			if (batchRequested)
			{
				sentCount = SendPendingBatches(-1);
			}
		}
		else if (configuration.BatchSendingMethod == Configuration.BatchSendingMethods.SendingInterval)
		{
			sentCount = SendPendingBatches(configuration.SendIntervalMinutes);
		}
		// A status line is raised only when at least one row was reported as sent.
		if (sentCount > 0)
		{
			object[] parts = new object[5] { StringResolver.Get(1586970343), configuration.BatchSendingMethod, StringResolver.Get(1586956270), null, null };
			parts[3] = sentCount.ToString();
			parts[4] = StringResolver.Get(1586955303);
			OnStatusUpdate(198, string.Concat(parts));
		}
	}

	/// <summary>
	/// Returns -1 when reading storage fails, so a caller can tell an error apart from zero pending
	/// rows.
	/// </summary>
	public int CountPendingTransactions()
	{
		try
		{
			return storage.TransactionMessages().Rows.Count;
		}
		catch (Exception ex)
		{
			ReportError(StringResolver.Get(1586970328), ex.Message);
			return -1;
		}
	}

	/// <summary>
	/// Sends all pending rows as one batch once any row's timestamp plus intervalMinutes has
	/// reached now. Returns the row count on success and 0 otherwise.
	/// </summary>
	private int SendPendingBatches(int intervalMinutes)
	{
		bool due = false;
		int sentCount = 0;
		// The sending state is raised before storage is read and the done state at the end, even
		// when nothing was due.
		transactionState = Terminal.TransactionState.SendingBatches;
		OnTransactionState();
		DataTable messages = storage.TransactionMessages();
		int[] rowIds = new int[messages.Rows.Count];
		string batch = string.Empty;
		for (int index = 0; index < messages.Rows.Count; index++)
		{
			DataRow row = messages.Rows[index];
			if (due)
			{
				rowIds[index] = Convert.ToInt32(row[StringResolver.Get(1586957060)]);
				string messageData = row[StringResolver.Get(1586956320)].ToString();
				// A row whose card number does not decrypt stays out of the batch and pending (id
				// 0 marks nothing), so the masked form is never delivered in its place.
				if (!DecryptResponse(row[StringResolver.Get(1586970298)].ToString(), ref messageData, row[StringResolver.Get(1586958892)].ToString()))
				{
					rowIds[index] = 0;
					continue;
				}
				// Each restored message is followed by the same separator, including the last one.
				batch = batch + messageData + StringResolver.Get(1586954477);
			}
			else if (Convert.ToDateTime(row[StringResolver.Get(1586970284)]).AddMinutes(intervalMinutes) <= DateTime.Now)
			{
				due = true;
				// The first due row restarts the scan from 0, so every row is then collected, not
				// only old ones. With rows at 10:00 and 10:20, an interval of 30 and a time of
				// 10:31, the first row trips this and both rows are sent.
				index = -1;
			}
		}
		if (due)
		{
			// Rows are marked delivered only when the host accepted the batch; otherwise they all
			// stay pending for the next run.
			if (SendBatchOnline(batch))
			{
				for (int index = 0; index < messages.Rows.Count; index++)
				{
					storage.SetSettlementRowStateDelivered(rowIds[index]);
				}
				sentCount = messages.Rows.Count;
				OnStatusUpdate(1, sentCount + StringResolver.Get(1586970268));
			}
			else
			{
				// On failure the rows keep their state and only a status line reports the count.
				OnStatusUpdate(1, StringResolver.Get(1586970242) + messages.Rows.Count + StringResolver.Get(1586970462));
			}
		}
		else
		{
			// Reached when no row was old enough; nothing is sent.
			OnStatusUpdate(1, StringResolver.Get(1586970432));
		}
		transactionState = Terminal.TransactionState.SendingBatchesDone;
		OnTransactionState();
		return sentCount;
	}

	/// <summary>
	/// Posts the batch text to the batch server and returns true only when the lowercased reply
	/// equals the expected string. When online sending is disabled the reply stays empty and the
	/// result is false.
	/// </summary>
	private bool SendBatchOnline(string batch)
	{
		string url = GetServerUrl(EndpointKind.OFFLINE_REQUEST, StringResolver.Get(1586970392));
		NetPakHTTP client = new NetPakHTTP();
		client.HasErrorMessage += ReportFault;
		client.OnStatusUpdateReceived += OnHttpStatusUpdate;
		client.HTTPProxyAuthentication = proxyAuthentication;
		string merchantId = configuration.MerchantID;
		string deviceKey = string.Empty;
		// Device key is a prefix plus the serial left-padded with zeros to 13 characters, then the
		// whole string left-padded to 32. The configuration serial is used when the device serial
		// is null or empty.
		deviceKey = ((device.DeviceSerialNumber != null && !(device.DeviceSerialNumber == string.Empty)) ? (StringResolver.Get(1586958541) + device.DeviceSerialNumber.PadLeft(13, '0')).PadLeft(32, '0') : (StringResolver.Get(1586958541) + configuration.DeviceSerialNumber.PadLeft(13, '0')).PadLeft(32, '0'));
		string response = string.Empty;
		if (onlineEnabled)
		{
			response = client.SendHTTPOnlineRequest(url, merchantId, configuration.MerchantBankID, StringResolver.Get(1586970596), configuration.POS_ID, deviceKey, NetPakHTTP.NetPakBatchDataTypes.SETTLEMENT, batch);
		}
		// The status handler is removed once the request returns, so this client's progress
		// reaches OnStatusUpdate only during this call.
		client.OnStatusUpdateReceived -= OnHttpStatusUpdate;
		if (response.ToLower() == StringResolver.Get(1586970583))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Forwards HTTP client progress to the terminal's status event while SendBatchOnline runs.
	/// </summary>
	private void OnHttpStatusUpdate(int code, string text)
	{
		OnStatusUpdate(code, text);
	}

	/// <summary>
	/// Asks the host to lock batches, repeating while the reply starts with a wait prefix. Returns
	/// true only for a reply with the success prefix; any other reply is shown in a status line.
	/// </summary>
	private bool SendLockBatches()
	{
		string url = GetServerUrl(EndpointKind.BATCH_LOCK, StringResolver.Get(1586970572));
		NetPakHTTP client = new NetPakHTTP();
		client.HasErrorMessage += ReportFault;
		client.HTTPProxyAuthentication = proxyAuthentication;
		string merchantId = configuration.MerchantID;
		// Uses only the device serial, without the configuration fallback that SendBatchOnline
		// has.
		string deviceKey = (StringResolver.Get(1586958541) + device.DeviceSerialNumber.PadLeft(13, '0')).PadLeft(32, '0');
		// The timestamp is taken once, so every retry sends the same value.
		string timestamp = DateTime.Now.ToString(StringResolver.Get(1586960575));
		string response = string.Empty;
		TimeOuts timeout = new TimeOuts(120000);
		while (true)
		{
			if (onlineEnabled)
			{
				response = client.SendHTTPOnlineRequest(url, merchantId, configuration.POS_ID, deviceKey, timestamp, true);
			}
			// Polling stops on any reply without the wait prefix, or once the TimeOuts created
			// with 120000 reports a timeout. When offline, the empty reply stops it at once.
			if (!response.StartsWith(StringResolver.Get(1586970516)) || timeout.HasTimedOut())
			{
				break;
			}
			// Five seconds pass between attempts.
			Thread.Sleep(5000);
		}
		if (response.StartsWith(StringResolver.Get(1586970506)))
		{
			return true;
		}
		OnStatusUpdate(1, StringResolver.Get(1586970496) + response);
		return false;
	}

	/// <summary>
	/// Fetches a report from the report server and passes its bytes to OnRawReceipt. The first
	/// three ASCII bytes of the reply hold the response code.
	/// </summary>
	private bool GetReport()
	{
		string url = GetServerUrl(EndpointKind.ECHO, StringResolver.Get(1586968664));
		NetPakHTTP client = new NetPakHTTP();
		client.HasErrorMessage += ReportFault;
		client.HTTPProxyAuthentication = proxyAuthentication;
		string merchantId = configuration.MerchantID;
		string deviceKey = (StringResolver.Get(1586958541) + device.DeviceSerialNumber.PadLeft(13, '0')).PadLeft(32, '0');
		byte[] response = null;
		if (onlineEnabled)
		{
			response = client.SendHTTPOnlineRequest(url, merchantId, configuration.POS_ID, deviceKey);
		}
		client = null;
		string responseCode = string.Empty;
		// Fewer than three bytes, or no reply, leaves the code empty, and the method returns
		// false.
		if (response != null && response.Length > 2)
		{
			responseCode = Encoding.ASCII.GetString(response, 0, 3);
		}
		if (responseCode.StartsWith(StringResolver.Get(1586970506)))
		{
			try
			{
				// Receipt data starts at offset 4, so a 10-byte reply yields a 6-byte receipt.
				if (response != null && response.Length > 4)
				{
					responseCode = Encoding.ASCII.GetString(response, 0, 4);
					byte[] receipt = new byte[response.Length - 4];
					Array.Copy(response, 4, receipt, 0, response.Length - 4);
					OnRawReceipt(receipt);
				}
			}
			catch (Exception ex)
			{
				ReportError(StringResolver.Get(1586968610), ex.Message);
			}
			// Returns true for a success code even if extracting the receipt failed.
			return true;
		}
		// For this code a message is displayed and a status raised, and the method still returns
		// false.
		if (responseCode.StartsWith(StringResolver.Get(1586968589)))
		{
			OnDisplayMessage(StringResolver.Get(1586968579));
			OnStatusUpdate(0, StringResolver.Get(1586968790));
			return false;
		}
		return false;
	}

	/// <summary>
	/// Takes the first configured server of the list for the endpoint. An empty list or a failed
	/// cast is reported and defaultUrl is used instead. Endpoint kinds without a case return an
	/// empty string.
	/// </summary>
	private string GetServerUrl(EndpointKind endpoint, string defaultUrl)
	{
		string url = string.Empty;
		try
		{
			switch (endpoint)
			{
			case EndpointKind.DEVICE_CONFIGURATION:
				url = ((ServerInfo)configuration.ServerInfoItemsDeviceConfig[0]).GetServer();
				break;
			case EndpointKind.DLF:
				url = ((ServerInfo)configuration.ServerInfoItemsDLF[0]).GetServer();
				break;
			case EndpointKind.AUTHORIZATION:
				url = ((ServerInfo)configuration.ServerInfoItemsAuthorization[0]).GetServer();
				break;
			case EndpointKind.OFFLINE_REQUEST:
				url = ((ServerInfo)configuration.ServerInfoItemsBatch[0]).GetServer();
				break;
			case EndpointKind.ECHO:
				url = ((ServerInfo)configuration.ServerInfoItemsGetReport[0]).GetServer();
				break;
			case EndpointKind.BATCH_LOCK:
				url = ((ServerInfo)configuration.ServerInfoItemsLockBatches[0]).GetServer();
				break;
			case EndpointKind.CHECK_TRANSACTION:
				url = ((ServerInfo)configuration.ServerInfoItemsCheckTransaction[0]).GetServer();
				break;
			}
		}
		catch (Exception ex)
		{
			ReportError(StringResolver.Get(1586968757), ex.Message);
			url = defaultUrl;
		}
		return url;
	}

	/// <summary>
	/// Looks up the current session on the host and puts the text after the first four characters
	/// into result when it is found. Returns false for every other reply.
	/// </summary>
	private bool CheckTransaction(ref string result)
	{
		bool found = false;
		NetPakHTTP client = new NetPakHTTP();
		client.HasErrorMessage += ReportFault;
		client.HTTPProxyAuthentication = proxyAuthentication;
		string url = GetServerUrl(EndpointKind.CHECK_TRANSACTION, StringResolver.Get(1586968720));
		string response = string.Empty;
		if (onlineEnabled)
		{
			// This device key is padded on the right to 32 characters, unlike the left padding
			// used in the other requests.
			response = client.SendHTTPOnlineRequest(url, configuration.MerchantID, configuration.POS_ID, BuildDeviceSerialKey().PadRight(32, '0'), sessionId);
		}
		client = null;
		// response starts as an empty string, so it is null only when the client returns null.
		// When online sending is disabled, batchRequested is still set and the empty reply falls
		// to the last branch.
		if (response != null)
		{
			batchRequested = true;
		}
		else
		{
			OnStatusUpdate(1, StringResolver.Get(1586968923));
			return false;
		}
		if (response.StartsWith(StringResolver.Get(1586970506)))
		{
			found = true;
			result = response.Substring(4);
		}
		else if (response.StartsWith(StringResolver.Get(1586968589)))
		{
			found = false;
		}
		else if (response.StartsWith(StringResolver.Get(1586968852)))
		{
			OnStatusUpdate(1, StringResolver.Get(1586968842) + response);
			found = false;
		}
		else
		{
			OnStatusUpdate(1, StringResolver.Get(1586969026) + response);
			found = false;
		}
		return found;
	}

	/// <summary>
	/// Reads a card number of 13 to 19 digits, then a four-digit expiry, from the device keypad. On
	/// success it stores them in the transaction. Cancel sets transactionAborted, records the
	/// failure and makes the method return false. Each loop pass first acts on the key read in the
	/// previous pass, then reads the next key.
	/// </summary>
	private bool ReadCardNumber()
	{
		bool result = false;
		Itos.ItosStatus status = Itos.ItosStatus.ERROR_SYSTEM;
		transactionState = Terminal.TransactionState.InsertCard;
		OnTransactionState();
		// Waits until the device accepts a keystroke before entry mode is switched on.
		do
		{
			status = device.ReadKeyStroke();
		}
		while (status != Itos.ItosStatus.ACCEPTED);
		Itos.ItosKeyCode key = 0;
		byte[] allowedKeys = new byte[2] { 27, 21 };
		status = device.AllKeysReadMode(true, allowedKeys, Itos.ItosLanguage.English);
		status = device.DisplayMessage(new byte[2] { 32, 32 });
		byte[] panDigits = new byte[0];
		byte digitCount = 0;
		while (true)
		{
			if (transactionAborted)
			{
				break;
			}
			// Backspace becomes display byte 8; keys outside the digit range become 0 and change
			// nothing.
			byte digit = 0;
			if (key == Itos.ItosKeyCode.BACKSPACE)
			{
				digit = 8;
			}
			else
			{
				digit = (byte)key;
				if (key < Itos.ItosKeyCode.DIGIT_0 || key >= Itos.ItosKeyCode.MINUS)
				{
					digit = 0;
				}
			}
			if (digit > 0)
			{
				// digitCount was already changed when the key was read, so this resize adds one
				// slot for a digit and removes one for a backspace. A new digit is written into
				// the last slot.
				ArrayEx.Resize(ref panDigits, digitCount);
				if (digit != 8)
				{
					panDigits[panDigits.Length - 1] = digit;
				}
			}
			// When the 5th, 9th or 17th digit is shown, a space goes before it; the 13th digit
			// gets two spaces. This groups the number on screen.
			if (panDigits.Length == 5 || panDigits.Length == 9 || panDigits.Length == 17)
			{
				if (key != Itos.ItosKeyCode.BACKSPACE)
				{
					status = device.DisplayMessage(new byte[1] { 32 });
				}
			}
			if (panDigits.Length == 13 && key != Itos.ItosKeyCode.BACKSPACE)
			{
				status = device.DisplayMessage(new byte[2] { 32, 32 });
			}
			// When a backspace brings the length down to 4, 8 or 16, one extra character is
			// erased; at 12, two are erased. This removes the grouping spaces.
			if (panDigits.Length == 4 || panDigits.Length == 8 || panDigits.Length == 16)
			{
				if (key == Itos.ItosKeyCode.BACKSPACE)
				{
					status = device.DisplayMessage(new byte[1] { 8 });
				}
			}
			if (panDigits.Length == 12 && key == Itos.ItosKeyCode.BACKSPACE)
			{
				status = device.DisplayMessage(new byte[2] { 8, 8 });
			}
			if (digit > 0)
			{
				status = device.DisplayMessage(new byte[1] { digit });
			}
			key = ReadKeyWithTimeout(10, 0);
			// At 19 digits only confirm and backspace are kept; every other key is cleared to 0.
			// Cancel is cleared as well.
			if (panDigits.Length < 19)
			{
				if (key >= Itos.ItosKeyCode.DIGIT_0 && key < Itos.ItosKeyCode.MINUS)
				{
					digitCount++;
				}
			}
			else
			{
				switch (key)
				{
				default:
					key = 0;
					break;
				case Itos.ItosKeyCode.CONFIRM:
				case Itos.ItosKeyCode.BACKSPACE:
					break;
				}
			}
			// digitCount never goes below zero, so a backspace on an empty entry does nothing.
			if (key == Itos.ItosKeyCode.BACKSPACE && digitCount > 0)
			{
				digitCount--;
			}
			if (key == Itos.ItosKeyCode.CONFIRM)
			{
				break;
			}
			// The abort takes effect at the top of the next pass.
			if (key == Itos.ItosKeyCode.CANCEL)
			{
				OnStatusUpdate(1, StringResolver.Get(1586957835) + Debugging.DebugPrintTrace());
				RecordFailure(Terminal.FailureCodes.CANCEL_ON_TERMINAL);
				transactionAborted = true;
			}
		}
		status = device.AllKeysReadMode(false, null, Itos.ItosLanguage.English);
		byte[] expiryDigits = new byte[0];
		allowedKeys = new byte[3] { 27, 47, 10 };
		// Expiry entry is only set up when the number entry was not cancelled. key is reset so the
		// first pass displays nothing.
		if (!transactionAborted)
		{
			status = device.AllKeysReadMode(true, allowedKeys, Itos.ItosLanguage.English);
			status = device.DisplayMessage(new byte[2] { 32, 32 });
			do
			{
				status = device.ReadKeyStroke();
			}
			while (status != Itos.ItosStatus.ACCEPTED);
			key = 0;
		}
		digitCount = 0;
		while (true)
		{
			if (transactionAborted)
			{
				break;
			}
			byte expiryDigit = 0;
			if (key == Itos.ItosKeyCode.BACKSPACE)
			{
				expiryDigit = 8;
			}
			else
			{
				expiryDigit = (byte)key;
				if (key < Itos.ItosKeyCode.DIGIT_0 || key >= Itos.ItosKeyCode.MINUS)
				{
					expiryDigit = 0;
				}
			}
			if (expiryDigit > 0)
			{
				ArrayEx.Resize(ref expiryDigits, digitCount);
				if (expiryDigit != 8)
				{
					expiryDigits[expiryDigits.Length - 1] = expiryDigit;
				}
			}
			if (expiryDigit > 0)
			{
				status = device.DisplayMessage(new byte[1] { expiryDigit });
			}
			key = ReadKeyWithTimeout(10, 0);
			if (expiryDigits.Length < 4)
			{
				if (key >= Itos.ItosKeyCode.DIGIT_0 && key < Itos.ItosKeyCode.MINUS)
				{
					digitCount++;
				}
			}
			else
			{
				switch (key)
				{
				default:
					key = 0;
					break;
				case Itos.ItosKeyCode.CONFIRM:
				case Itos.ItosKeyCode.BACKSPACE:
					break;
				}
			}
			if (key == Itos.ItosKeyCode.BACKSPACE && digitCount > 0)
			{
				digitCount--;
			}
			// Confirm ends expiry entry only when exactly four digits were typed; earlier confirms
			// are ignored.
			if (key == Itos.ItosKeyCode.CONFIRM && expiryDigits.Length == 4)
			{
				break;
			}
			if (key == Itos.ItosKeyCode.CANCEL)
			{
				OnStatusUpdate(1, StringResolver.Get(1586957835) + Debugging.DebugPrintTrace());
				RecordFailure(Terminal.FailureCodes.CANCEL_ON_TERMINAL);
				transactionAborted = true;
			}
		}
		Thread.Sleep(500);
		status = device.AllKeysReadMode(false, null, Itos.ItosLanguage.English);
		// The card number is cleared first, so an aborted entry or one of the wrong length leaves
		// it empty.
		transaction.SetCardNumber(string.Empty);
		if (!transactionAborted)
		{
			string pan = string.Empty;
			for (int index = 0; index < panDigits.Length; index++)
			{
				pan += (char)panDigits[index];
			}
			// A length outside 13 to 19 records INVALID_PAN_LENGTH, and the method returns false.
			if (pan.Length < 13 || pan.Length > 19)
			{
				OnStatusUpdate(1, StringResolver.Get(1586968965) + Debugging.DebugPrintTrace());
				RecordFailure(Terminal.FailureCodes.INVALID_PAN_LENGTH);
			}
			else
			{
				transaction.SetCardNumber(pan);
				Array.Clear(transaction.xu(), 0, transaction.xu().Length);
				// The expiry loop only ends on abort or on confirm with four digits, so indexes 0
				// to 3 exist. The bytes are taken as characters and each pair is parsed as
				// hexadecimal: characters '0','9','2','7' give year byte 0x27 and month byte 0x09.
				string year = Convert.ToChar(expiryDigits[2]) + Convert.ToChar(expiryDigits[3]).ToString();
				transaction.xu()[0] = Convert.ToByte(year, 16);
				string month = Convert.ToChar(expiryDigits[0]) + Convert.ToChar(expiryDigits[1]).ToString();
				transaction.xu()[1] = Convert.ToByte(month, 16);
				result = true;
			}
		}
		else
		{
			result = false;
		}
		return result;
	}
}
