/*
 * A notification with text, optional extra detail, an action and a type. Each shorter constructor
 * chains into the five-argument one and fills in defaults.
 */
using System;

namespace PelsaVik.Client.Common.Notifications
{
	public class InfoNotificationMessage : INotificationMessage
	{
		public InfoNotificationMessage(
			string message,
			string additionalInformation,
			Action action,
			DateTime timestamp,
			NotificationType notificationType)
		{
			Message = message;
			AdditionalInformation = additionalInformation;
			MessageAction = action;
			Timestamp = timestamp;
			NotificationType = notificationType;
		}

		/// <summary>
		/// Defaults to the Information type and the current local time.
		/// </summary>
		public InfoNotificationMessage(
			string message,
			string additionalInformation,
			Action action)
			: this(message, additionalInformation, action, DateTime.Now, NotificationType.Information)
		{
		}

		/// <summary>
		/// Supplies an empty action, so MessageAction is not null on this path and can be invoked
		/// without a check.
		/// </summary>
		public InfoNotificationMessage(
			string message,
			string additionalInformation,
			NotificationType notificationType)
			: this(message, additionalInformation, () => { }, DateTime.Now, notificationType)
		{
		}

		/// <summary>
		/// AdditionalInformation becomes string.Empty rather than null, and the action is empty.
		/// </summary>
		public InfoNotificationMessage(
			string message,
			NotificationType notificationType)
			: this(message, string.Empty, () => { }, DateTime.Now, notificationType)
		{
		}

		public Action MessageAction { get; }
		public string AdditionalInformation { get; }
		public string Message { get; }
		public DateTime Timestamp { get; }
		public NotificationType NotificationType { get; }
	}
}
