/*
 * Pushes terminal, AID and transaction values into the EMV kernel on the device, reads card and
 * cryptogram tags back into the transaction record, keeps the CA public key set in line with
 * configuration, and drives cardholder verification including PIN entry. Setters write through
 * EMVSetTagData, taking values from configuration, the selected AidEntry and the transaction.
 * Readers call EMVGetTagData and then inspect the shared device.KernelResponseCode, TagValueString
 * and TagValueBinary straight after each call. ConfigureAid stores the matched entry in
 * currentAid, which ReadTransactionFlags and SelectAgreement later dereference, so it has to run
 * before them. RunCardholderVerification loops with the kernel over authentication results and
 * hands PIN requests to RunPinEntry; the two share the transactionAborted flag and report progress
 * through transactionState and OnTransactionState.
 */
using System;
using System.Collections;
using static fi.zenleren.EMVLumoCore.Terminal;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using DisplayMessageControlChars = fi.zenleren.EMVLumoDevice.Itos.DisplayMessageControlChars;
using EMVCertificateType = fi.zenleren.EMVLumoDevice.Itos.EMVCertificateType;
using EMVKeyInfo = fi.zenleren.EMVLumoDevice.Itos.EMVKeyInfo;
using EMVTag = fi.zenleren.EMVLumoDevice.Itos.EMVTag;
using ItosKernelReturnCode = fi.zenleren.EMVLumoDevice.Itos.ItosKernelReturnCode;
using ItosStatus = fi.zenleren.EMVLumoDevice.Itos.ItosStatus;

internal sealed partial class ApplicationSelector
{
	/// <summary>
	/// Writes terminal-wide tag values taken from configuration, plus fixed constants. Several of
	/// these tags are also written per AID in ConfigureAid, and whichever method runs last
	/// determines the value the kernel keeps.
	/// </summary>
	private void SetTerminalDefaults()
	{
		// Cached here because RequestPinBlock passes pinTimeout to GetPINData on every PIN prompt.
		pinTimeout = configuration.PINEntryTimeout;
		device.EMVSetTagData(EMVTag.TagTerminalActionCodeDefault, configuration.Default_TAC_Default);
		device.EMVSetTagData(EMVTag.TagTerminalActionCodeDenial, configuration.Default_TAC_Denial);
		device.EMVSetTagData(EMVTag.TagTerminalActionCodeOnline, configuration.Default_TAC_Online);
		device.EMVSetTagData(EMVTag.TagDefaultDDOL, configuration.Default_DDOL);
		device.EMVSetTagData(EMVTag.TagDefaultTDOL, configuration.Default_TDOL);
		device.EMVSetTagData(EMVTag.TagTerminalCapabilities, configuration.TerminalCapabilities);
		device.EMVSetTagData(EMVTag.TagAdditionalTerminalCapabilities, configuration.AddTerminalCapabilities);
		// When configuration has no serial number, the device's serial is used and stored back
		// into configuration, so later calls reuse it.
		if (configuration.DeviceSerialNumber == null)
		{
			configuration.DeviceSerialNumber = device.DeviceSerialNumber;
		}
		// The serial is forced to exactly 8 characters. Shorter values are left-padded with '0'
		// and longer ones keep their last 8, e.g. "12345" gives "00012345" and "ABCDEFGHIJ" gives
		// "CDEFGHIJ".
		string text = configuration.DeviceSerialNumber.PadLeft(8, '0');
		text = text.Substring(text.Length - 8, 8);
		device.EMVSetTagData(EMVTag.TagIFDSerialNumber, text);
		byte[] data = new byte[]
		{
			2,
			70
		};
		device.EMVSetTagData(EMVTag.TagTerminalCountryCode, data);
		// ConfigureAid writes these same two bytes again to this tag and also to the terminal
		// currency tag.
		data = new byte[]
		{
			9,
			120
		};
		device.EMVSetTagData(EMVTag.TagTransactionCurrencyCode, data);
		data = new byte[]
		{
			129
		};
		device.EMVSetTagData(EMVTag.TagPOSEntryMode, data);
		data = new byte[]
		{
			34
		};
		device.EMVSetTagData(EMVTag.TagTerminalType, data);
		device.EMVSetTagData(EMVTag.TagTerminalID, configuration.EMVTerminalID);
		data = new byte[]
		{
			82
		};
		device.EMVSetTagData(EMVTag.TagTransactionCategoryCode, data);
		device.EMVSetTagData(EMVTag.TagMerchantCategoryCode, configuration.MerchantCategoryCode);
		// Padded on the right with '0' to at least 15 characters, e.g. "12345" becomes
		// "123450000000000". A longer merchant ID is written unshortened.
		device.EMVSetTagData(EMVTag.TagMerchantID, configuration.MerchantID.PadRight(15, '0'));
	}

