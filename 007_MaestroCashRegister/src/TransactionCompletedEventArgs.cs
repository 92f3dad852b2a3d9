using System;
using System.ComponentModel;

namespace Maestro.CashRegister
{
    
	/// <summary>Maksupäätteen suorittama toiminto on ilmoittanut päättyneensä.</summary>
	public sealed class TransactionCompletedEventArgs : AsyncCompletedEventArgs
	{
		/// <summary>Luo uuden <see cref="TransactionCompletedEventArgs"/>-ilmentymän.</summary>
		/// <param name="error">
		/// <see cref="System.Exception"/>-olio suorituksen aikana kohdatusta määrittelemättömästä virheestä
		/// tai <c>null</c>.
		/// </param>
		/// <param name="cancelled">Asettaa onnistuiko komennon peruminen.</param>
		/// <param name="userState">Kutsujan määrittelemä data, jonka kutsu asettaa itse.</param>
		public TransactionCompletedEventArgs(Exception error, bool cancelled, object userState = null)
			: base(error, cancelled, userState)
		{
			// Every result field starts as null, and the protocol fills in only the fields that
			// apply.
			Results = null;
			DeclinedAuthorizationResultCode = null;
			TransactionErrorCode = null;
		}

		/// <summary>Hakee maksupäätteen lähettämän datan, jos toiminto suoritettiin onnistuneesti.</summary>
		public TransactionResult Results { get; set; }

		/// <summary>
		/// Hakee verkkoyhteyden hylkäämän syyn, mikäli operaatio lopetettiin verkkoyhteyden syystä johtuen.
		/// </summary>
		public string DeclinedAuthorizationResultCode { get; set; }

		public string TransactionErrorCode { get; set; }

		/// <summary>
		/// A string here, while TransactionProtocol.CashRegisterNumber is a uint, so the two are
		/// not interchangeable.
		/// </summary>
		public string CashRegisterNumber { get; set; }
	}
}
