/*
 * Lets library code ask the host application to show a message box, a tooltip or a question by
 * raising events that carry an icon code, a title and a message. Each Show method raises its event
 * with a null sender, and only when a handler is attached. With no subscriber the request is
 * dropped silently.
 */
using System;

namespace Maestro.CashRegister
{	
	public class NotificationMessageEventArgs : EventArgs
	{
		public NotificationMessageEventArgs(int icon, string title, string message)
		{
			Icon = icon;
			Title = title;
			Message = message;
		}

		public int Icon { get; private set; }

		public string Title { get; private set; }
		
		public string Message { get; private set; }
	}

	/// <summary>
	/// Kirjaston sisäinen luokka, jonka avulla voidaan ilmoittaa kirjastoa
	/// käyttävälle sovellukselle haluttavasta käytöksestä.
	/// </summary>
	/// <remarks>
	/// Eroteltu omaksi, jotta kirjaston ulkoinen API on mahdollisimman siisti.
	/// </remarks>
	public class NotificationMessageService : Singleton<NotificationMessageService>
	{
		/// <summary>Ilmoitusten kuvakkeet: 0 neutraali, 1 onnistui, 2 virhe.</summary>
		public static class ToolTipIconType { public const int Info = 1, Error = 2; }

		/// <summary>
		/// Uses the same codes as ToolTipIconType.
		/// </summary>
		public static class MessageBoxIconType { public const int Info = 1, Error = 2; }

		public event EventHandler<NotificationMessageEventArgs> ShowMessageBoxEvent;

		public event EventHandler<NotificationMessageEventArgs> ShowToolTipEvent;

		public event EventHandler<NotificationMessageEventArgs> ShowQuestionMessageBoxEvent;

        public void ShowMessageBox(int icon, string title, string message)
		{
			if (ShowMessageBoxEvent != null)
				ShowMessageBoxEvent(null, new NotificationMessageEventArgs(icon, title, message));
		}

		public void ShowToolTip(int icon, string title, string message)
		{
			if (ShowToolTipEvent != null)
				ShowToolTipEvent(null, new NotificationMessageEventArgs(icon, title, message));
		}

		public void ShowQuestionMessageBox(string title, string message)
		{
            // ResetResultReady runs before the event is raised, so it takes effect even when no
            // handler is attached. The icon code passed on is always 0.
            ResetResultReady();

			if (ShowQuestionMessageBoxEvent != null)
				ShowQuestionMessageBoxEvent(null, new NotificationMessageEventArgs(0, title, message));
		}


	}

}
