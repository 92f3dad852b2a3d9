namespace fi.zenleren.EMVLumo
{
	// Maksupäätelaitteet; none = laite asettamatta
	public enum TerminalDeviceTypes { none, Ingenico_ML30, Ingenico_IPP350, ID930B, ID930 }

	// Maksupäätteelle välitettävän toiminnon tyyppi
	public enum TransactionTypes { Purchase, Cashback, Refund, Bonus, Utils }
}
