using System;

namespace Maestro.CashRegister
{
	/// <summary>Metodia kutsutaan, kun kirjaston toiminto on päättynyt.</summary>
	public delegate void TransactionCompletedEventHandler(object sender, TransactionCompletedEventArgs e);

	/// <summary>
	/// Jokainen ajuriluokka laajentaa tätä luokkaa, joka tarvitaan
	/// koko järjestelmän tietoisuutta siitä minkälainen ajuri on kytketty
	/// päälle juuri tällä hetkellä.
	/// </summary>
	/// <remarks>
	/// <p>Eri maksupääteratkaisujen väliset erot otetaan tässä sisäisen tason -
	/// tason yksityiskohdat työnnetään sisäisiin luokkiin. Ulospäin
	/// pyritään paljastamaan staattinen API, joka ei muutu maksupäätteestä riippuen.</p>
	/// <p>Ajurin käytön alkamisen raportoivat callback-kutsut tulee suorittaa Invoke-methodilla,
	/// jotta käyttäjän käyttöliittymää ei voida tehdä epäkelvoksi suorituksen aikana.</p>
	/// </remarks>
	public abstract class TransactionProtocol : IDisposable
	{
		#region Transaction operations
		/// <summary>
		/// Every operation throws NotSupportedException unless the implementation overrides it, and
		/// Transaction reports that through Completed.
		/// </summary>
		public virtual void PurchaseTransactionAsync(ulong amount, Transaction.TransactionOptions options, Transaction.PaymentMethodRestrictions restrictions)
		{
			throw new NotSupportedException();
		}
		
		public virtual void CashbackTransactionAsync(ulong amount)
		{
			throw new NotSupportedException();
		}

		public virtual void ReversalTransactionAsync(DateTime timestamp, string transactionId)
		{
			// Without an amount, the reversal uses 0, so an implementation that overrides only the
			// three-argument overload serves both calls.
			ReversalTransactionAsync(timestamp, transactionId, 0);
		}
		
		public virtual void ReversalTransactionAsync(DateTime timestamp, string transactionId, ulong amount)
		{
			throw new NotSupportedException();
		}

		public virtual void RefundTransactionAsync(ulong amount)
        {
            // The short overload passes no filing code and no bonus, so overriding the
            // three-argument overload covers both.
            RefundTransactionAsync(amount, null, false);
		}
        public virtual void RefundTransactionAsync(ulong amount,string filingCode, bool Bonus)
        {
            throw new NotSupportedException();
        }

		public virtual void RetrieveTransactionAsync(DateTime timestamp, string transactionId)
		{
			throw new NotSupportedException();
		}

		public virtual void ReadBonusTransactionAsync(ulong amount, bool bReadOnlyIdentification)
		{
			throw new NotSupportedException();
		}

		public virtual void GetTransactionReceiptAsync()
		{
			throw new NotSupportedException();
		}

		public virtual void Dispose()
		{
		}

		public virtual void SendTransactionBatchAsync()
		{
			throw new NotSupportedException();
		}

		public virtual void GetTransactionBatchReportAsync()
		{
			throw new NotSupportedException();
		}

		#region General operations
		/// <summary>
		/// Each implementation must provide cancel, the completion event and IsActive, because
		/// TransactionOperation depends on all three.
		/// </summary>
		public abstract void CancelTransaction();
		#endregion

		#endregion

		/// <summary>
		/// It must be raised exactly once per started operation, or the operation's handler stays
		/// subscribed.
		/// </summary>
		public abstract event TransactionCompletedEventHandler TransactionCompleted;

		/// <summary>Kassan numero.</summary>
		public uint CashRegisterNumber
		{
			get;
			set;
		}

		/// <summary>
		/// True while a request is in progress. Transaction refuses to start a new one while it is.
		/// </summary>
		public abstract bool IsActive();
	}
}
