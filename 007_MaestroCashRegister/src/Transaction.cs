/*
 * Gives callers one payment terminal API whichever protocol is configured. Each public operation
 * builds a small operation object holding its arguments, the protocol from Configurate.Instance
 * and a completion callback, then runs it. The operation subscribes to the protocol's
 * TransactionCompleted event and starts the asynchronous call. On completion it unsubscribes and
 * relays the result through this class's own event. If the protocol is busy or throws while
 * starting, the caller receives an error result instead of an exception. An unconfigured protocol,
 * however, throws from the Protocol getter before any operation exists.
 */
using System;
using Microsoft.Win32;

namespace Maestro.CashRegister
{
    public sealed class Transaction
	{
		/// <summary>Maksutapahtumaan vaikuttavat valitsimet.</summary>
		[FlagsAttribute]
		public enum TransactionOptions
		{
			/// <summary>Ei valitsimia.</summary>
			None = 0,
			/// <summary>Maksupääte suorittaa pakollisen verkkokeskustelun</summary>
			ForceAuthorization = 1,
			/// <summary>Korttinumero syötetään käsin</summary>
			ManualCardNumber = (1 << 1),
			/// <summary>Tapahtuma aloitetaan ilman PIN-koodia (esim. lähimaksu)</summary>
			ManualTransaction = (1 << 2),
			/// <summary>Maksupääte pyytää käsin vahvistuksen</summary>
			ManualConfirmationEnabled = (1 << 3)
		}

		/// <summary>Maksutapahtumaan liittyvät rajaukset.</summary>
		[FlagsAttribute]
		public enum PaymentMethodRestrictions
		{
			/// <summary>Ei rajauksia.</summary>
			None = 0,
			/// <summary>Debit-kortit</summary>
			Debit = 1,
			/// <summary>Luottokortit</summary>
			Credit = (1 << 1),
			/// <summary>Ateriakortit</summary>
			LunchCard = (1 << 2),
			/// <summary>Tankkauskortit</summary>
			FleetCard = (1 << 3)
		}
        
		#region Protocol operations

		/// <summary>
		/// Subclasses supply only DoExecute. Execute wraps it with the busy check, the event
		/// subscription and error reporting, and turns any exception into a completed event
		/// carrying that error with cancelled set to false.
		/// </summary>
		abstract class TransactionOperation
		{
			internal TransactionProtocol Protocol { get; set; }
			internal Action<TransactionCompletedEventArgs> Completed { get; set; }

			internal void Execute()
			{
				try
				{
					// A busy protocol makes this throw, so the new request is not started and the
					// caller gets an error result through Completed.
					if (Protocol.IsActive())
						throw new InvalidOperationException();
					// Subscribing before DoExecute means a protocol that completes synchronously
					// still reaches this handler.
					Protocol.TransactionCompleted += TransactionCompletedEventHandler;
					DoExecute();
				}
				catch (Exception e)
				{
					TransactionCompletedEventHandler(this, new TransactionCompletedEventArgs(e, false, null));
				}
			}

			void TransactionCompletedEventHandler(object sender, TransactionCompletedEventArgs e)
			{
				// Unsubscribing first keeps later completions on the same protocol from reaching
				// this finished operation's callback.
				Protocol.TransactionCompleted -= TransactionCompletedEventHandler;
				Completed(e);
			}

			protected abstract void DoExecute();
		}

		class PurchaseTransaction : TransactionOperation
		{
			internal ulong Amount { get; set; }
			internal TransactionOptions Options { get; set; }
			internal PaymentMethodRestrictions Restrictions { get; set; }

			protected override void DoExecute()
			{
				Protocol.PurchaseTransactionAsync(Amount, Options, Restrictions);
			}
		}

		private class CashbackTransaction : TransactionOperation
		{
			internal ulong Amount
			{
				get;
				set;
			}

			protected override void DoExecute()
			{
				Protocol.CashbackTransactionAsync(Amount);
			}
		}       

