namespace fi.zenleren.EMVLumoEvents
{
	//TransactionReceipt
	public delegate void TransactionReceiptHandler(int ReceiptType,string ReceiptData);
	//TransmissionReceipt
	public delegate void TransmissionReceiptHandler(string ReceiptData);
}