	/// <summary>
	/// Selects the AID entry for the card's tag 84 value and writes its risk-management and amount
	/// tags, plus the transaction's time, date and type. Entries are tried in AIDItems enumeration
	/// order, and the first whose AID is a prefix of sTag84 wins, so with overlapping prefixes the
	/// order decides.
	/// </summary>
	private void ConfigureAid(string sTag84)
	{
		currentAid = null;
		foreach (DictionaryEntry dictionaryEntry in configuration.AIDItems)
		{
			AidEntry aidItem = (AidEntry)dictionaryEntry.Value;
			if (sTag84.StartsWith(aidItem.GetAid()))
			{
				currentAid = aidItem;
				break;
			}
		}
		// Every call from here on dereferences currentAid, so a matching entry is required. When
		// SetTerminalDefaults ran earlier, these calls overwrite its TAC, DDOL and TDOL defaults
		// with the AID's values.
		device.EMVSetTagData(EMVTag.TagTerminalActionCodeDefault, currentAid.getTAC_Default());
		device.EMVSetTagData(EMVTag.TagTerminalActionCodeDenial, currentAid.getTAC_Denial());
		device.EMVSetTagData(EMVTag.TagTerminalActionCodeOnline, currentAid.getTAC_Online());
		device.EMVSetTagData(EMVTag.TagDefaultDDOL, currentAid.getDDOL());
		device.EMVSetTagData(EMVTag.TagDefaultTDOL, currentAid.getTDOL());
		byte[] data = transaction.GetTransactionTime();
		device.EMVSetTagData(EMVTag.TagTransactionTime, data);
		data = transaction.GetTransactionDate();
		device.EMVSetTagData(EMVTag.TagTransactionDate, data);
		data = new byte[]
		{
			transaction.GetTransactionType()
		};
		device.EMVSetTagData(EMVTag.TagTransactionType, data);
		data = currentAid.GetVersionNumber();
		device.EMVSetTagData(EMVTag.TagApplicationVersionNumber, data);
		data = new byte[]
		{
			9,
			120
		};
		device.EMVSetTagData(EMVTag.TagTransactionCurrencyCode, data);
		data = EncodeNumber(NumberEncoding.PACK_BCD, Amount, 6);
		device.EMVSetTagData(EMVTag.TagAmountAuthorized, data);
		// Amount Other is always written as zero here.
		data = EncodeNumber(NumberEncoding.PACK_BCD, 0, 6);
		device.EMVSetTagData(EMVTag.TagAmountOther, data);
		// BitConverter returns bytes in host order, and Array.Reverse makes them big-endian on a
		// little-endian host. For example, an int amount of 1500 becomes 00 00 05 DC.
		data = BitConverter.GetBytes(Amount);
		Array.Reverse(data);
		device.EMVSetTagData(EMVTag.TagAmountAuthorizedBinary, data);
		data = new byte[]
		{
			9,
			120
		};
		device.EMVSetTagData(EMVTag.TagTerminalCurrencyCode, data);
		// Floor limit and threshold use the same reversal, so their byte length follows the return
		// types of the getters.
		data = BitConverter.GetBytes(currentAid.getTerminalFloorLimit());
		Array.Reverse(data);
		device.EMVSetTagData(EMVTag.TagTerminalFloorLimit, data);
		data = BitConverter.GetBytes(currentAid.getThresholdValue());
		Array.Reverse(data);
		device.EMVSetTagData(EMVTag.TagThresholdValue, data);
		// The byte cast keeps only the low 8 bits, so percentages only pass through unchanged when
		// they are within 0 to 255.
		data = new byte[]
		{
			(byte)currentAid.getTargetPercentage()
		};
		device.EMVSetTagData(EMVTag.TagTargetPercentage, data);
		data = new byte[]
		{
			(byte)currentAid.getMaxTargetPercentage()
		};
		device.EMVSetTagData(EMVTag.TagMaxTargetPercentage, data);
	}

	/// <summary>
	/// Writes the sale total, SumSplitSaleAmount() plus Amount, as a big-endian int to the total
	/// amount tag. For example, 2000 + 500 gives 2500, which is written as 00 00 09 C4.
	/// </summary>
	private void SetTransactionSequenceTag()
	{
		int num = SumSplitSaleAmount() + Amount;
		byte[] value = BitConverter.GetBytes(num);
		Array.Reverse(value);
		device.EMVSetTagData(EMVTag.TagTotalAmount, value);
	}

	/// <summary>
	/// Writes batchNumber, encoded with EncodeNumber using PACK_BCD and a length of 4, as the
	/// transaction sequence counter; no other tag is set here.
	/// </summary>
	private void SetPinTryTag()
	{
		byte[] value = EncodeNumber(NumberEncoding.PACK_BCD, batchNumber, 4);
		device.EMVSetTagData(EMVTag.TagTransactionSequenceCounter, value);
	}

