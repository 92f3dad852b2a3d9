namespace fi.zenleren.EMVLumoEvents
{
   	// TerminalStateChanged
	public delegate void TerminalStateChangedHandler(int TerminalState);
	// SignatureCheck
	public delegate void CheckSignatureHandler();
	// InSufficientBalance
	public delegate void RefundRequestHandler(ref bool RefundAccepted,ref bool FullRefund);
	// IsCardPresent
	public delegate void IsCardPresentHandler(ref bool Result);
	// BonusInformationReadenEventHandler
	public delegate void BonusInformationReadenHandler(string PAN,int BonusType,string SettlementInfo,string CustomerSegment,string Validity);
	// GenericPrint
	public delegate void GenericPrintHandler(string ReceiptData);
}
