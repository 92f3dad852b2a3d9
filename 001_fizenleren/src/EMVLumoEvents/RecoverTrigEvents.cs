using System.Collections;

namespace fi.zenleren.EMVLumoEvents
{
	// TransactionFinished
	public delegate void TransactionFinishedHandler(byte StatusCode,int Result,string TransactionReceiverAN);
	// Response To API Event
	public delegate void ResponseToAPIEventHandler(Hashtable Data);
}
