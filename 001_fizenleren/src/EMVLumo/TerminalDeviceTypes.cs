namespace fi.zenleren.EMVLumo
{
	// Maksupäätelaitteet; ML30 on Ingenico ML30 ja None sama kuin none (laite asettamatta)
	public enum TerminalDeviceTypes { none, Ingenico_ML30, Ingenico_IPP350, ID930B, ID930, ML30 = Ingenico_ML30, None = none }

	// Maksupäätteelle välitettävän toiminnon tyyppi
	public enum TransactionTypes { Purchase, Cashback, Refund, Bonus, Utils }
}
