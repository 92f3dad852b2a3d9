using System.Configuration.Assemblies;
using System;

namespace Maestro.CashRegister 
{
	/*****************************************************************
	 * Luokka hallitsee valittua maksupäätetoteutusta ja sen
	 * asetuksia
	*****************************************************************/
	public abstract class Configurate
	{
		/// <summary>
		/// Maksupääteyhteyksien instanssien luomiseen ja hallintaan käytetty singleton.
		/// </summary>
		static Configurate self;

		/// <summary>Hakee tämänhetkisen implementaatioluokan mukaisen maksupäätteen yhteystyypin.</summary>
		/// <value>TransactionProtocol-instanssi</value>
		public abstract TransactionProtocol Protocol { get; }

		/// <summary>
		/// Maksupäätekirjaston mukana mahdollisesti palveleva konfiguroinnin
		/// visuaalinen käyttöliittymäelementti
		/// </summary>
		public abstract object ConfigurationControl { get; }

		/// <summary>
		/// Raised from the Instance setter every time it is assigned, even when the same object is
		/// set again.
		/// </summary>
		internal static event Action SelectedImplementationChanged;

		/// <summary>
		/// Valitun maksupäätetoteutuksen asetusinstanssi.
		/// </summary>
		public static Configurate Instance
		{
			get
			{
				return self;
			}
			set
			{
				// The field is stored before subscribers run, so a handler that reads Instance
				// already sees the new value.
				self = value;
				// A null check guards the case with no subscribers, where invoking the event would
				// throw.
				if (SelectedImplementationChanged != null)
					SelectedImplementationChanged();
			}
		}

		/// <summary>Lukee asetuksen arvon. Perustoteutus ei löydä arvoa.</summary>
		protected static bool ReadSettingValue<T>(string property, out T value)
		{
			// This base version never finds a value: callers always get default(T) and false.
			value = default(T);
			return false;
		}

		/// <summary>Kirjaa asetuksen arvon. Perustoteutus ei tallenna mitään.</summary>
		protected static void WriteSettingValue<T>(string property, T value)
		{
		}
	}
}