		class RefundTransaction : TransactionOperation
		{
			internal ulong Amount { get; set; }
            internal string FilingCode { get; set; }
            internal bool Bonus { get; set; }

			protected override void DoExecute()
			{
				Protocol.RefundTransactionAsync(Amount,FilingCode,Bonus);
			}
		}

		class ReversalAndRetrieveTransaction : TransactionOperation
		{
			internal DateTime Timestamp { get; set; }
			internal string TransactionId { get; set; }
			/// <summary>
			/// Holds either the protocol's reversal method or its retrieve method, bound when the
			/// operation is built, so one class serves both requests.
			/// </summary>
			internal Action<DateTime, string> Operation { get; set; }

			protected override void DoExecute()
			{
				Operation(Timestamp, TransactionId);
			}
		}

		class BonusTransaction : TransactionOperation
		{
			internal ulong Amount
			{
				get;
				set;
			}

			//Jos kyseessä vain korttitunnisteen luku (Arvo annetaan tässä parametrinä)
			internal bool ReadOnlyIdentification
			{
				get;
				set;
			}

			protected override void DoExecute()
			{
				Protocol.ReadBonusTransactionAsync(Amount, ReadOnlyIdentification);
			}
		}

		class TransactionReceipt : TransactionOperation
		{
			protected override void DoExecute()
			{
				Protocol.GetTransactionReceiptAsync();
			}
		}

		class TransactionBatch : TransactionOperation
		{
			protected override void DoExecute()
			{
				Protocol.SendTransactionBatchAsync();
			}
		}

		class TransactionBatchReport : TransactionOperation
		{
			protected override void DoExecute()
			{
				Protocol.GetTransactionBatchReportAsync();
			}
		}

		#endregion

        public Transaction()
        { 
        }

        /// <summary>Aloittaa ostotapahtuman. <see cref="TransactionCompleted"/> ilmoittaa
        /// sitten, kun toiminto on päättynyt.
        /// Summa on asetettava aina brutto-summana.
        /// </summary>
        /// <param name="amount">Summa senteissä</param>
        /// <param name="options">Erilaiset tapahtumavalitsimet</param>
        /// <param name="restrictions">Maksutapojen rajaukset.</param>
        public void PurchaseTransactionAsync(ulong amount, Transaction.TransactionOptions options = Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions restrictions = Transaction.PaymentMethodRestrictions.None)
        {
            // The amount is in cents and is divided by 100 only for the log text; the protocol
            // gets the original value. For example, 1250 is logged as 12.5 (with the current
            // culture's separator) and sent as 1250.
            decimal amountTemp = amount;
            amountTemp = amountTemp / 100;

            LogWriter.Instance.WriteToLog("PurchaseTransactionAsync - Aloitetaan ostostapahtuma. Summa: " + amountTemp.ToString(), LogWriter.LogLevelType.MediumSaving);

            // Reading Protocol here throws InvalidOperationException when no implementation is
            // configured, before any operation or event exists.
            var op = new PurchaseTransaction()
            {
                Amount = amount,
                Options = options,
                Restrictions = restrictions,
                Completed = TransactionCompletedAction,
                Protocol = Protocol
            };
            op.Execute();
        }
        /// <summary>
        /// Aloittaa <i>käteisnostotapahtuman</i>.
        /// <see cref="TransactionCompleted"/> ilmoittaa sitten, kun
        /// toiminto on päättynyt.
        /// </summary>
        /// <param name="amount">Cashback-nostettava summa</param>
        public void CashbackTransactionAsync(uint amount)
        {
            decimal amountTemp = amount;
            amountTemp = amountTemp / 100;
            LogWriter.Instance.WriteToLog("CashbackTransactionAsync - Aloitetaan cashback-tapahtuma. Summa: " + amountTemp.ToString(), LogWriter.LogLevelType.MediumSaving);
            // The uint amount widens to the operation's ulong; the log uses the same cents
            // conversion as purchases.
            new CashbackTransaction()
            {
                Amount = amount,
                Completed = TransactionCompletedAction,
                Protocol = Protocol
            }.Execute();
        }

