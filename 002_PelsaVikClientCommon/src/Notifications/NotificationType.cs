namespace PelsaVik.Client.Common.Notifications
{
	/// <summary>
	/// The order fixes the underlying values from 0, so add new members at the end.
	/// </summary>
	public enum NotificationType
	{
		Information,
		Alert,
		Error,
		Completed,
		Warning,
		StickyWarning
	}
}