	/// <summary>
	/// Stores the PAN only when the kernel read succeeds. The value is upper-cased and every
	/// occurrence of a resolved string is removed before it reaches SetPan.
	/// </summary>
	private void ReadPanTag()
	{
		ItosKernelReturnCode kernelResponseCode = ItosKernelReturnCode.NONE;
		device.EMVGetTagData(EMVTag.TagPAN, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetPan(device.TagValueString.ToUpper().Replace(StringResolver.Get(1586964015), string.Empty));
		}
	}

	/// <summary>
	/// Copies card tags into the transaction one at a time. Each read stands alone: a failed read
	/// leaves that field as it was and the method continues with the next tag, so the transaction
	/// can end up with partial card data.
	/// </summary>
	private void ReadCardData()
	{
		ItosKernelReturnCode kernelResponseCode = ItosKernelReturnCode.NONE;
		device.EMVGetTagData(EMVTag.TagLanguagePreference, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetLanguagePreference(device.TagValueString ?? string.Empty);
		}
		device.EMVGetTagData(EMVTag.TagIssuerCodeTableIndex, false);
		kernelResponseCode = device.KernelResponseCode;
		// Stored as BitConverter hex text, e.g. {0x01} gives "01" and {0x01, 0x02} gives "01-02".
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success && device.TagValueBinary.Length > 0)
		{
			transaction.SetIssuerCodeTableIndex(BitConverter.ToString(device.TagValueBinary));
		}
		device.EMVGetTagData(EMVTag.TagApplicationEffectiveDate, false);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetEffectiveDate(device.TagValueBinary);
		}
		device.EMVGetTagData(EMVTag.TagApplicationExpirationDate, false);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetExpirationDate(device.TagValueBinary);
		}
		ReadPanTag();
		device.EMVGetTagData(EMVTag.TagPANSequenceNumber, false);
		kernelResponseCode = device.KernelResponseCode;
		// The present flag is set only when at least one byte comes back, and only the first byte
		// is kept as the sequence number.
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success && device.TagValueBinary != null && device.TagValueBinary.Length > 0)
		{
			transaction.SetPanSequenceNumberPresent(true);
			transaction.SetPanSequenceNumber(device.TagValueBinary[0]);
		}
		device.EMVGetTagData(EMVTag.TagTrack2EquivalentData, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			// Track 2 text is parsed by AuthorizationRequest, with ReportError subscribed so that
			// parse errors are reported through this class while parsing runs.
			AuthorizationRequest request = new AuthorizationRequest();
			request.AddErrorListener(new ErrorMessageEventHandler(ReportError));
			// Parsing and the track data and service code updates all run while holding the lock
			// on this instance.
			lock (this)
			{
				request.Parse(device.TagValueString);
				transaction.SetTrackData(request.GetTrackData());
				// The service code flag is only ever set to true here. Either of two resolved
				// codes sets it, and any other code leaves the earlier value in place.
				if (request.GetServiceCode() == StringResolver.Get(1586961881) || request.GetServiceCode() == StringResolver.Get(1586961865))
				{
					transaction.SetServiceCodeFlag(true);
				}
				request.RemoveErrorListener(new ErrorMessageEventHandler(ReportError));
				request = null;
			}
		}
		device.EMVGetTagData(EMVTag.TagIssuerCountryCode, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetIssuerCountryCode(device.TagValueString);
		}
		device.EMVGetTagData(EMVTag.TagApplicationUsageControl, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetApplicationUsageControl(device.TagValueString);
		}
	}

	/// <summary>
	/// Reads the application and cryptogram tags into the transaction. As in ReadCardData, a failed
	/// read is skipped. Null strings for issuer application data and the cryptogram become empty
	/// strings, while the other fields are passed through as the kernel returns them.
	/// </summary>
	private void ReadCardholderData()
	{
		ItosKernelReturnCode kernelResponseCode = ItosKernelReturnCode.NONE;
		device.EMVGetTagData(EMVTag.TagAIP, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetAip(device.TagValueString);
		}
		device.EMVGetTagData(EMVTag.TagAID, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetAid(device.TagValueString);
		}
		device.EMVGetTagData(EMVTag.TagIssuerApplicationData, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetIssuerApplicationData(device.TagValueString ?? string.Empty);
		}
		device.EMVGetTagData(EMVTag.TagApplicationCryptogram, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetApplicationCryptogram(device.TagValueString ?? string.Empty);
		}
		device.EMVGetTagData(EMVTag.TagCryptogramInformationData, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetCryptogramInformationData(device.TagValueString);
		}
		device.EMVGetTagData(EMVTag.TagATC, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetAtc(device.TagValueString);
		}
		device.EMVGetTagData(EMVTag.TagUnpredictableNumber, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			transaction.SetUnpredictableNumber(device.TagValueString);
		}
	}

	/// <summary>
	/// Maps the single cryptogram information byte to a certificate type for
	/// ResolveCertificateType.
	/// </summary>
	private EMVCertificateType ParseCertificateType(byte[] data)
	{
		EMVCertificateType result = EMVCertificateType.NONE;
		if (data != null && data.Length == 1)
		{
			// Only the top two bits of the single byte are kept. For example, 0xC5 gives
			// "11000101", then "11", then 3. No data or any length other than 1 gives 255.
			result = (EMVCertificateType)Convert.ToByte(Convert.ToString(data[0], 2).PadLeft(8, '0').Substring(0, 2), 2);
		}
		return result;
	}

	/// <summary>
	/// Narrows a TC or ARQC request down to the type the card actually returned. TVR and TSI are
	/// refreshed first; for any other certificateType the method then returns, leaving it
	/// unchanged. Otherwise the type comes from the cryptogram information tag, and if that read
	/// fails, data stays null and the result becomes NONE.
	/// </summary>
	private void ResolveCertificateType(ref EMVCertificateType certificateType)
	{
		ItosKernelReturnCode kernelResponseCode = ItosKernelReturnCode.NONE;
		string value = string.Empty;
		byte[] data = null;
		ReadTransactionFlags(false, true);
		if (certificateType != EMVCertificateType.TC && certificateType != EMVCertificateType.ARQC)
		{
			return;
		}
		device.EMVGetTagData(EMVTag.TagCryptogramInformationData, false);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			data = device.TagValueBinary;
		}
		certificateType = ParseCertificateType(data);
		device.EMVGetTagData(EMVTag.TagATC, false);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			data = device.TagValueBinary;
		}
		device.EMVGetTagData(EMVTag.TagApplicationCryptogram, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			value = device.TagValueString;
			transaction.SetApplicationCryptogram(value);
		}
		// Only a TC keeps the application cryptogram as the transaction certificate; every other
		// parsed type clears it to an empty string. If the cryptogram read above failed, the
		// cryptogram stored earlier is used.
		if (certificateType == EMVCertificateType.TC)
		{
			transaction.SetTransactionCertificate(transaction.GetApplicationCryptogram());
		}
		else
		{
			transaction.SetTransactionCertificate(string.Empty);
		}
		device.EMVGetTagData(EMVTag.TagIssuerApplicationData, true);
		kernelResponseCode = device.KernelResponseCode;
		if (kernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
		{
			value = device.TagValueString;
		}
	}

	/// <summary>
	/// Refreshes verification and status values from the kernel. readVerification covers CVM
	/// results, verification action and signature need; readStatus covers TVR and TSI. The CVM tag
	/// is fetched on every call. Each block acts only when its tag has exactly the expected length
	/// (3, 5 or 2 bytes); otherwise the stored value is kept.
	/// </summary>
	private void ReadTransactionFlags(bool readVerification, bool readStatus)
	{
		device.EMVGetTagData(EMVTag.TagCVMResults, false);
		byte[] tagValueBinary = device.TagValueBinary;
		string text = string.Empty;
		if (readVerification && tagValueBinary != null && tagValueBinary.Length == 3)
		{
			text = tagValueBinary[0].ToString(StringResolver.Get(1586960548)) + tagValueBinary[1].ToString(StringResolver.Get(1586960548)) + tagValueBinary[2].ToString(StringResolver.Get(1586960548));
			transaction.SetCvmResults(text);
			text = string.Empty;
			// The first CVM byte becomes 8 binary digits and its top two bits are dropped, e.g.
			// 0x42 gives "01000010" and then "000010". A value that matches none of the resolved
			// strings leaves the verification action unchanged.
			string text2 = Convert.ToString(tagValueBinary[0], 2).PadLeft(8, '0');
			text2 = text2.Substring(2);
			if (text2 == StringResolver.Get(1586964007))
			{
				transaction.SetVerificationAction(TransactionData.TerminalMode.ACTION_SIGNATURE_PERFORMED);
			}
			else if (text2 == StringResolver.Get(1586963994))
			{
				transaction.SetVerificationAction(TransactionData.TerminalMode.ACTION_PIN_PERFORMED_ONLINE_OK);
			}
			else if (text2 == StringResolver.Get(1586963981) || text2 == StringResolver.Get(1586963968))
			{
				transaction.SetVerificationAction(TransactionData.TerminalMode.ACTION_PIN_NOT_PERFORMED);
			}
			else if (text2 == StringResolver.Get(1586964211) || text2 == StringResolver.Get(1586964198))
			{
				transaction.SetVerificationAction(TransactionData.TerminalMode.ACTION_PIN_PERFORMED_OFFLINE_OK);
			}
			// When velocity checking is on and Amount is at or above the threshold, a signature is
			// required unless offline PIN succeeded. Below the threshold, the earlier signature
			// setting stays.
			if (currentAid.getVelocityChecking() && Amount >= currentAid.getVelocity_Checking_Threshold())
			{
				if (transaction.GetVerificationAction() == TransactionData.TerminalMode.ACTION_PIN_PERFORMED_OFFLINE_OK)
				{
					transaction.SetSignatureRequired(false);
				}
				else
				{
					transaction.SetSignatureRequired(true);
				}
			}
			// A forced signature overrides the velocity decision above because it is applied last.
			if (transaction.IsSignatureForced())
			{
				transaction.SetSignatureRequired(true);
			}
		}
		if (readStatus)
		{
			device.EMVGetTagData(EMVTag.TagTVR, false);
			tagValueBinary = device.TagValueBinary;
			if (tagValueBinary != null && tagValueBinary.Length == 5)
			{
				text = string.Concat(new string[]
				{
					tagValueBinary[0].ToString(StringResolver.Get(1586960548)),
					tagValueBinary[1].ToString(StringResolver.Get(1586960548)),
					tagValueBinary[2].ToString(StringResolver.Get(1586960548)),
					tagValueBinary[3].ToString(StringResolver.Get(1586960548)),
					tagValueBinary[4].ToString(StringResolver.Get(1586960548))
				});
				transaction.SetTvr(text);
				text = string.Empty;
			}
			device.EMVGetTagData(EMVTag.TagTSI, false);
			tagValueBinary = device.TagValueBinary;
			if (tagValueBinary != null && tagValueBinary.Length == 2)
			{
				text = tagValueBinary[0].ToString(StringResolver.Get(1586960548)) + tagValueBinary[1].ToString(StringResolver.Get(1586960548));
				transaction.SetTsi(text);
			}
		}
	}

	/// <summary>
	/// Removes every key the device reports. Returns true only when at least one key exists and
	/// every removal succeeds. The first failed removal stops the loop and returns false. An empty
	/// key list or a failed info query also returns false.
	/// </summary>
	private bool ClearPublicKeys()
	{
		bool flag = false;
		if (device.EMVGetKeysInfo(0) == ItosStatus.ITOS_SUCCESS)
		{
			foreach (DictionaryEntry dictionaryEntry in device.EMVKeysInfo)
			{
				EMVKeyInfo emvkeyInfo = (EMVKeyInfo)dictionaryEntry.Value;
				if (device.EMVCAPublicKeyRemove(emvkeyInfo.RID, emvkeyInfo.CAPKindex) == ItosStatus.ITOS_SUCCESS)
				{
					flag = true;
				}
				else
				{
					flag = false;
					break;
				}
			}
		}
		return flag;
	}

	/// <summary>
	/// Returns true only when the device's key list has the same count as PublicKeyItems and
	/// contains every configured key name. If both lists are empty, the loop never runs and the
	/// result is false, so an empty configuration always triggers a reload.
	/// </summary>
	private bool PublicKeysMatch()
	{
		bool flag = false;
		if (device.EMVGetKeysInfo(0) == ItosStatus.ITOS_SUCCESS)
		{
			if (device.EMVKeysInfo == null || device.EMVKeysInfo.Count != configuration.PublicKeyItems.Count)
			{
				flag = false;
			}
			else
			{
				foreach (object obj in configuration.PublicKeyItems)
				{
					DictionaryEntry dictionaryEntry = (DictionaryEntry)obj;
					string text = string.Empty;
					text = dictionaryEntry.Key.ToString();
					if (device.EMVKeysInfo.Contains(text))
					{
						flag = true;
					}
					else
					{
						flag = false;
						break;
					}
				}
			}
		}
		return flag;
	}

	/// <summary>
	/// Reloads CA keys only when PublicKeysMatch is false. All device keys are removed, then each
	/// configured key is written if rid is empty or equals that key's RID. Returns how many keys
	/// the kernel accepted, or 0 when no reload was needed. Rejected keys are reported with status
	/// 1403 and skipped.
	/// </summary>
	private int UploadPublicKeys(string rid)
	{
		int result = 0;
		if (!PublicKeysMatch())
		{
			OnStatusUpdate(1401, StringResolver.Get(1586964185) + DateTime.Now.ToString() + StringResolver.Get(1586955303));
			ClearPublicKeys();
			foreach (object obj in configuration.PublicKeyItems)
			{
				DictionaryEntry dictionaryEntry = (DictionaryEntry)obj;
				PublicKeyInfo publicKeyItem = (PublicKeyInfo)dictionaryEntry.Value;
				if (!(rid != string.Empty) || rid == publicKeyItem.getRID())
				{
					// The key length is sent as a hex string of the byte count, e.g. a
					// 256-character key is 128 bytes, sent as "80". The hash length below is a
					// two-digit decimal, e.g. a 40-character hash gives "20".
					string text = Convert.ToString(publicKeyItem.getKey().Length / 2, 16);
					device.EMVCAPublicKeyUpdate(publicKeyItem.getRID(), publicKeyItem.getCAPindex(), publicKeyItem.getExponent(), publicKeyItem.getValidfrom(), text, publicKeyItem.getKey(), (publicKeyItem.getHash().Length / 2).ToString().PadLeft(2, '0'), publicKeyItem.getHash(), publicKeyItem.getHashAlgorithm());
					if (device.KernelResponseCode == ItosKernelReturnCode.EMVKernel_Success)
					{
						result++;
					}
					else
					{
						OnStatusUpdate(1403, StringResolver.Get(1586964141) + publicKeyItem.getRID() + StringResolver.Get(1586959886) + publicKeyItem.getCAPindex());
					}
				}
			}
			OnStatusUpdate(1402, StringResolver.Get(1586964110) + DateTime.Now.ToString() + StringResolver.Get(1586955303));
		}
		return result;
	}

	/// <summary>
	/// Runs the kernel's cardholder verification exchange and returns the last kernel code. Each
	/// pass picks an outcome for the current request, checks that the card is still present,
	/// reports the outcome, and asks for the next method. This repeats until the kernel returns
	/// EMVKernel_Online_Approved or transactionAborted is set.
	/// </summary>
	private ItosKernelReturnCode RunCardholderVerification()
	{
		ItosStatus itosStatus = ItosStatus.UNKNOWN_ERR;
		ItosKernelReturnCode itosKernelReturnCode = ItosKernelReturnCode.NONE;
		AuthOutcome outcome = AuthOutcome.Failed;
		itosStatus = device.EMVGetAuthenticationMethod();
		itosKernelReturnCode = device.KernelResponseCode;
		ReadTransactionFlags(true, false);
		int num = ReadPinTryCounter();
		// With no tries left the cardholder gets the locked prompt and must accept bypass or the
		// transaction aborts. An absent or empty try counter tag (-1) is no lock.
		if (num == 0)
		{
			DisplayPinPrompt(2);
			ListenForKeys();
			bool bypassAccepted = false;
			transactionState = TransactionState.PinLocked;
			OnTransactionState();
			OnPinBypassRequest(ref bypassAccepted);
			if (!bypassAccepted)
			{
				transactionAborted = true;
			}
		}
		while (itosKernelReturnCode != ItosKernelReturnCode.EMVKernel_Online_Approved && !transactionAborted)
		{
			// Only a successful status together with a PIN prompt code goes to RunPinEntry.
			// Unrecognised codes are logged and treated the same as no PIN verification.
			if (itosStatus == ItosStatus.ITOS_SUCCESS && (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Prompt_For_PIN || itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Prompt_For_Enciphered_PIN))
			{
				outcome = RunPinEntry(itosKernelReturnCode);
			}
			else if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Online_Approved)
			{
				outcome = AuthOutcome.Success;
			}
			else if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_CVM_NONE)
			{
				outcome = AuthOutcome.NoPINVerification;
			}
			else
			{
				logger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.LOG_EMV, StringResolver.Get(1586964332) + itosKernelReturnCode.ToString());
				outcome = AuthOutcome.NoPINVerification;
			}
			ItosStatus itosStatus2 = ItosStatus.UNKNOWN_ERR;
			// A removed card ends verification at once with CARD_REMOVED, before the outcome is
			// reported to the kernel.
			itosStatus2 = device.SCRCheckForCard();
			if (itosStatus2 != ItosStatus.ITOS_SUCCESS)
			{
				OnStatusUpdate(1, StringResolver.Get(1586964298) + Debugging.DebugPrintTrace());
				RecordFailure(FailureCodes.CARD_REMOVED);
				transactionAborted = true;
				break;
			}
			itosStatus = device.EMVSetAuthenticationResult((byte)outcome);
			itosKernelReturnCode = device.KernelResponseCode;
			itosStatus = device.EMVGetAuthenticationMethod();
			itosKernelReturnCode = device.KernelResponseCode;
			// An online PIN request that the kernel did not approve is sent again up to 5 more
			// times, stopping at the first approval.
			if (itosKernelReturnCode != ItosKernelReturnCode.EMVKernel_Online_Approved && outcome == AuthOutcome.OnlinePINRequested)
			{
				for (int i = 0; i < 5; i++)
				{
					itosStatus = device.EMVSetAuthenticationResult((byte)AuthOutcome.OnlinePINRequested);
					itosKernelReturnCode = device.KernelResponseCode;
					itosStatus = device.EMVGetAuthenticationMethod();
					itosKernelReturnCode = device.KernelResponseCode;
					if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Online_Approved)
					{
						break;
					}
				}
			}
			// After a pass with no PIN verification that still leaves the kernel unapproved,
			// prompt kind 3 is shown and keys are awaited before the next pass.
			if (!transactionAborted && outcome == AuthOutcome.NoPINVerification && itosKernelReturnCode != ItosKernelReturnCode.EMVKernel_Online_Approved)
			{
				DisplayPinPrompt(3);
				ListenForKeys();
			}
		}
		// This final CVM read decides the verification action and signature flag that the
		// transaction keeps.
		ReadTransactionFlags(true, false);
		return itosKernelReturnCode;
	}

	/// <summary>
	/// Runs PIN prompts for one kernel PIN request and returns the outcome to report.
	/// RequestPinBlock yields 1 for an entered PIN, 2 for an incorrect-PIN status, 3 for cancel and
	/// -1 otherwise. The loop ends when retry is set, the transaction is aborted, or the last
	/// kernel code is success, waiting-for-AID or dual error. Once retry turns true, one more pass
	/// runs and then the loop stops.
	/// </summary>
	private AuthOutcome RunPinEntry(ItosKernelReturnCode kernelCode)
	{
		AuthOutcome outcome = AuthOutcome.NoPINVerification;
		ItosKernelReturnCode itosKernelReturnCode = ItosKernelReturnCode.NONE;
		bool retry = false;
		while (true)
		{
			transactionState = TransactionState.EnterPin;
			OnTransactionState();
			int num = RequestPinBlock(retry);
			// Cancelling PIN entry aborts the transaction and reports Declined.
			if (num == 3)
			{
				transactionAborted = true;
				outcome = AuthOutcome.Declined;
				break;
			}
			if (num != 1)
			{
				if (num != 2)
				{
					if (num != 4)
					{
						// An unexpected status ends the transaction only when the previous offline
						// check returned a dual error. Otherwise it is logged and the loop
						// continues, unless retry or the try counter ends it.
						if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Dual_Error_End_Application)
						{
							transactionAborted = true;
						}
						else
						{
							string[] array = new string[5];
							array[0] = StringResolver.Get(1586964411);
							array[1] = itosKernelReturnCode.ToString();
							array[2] = StringResolver.Get(1586964370);
							array[3] = num.ToString();
							array[4] = StringResolver.Get(1586962559);
							logger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.LOG_EMV, string.Concat(array));
						}
					}
				}
				else
				{
					// An incorrect-PIN status switches to signature. If bypass is accepted,
					// OnlinePINRequested is reported, a signature is required and the PIN is
					// marked as bypassed; if bypass is refused, the transaction is aborted.
					OnStatusUpdate(1593, StringResolver.Get(1586964435));
					transaction.SetVerificationAction(TransactionData.TerminalMode.ACTION_SIGNATURE_PERFORMED);
					DisplayPinPrompt(4);
					bool bypassAccepted = false;
					OnPinBypassRequest(ref bypassAccepted);
					if (bypassAccepted)
					{
						outcome = AuthOutcome.OnlinePINRequested;
						transaction.SetSignatureRequired(true);
						transaction.SetPinBypassed(true);
						break;
					}
					transactionAborted = true;
					outcome = AuthOutcome.NoPINVerification;
					break;
				}
			}
			else
			{
				// The entered PIN is checked offline. Only EMVKernel_Success sets the offline-OK
				// action and the Success outcome.
				device.EMVVerifyPINOffline();
				itosKernelReturnCode = device.KernelResponseCode;
				if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Success)
				{
					transaction.SetVerificationAction(TransactionData.TerminalMode.ACTION_PIN_PERFORMED_OFFLINE_OK);
					outcome = AuthOutcome.Success;
				}
				else if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Offline_Request_Online)
				{
					// On a retry pass the locked prompt (kind 2) is shown; otherwise the
					// incorrect-PIN prompt (kind 0) is shown.
					if (retry)
					{
						DisplayPinPrompt(2);
					}
					else
					{
						DisplayPinPrompt(0);
					}
					ListenForKeys();
				}
				else if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Offline_Request_Online_PIN_OK)
				{
					DisplayPinPrompt(1);
					ListenForKeys();
				}
				else if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_PIN_Verification_Not_Supported)
				{
					OnStatusUpdate(1591, StringResolver.Get(1586964278));
					outcome = AuthOutcome.NoPINVerification;
					break;
				}
				else if (itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Dual_Error_End_Application)
				{
					OnStatusUpdate(1, StringResolver.Get(1586964253) + Debugging.DebugPrintTrace());
					RecordFailure(FailureCodes.CARD_REMOVED);
					transactionAborted = true;
				}
				else
				{
					OnStatusUpdate(0, StringResolver.Get(1586964224) + itosKernelReturnCode.ToString() + StringResolver.Get(1586955295) + Debugging.DebugPrintTrace());
					RecordFailure(FailureCodes.UNDEFINED);
					transactionAborted = true;
				}
			}
			if (retry || transactionAborted || itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Success || itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Waiting_Card_Setting_Selected_AID || itosKernelReturnCode == ItosKernelReturnCode.EMVKernel_Dual_Error_End_Application)
			{
				break;
			}
			// An unreadable or empty counter tag (-1) starts the last-try pass just as a real 0
			// does.
			if (ReadPinTryCounter() <= 0)
			{
				retry = true;
			}
		}
		transactionState = TransactionState.PinEntryCompleted;
		OnTransactionState();
		return outcome;
	}

	/// <summary>
	/// Builds the PIN prompt from 16 PAN characters, the formatted amount and a translated line,
	/// then maps the GetPINData status to 1, 2, 3 or -1 for RunPinEntry.
	/// </summary>
	private int RequestPinBlock(bool retry)
	{
		int num = 0;
		string text = GetPanForPin() + FormatAmount(Amount) + StringResolver.Get(1586962514);
		text += Translate(transaction.GetLanguage(), StringResolver.Get(1586962502), StringResolver.Get(1586962471));
		ItosStatus itosStatus = device.GetPINData(text, 2, 3, pinTimeout);
		if (itosStatus == ItosStatus.ITOS_SUCCESS)
		{
			num = 1;
		}
		else if (itosStatus == ItosStatus.PIN_INCORRECT)
		{
			num = 2;
		}
		else if (itosStatus == ItosStatus.PIN_CANCELED)
		{
			num = 3;
		}
		else
		{
			num = -1;
		}
		return num;
	}

	/// <summary>
	/// Always returns exactly 16 characters: the PAN is padded with spaces to 20 and then cut to
	/// 16. A 19-digit PAN loses its last 3 digits, a 13-digit PAN gets 3 trailing spaces, and a
	/// null PAN gives 16 spaces.
	/// </summary>
	private string GetPanForPin()
	{
		string text = string.Empty;
		text += transaction.GetPan();
		return text.PadRight(20, ' ').Substring(0, 16);
	}

	/// <summary>
	/// Clears the display and shows a translated prompt. Kind 1 sets LastPinTry and kind 2 sets
	/// PinLocked; kinds 3 and 4 leave the state unchanged; any other kind, such as 0, sets
	/// IncorrectPIN. Kinds 3 and 0 show the same text.
	/// </summary>
	private void DisplayPinPrompt(int promptKind)
	{
		string message = string.Empty;
		ShowMessage(false, string.Empty);
		if (promptKind == 1)
		{
			transactionState = TransactionState.LastPinTry;
			OnTransactionState();
			message = Translate(transaction.GetLanguage(), StringResolver.Get(1586962449), StringResolver.Get(1586962686));
		}
		else if (promptKind == 2)
		{
			transactionState = TransactionState.PinLocked;
			OnTransactionState();
			message = Translate(transaction.GetLanguage(), StringResolver.Get(1586962637), StringResolver.Get(1586962620));
		}
		else if (promptKind == 3)
		{
			message = Translate(transaction.GetLanguage(), StringResolver.Get(1586962588), StringResolver.Get(1586962564));
		}
		else if (promptKind == 4)
		{
			message = Translate(transaction.GetLanguage(), StringResolver.Get(1586962789), StringResolver.Get(1586962763));
		}
		else
		{
			transactionState = TransactionState.IncorrectPIN;
			OnTransactionState();
			message = Translate(transaction.GetLanguage(), StringResolver.Get(1586962588), StringResolver.Get(1586962564));
		}
		device.DisplayMessage(device.GetControlCharStr(DisplayMessageControlChars.ClearDisplay) + message);
	}

	/// <summary>
	/// Callers treat the result differently: RunCardholderVerification treats only exactly 0 as
	/// locked, while RunPinEntry treats 0 or below as the last try.
	/// </summary>
	private int ReadPinTryCounter()
	{
		int result = -1;
		device.EMVGetTagData(EMVTag.TagPINTryCounter, false);
		byte[] tagValueBinary = device.TagValueBinary;
		if (tagValueBinary != null && tagValueBinary.Length > 0)
		{
			// Only the first byte counts. A missing or empty tag gives -1.
			result = tagValueBinary[0];
		}
		return result;
	}

	/// <summary>
	/// Takes the first agreement whose AID numbers contain currentAid's class, so ConfigureAid must
	/// have set currentAid first. If no agreement matches, agreementInfo keeps its previous value.
	/// </summary>
	private void SelectAgreement()
	{
		foreach (DictionaryEntry dictionaryEntry in configuration.AgreementInfoItems)
		{
			if (((AgreementInfo)dictionaryEntry.Value).GetAIDNumbers().Contains(currentAid.GetClass()))
			{
				agreementInfo = (AgreementInfo)dictionaryEntry.Value;
				break;
			}
		}
	}
}