        public void ReversalTransactionAsync(DateTime timestamp, string transactionId)
		{
            LogWriter.Instance.WriteToLog("ReversalTransactionAsync - Aloitetaan peruutustapahtuma. Tapahtuma-id: " + transactionId, LogWriter.LogLevelType.MediumSaving);
            // Binding Protocol.ReversalTransactionAsync picks the two-argument overload, which in
            // TransactionProtocol's default implementation forwards with amount 0.
            new ReversalAndRetrieveTransaction()
			{
				Timestamp = timestamp,
				TransactionId = transactionId,
				Operation = Protocol.ReversalTransactionAsync,
				Completed = TransactionCompletedAction,
				Protocol = Protocol
			}.Execute();
		}

        public void RefundTransactionAsync(ulong amount, string filingCode, bool bBonus)
        {
            decimal amountTemp = amount;
            amountTemp = amountTemp / 100;  
            LogWriter.Instance.WriteToLog("RefundTransactionAsync - Aloitetaan hyvitystapahtuma. Summa: " + amountTemp.ToString() + ", tapahtuma-id: " + filingCode, LogWriter.LogLevelType.MediumSaving);

            // filingCode is logged as the transaction id and passed on unchanged together with the
            // bonus flag.
            new RefundTransaction()
			{
				Amount = amount,
                FilingCode = filingCode,
                Bonus = bBonus,
				Completed = TransactionCompletedAction,
				Protocol = Protocol
			}.Execute();
		}

		/// <summary>
		/// Retrieve writes no log entry before it starts.
		/// </summary>
		public void RetrieveTransactionAsync(DateTime timestamp, string transactionId)
		{
			new ReversalAndRetrieveTransaction()
			{
				Timestamp = timestamp,
				TransactionId = transactionId,
				Operation = Protocol.RetrieveTransactionAsync,
				Completed = TransactionCompletedAction,
				Protocol = Protocol
			}.Execute();
		}

		public void ReadBonusInformation(ulong amount, bool bOnlyIdentification = false)
		{
			new BonusTransaction()
			{
				Amount = amount,
				ReadOnlyIdentification = bOnlyIdentification,
				Completed = TransactionCompletedAction,
				Protocol = Protocol
			}.Execute();
		}

		/// <summary>
		/// The receipt, batch send and batch report calls take no arguments and report their
		/// outcome only through TransactionCompleted.
		/// </summary>
		public void GetTransactionReceipt()
		{
			new TransactionReceipt()
			{
				Completed = TransactionCompletedAction,
				Protocol = Protocol
			}.Execute();
		}

		public void SendTransactionBatch()
		{
			new TransactionBatch()
			{
				Completed = TransactionCompletedAction,
				Protocol = Protocol
			}.Execute();
		}

		public void GetTransactionBatchReport()
		{
			new TransactionBatchReport()
			{
				Completed = TransactionCompletedAction,
				Protocol = Protocol
			}.Execute();
		}

		/// <summary>
		/// Cancel goes straight to the protocol with no operation object, so any completion the
		/// protocol raises reaches the caller through the operation that is still subscribed.
		/// </summary>
		public void CancelTransaction()
		{
			Protocol.CancelTransaction();
		}

		public event TransactionCompletedEventHandler TransactionCompleted;

		/// <summary>
		/// Relays the result with this Transaction as sender; with no subscriber the result is
		/// dropped.
		/// </summary>
		void TransactionCompletedAction(TransactionCompletedEventArgs e)
		{
			if (TransactionCompleted != null)
				TransactionCompleted(this, e);
		}

		/// <summary>
		/// Resolved on every access. Changing Configurate.Instance redirects later operations,
		/// while a running operation keeps the protocol it captured.
		/// </summary>
		TransactionProtocol Protocol
		{
			get
			{
				if (Configurate.Instance != null && Configurate.Instance.Protocol != null)
					return Configurate.Instance.Protocol;
				throw new InvalidOperationException();
			}
		}
	}
}
