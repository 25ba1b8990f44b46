/*
 * An Alert-type notification that wraps an exception and is stamped with the local time when it is
 * built.
 */
using System;
using System.Runtime.CompilerServices;

namespace PelsaVik.Client.Common.Notifications
{
	public class ErrorNotificationMessage : INotificationMessage
	{
		/// <summary>
		/// [CallerMemberName] fills propertyName with the calling member's name when the argument
		/// is left out.
		/// </summary>
		public ErrorNotificationMessage(string message, Exception ex, [CallerMemberName] string propertyName = null)
		{
			Message = message;
			Exception = ex;
			PropertyName = propertyName;
			NotificationType = NotificationType.Alert;
			Timestamp = DateTime.Now;
		}

		/// <summary>
		/// Takes its text from ex.Message, so ex must not be null; a null fails before the body
		/// runs.
		/// </summary>
		public ErrorNotificationMessage(Exception ex, [CallerMemberName] string propertyName = null)
			: this(ex.Message, ex, propertyName)
		{
		}

		public string Message { get; }

		public DateTime Timestamp { get; }

		public Exception Exception { get; }

		public string PropertyName { get; }

		public NotificationType NotificationType { get; }
	}
}
