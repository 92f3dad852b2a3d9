namespace fi.zenleren.EMVLumoEvents
{
	// TransactionState
	public delegate void TransactionStateEventHandler(int TransactionType,
					int Amount,string ArchiveID,int Result,int InputType,
					string TVR,string TSI,byte State,string TransactionReceiverAN,
					bool CheckIdentity,int IssuerCountryCode,string TransactionSyncID);
}
