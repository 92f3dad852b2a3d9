namespace fi.zenleren.EMVLumoEvents
{
	//GotInputEventHandler
	public delegate void GotInputHandler(string Result);
	//VisualIdentificationEventHandler
	public delegate void VisualIdentificationHandler(string CardName,ref bool Accepted);
	//hotCardActionEvent
	public delegate void HotCardActionHandler(int ActionCode,string Instructions,string Question,ref int Result);
	//StatusUpdateEventHandler
	public delegate void StatusUpdateEventHandler(int StatusCode,string StatusInfo);
	//ManualAuthorization
	public delegate void ManualAuthorizationHandler(string MerchantID,string PAN,string Amount,string PhoneNumber,ref string AuthorizationCode);
	//MgStripeReaden
	public delegate void MgStripeReadenHandler(string Track2);
	//PINBypassRequest
	public delegate void PINBypassRequestHandler(ref bool BypassAccepted);
	//CheckIdentity
	public delegate void CheckIdentityHandler();
}
