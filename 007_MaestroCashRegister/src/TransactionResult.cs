using System;

namespace Maestro.CashRegister
{
	/// <summary>Maksupäätteen lähettämän vastausdatan
	/// yleinen ilmentymä</summary>
	public sealed class TransactionResult
	{
		/// <summary>Maksupäätteen tunnistaman maksutavan tyyppi.</summary>
		public enum PaymentMethodType
		{
			/// <summary>Määrittelemätön korttityyppi.</summary>
			UnknownCard = -1,
			/// <summary>Pankkikortti</summary>
			BankCard = 0,
			/// <summary>Pankin luottokortti</summary>
			BanksCredit = 1,
			/// <summary> Muun yhtiön luottokortti</summary>
			CreditCard = 2,
			/// <summary>Bonuskortti</summary>
			BonusCard = 3,
			/// <summary>Käteisnosto</summary>
			CashWithdrawal = 4,
			/// <summary>Hyvitys</summary>
			Refund = 5
		}

		/// <summary>Maksupäätteen tunnistama transaktion käyttötapa.</summary>
		public enum TransactionUsageType
		{
			/// <summary>Määrittelemätön transaktion käyttötapa</summary>
			UnknownCard = -1,
			/// <summary>Siru ja PIN käytetty</summary>
			ChipAndPin = 0,
			/// <summary>Luettu magneettiraidalta</summary>
			MagneticStripe = 1,
			/// <summary>Korttinumero syötetty manuaalisesti</summary>
			ManuallyKeyed,
			/// <summary>Siru käytetty, PIN ohitettu</summary>
			ChipWithPINBypass,
			/// <summary>Siru käytetty ilman kortinhaltijan todennusta</summary>
			ChipNoCVM,
			/// <summary>Lähimaksu (NFC)</summary>
			NFC
		}

		/// <summary>
		/// Ilmaisee, pitääkö tositekirjoittimeen lyödä myyjän kopio ja
		/// millä perusteella. Maksukortin haltijan kopio oletetaan lyödyksi aina.
		/// </summary>
		public enum PrintPayeeReceiptType
		{
			/// <summary>
			/// Unknown (-1) is the default until the terminal reports a value.
			/// </summary>
			Unknown = -1,
			No = 0,
			/// <summary>
			/// Values after No are numbered implicitly as 1, 2 and 3, so reordering them changes
			/// their numbers.
			/// </summary>
			YesSigning,
			YesSigningCheckIdentity,
			YesCashbackSigningCheckIdentity
		}

		/// <summary>Tapahtuman päättäneen kortin nimi, muodossa (esim.) VISA.</summary>
		public string CardName { get; set; }

		/// <summary>
		/// Maksajan kuitti. Jos myyjän kopiota ei tarvitse lyödä tulostimeen, on tämä
		/// ainoa kuitti.
		/// </summary>
		public string PayersReceipt { get; set; }

		/// <summary>Kertoo mahdollisen verkkomaksuhyväksynnän tunnisteen</summary>
		public string ConfirmationId
		{
			get;
			set;
		}

		/// <summary>Kertoo mahdollisen myyjän kuitin.</summary>
		public string PayeesReceipt { get; set; }

		/// <summary>Ilmaisee pitääkö myyjän kopio tulostaa tulostimesta.</summary>
		public PrintPayeeReceiptType PrintPayeeReceipt { get; set; }

		/// <summary>Pankin tapahtumalla antama yksilöllinen id.</summary>
		public string TransactionId { get; set; }

		/// <summary>Transaktion toteutumisen hetki päätteen paikallisessa ajassa.</summary>
		public DateTime? TimeStamp { get; set; }

		/// <summary>Toteutetun transaktion yksilöntiavain toisessa järjestelmässä.</summary>
		public string TransactionReference { get; set; }

		/// <summary>Maksupäätteen tunnistama maksutapatyyppi.</summary>
		public PaymentMethodType PaymentMethod { get; set; }
	
		/// <summary>Tilityksen tunniste.</summary>
		public string SettlementId { get; set; }

		/// <summary>Kortilta veloitettu summa.</summary>
		public int ChargedAmount { get; set; }
	
		/// <summary>Myyntipisteen (kassan) tunniste.</summary>
		public string PosId { get; set; }

		/// <summary>Maksupäätteen tunniste.</summary>
		public string TerminalId { get; set; }

		/// <summary>Kauppiastunniste</summary>
		public string MerchantId { get; set; }

		/// <summary>Maksupäätteen sarjanumero</summary>
		public string TerminalSerialNumber { get; set; }   
      
		/// <summary>Maksupäätteen tunnistama transaktion käyttötapa</summary>
		public TransactionUsageType TransactionUsage { get; set; }

		/// <summary>
		/// Every value starts as unknown or null, so a value left unset by the protocol cannot be
		/// confused with a real value such as BankCard 0.
		/// </summary>
		public TransactionResult() {
			PayersReceipt = null;
			PayeesReceipt = null;
			TransactionId = null;
			TimeStamp = null;
			TransactionReference = null;
			PrintPayeeReceipt = PrintPayeeReceiptType.Unknown;
			PaymentMethod = PaymentMethodType.UnknownCard;
			SettlementId = null;
			// Kept as 0 when the terminal reports no amount.
			ChargedAmount = 0;
			PosId = null;
			CardName = null;
			ConfirmationId = null;
			TerminalId = null;
			MerchantId = null;
			TransactionUsage = TransactionUsageType.UnknownCard;
			TerminalSerialNumber = null;
		}
	}
}
